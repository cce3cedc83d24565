// Does the host program's part, which on Windows creates SignalRCOMProxy through COM.
// Arguments: rtData, then a search text and a manufacturer code.
using System;
using System.Threading;
using SignalRServer;

class Program
{
    static void Main(string[] args)
    {
        var proxy = new SignalRCOMProxy();
        string guid = null, rtData = args[0];
        bool connected = proxy.ConnectToSignalR(ref guid, ref rtData);
        Console.WriteLine("Connected: " + connected + ", session " + guid + ", rtData " + rtData);
        if (!connected)
            return;

        var reader = new Thread(() =>
        {
            string str = null;
            int type;
            while ((type = proxy.GetData(ref str)) != 3)
                Console.WriteLine("GetData " + type + ": " + str);
            Console.WriteLine("GetData 3: exit");
        });
        reader.Start();

        proxy.Search(args[1]);
        proxy.GetStore(args[2]);
        Console.ReadLine();
        proxy.ExitThread();
        reader.Join();
    }
}
