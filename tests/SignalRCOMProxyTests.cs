/*
 * Tests for SignalRCOMProxy, run against a realtime server started once in this process on a free
 * loopback port. Connect sets SIGNALR_URL before it builds each proxy, so every proxy reaches that
 * server. Calls such as Search, GetStore and server pushes are expected to wake a blocked GetData,
 * and its return code tells them apart: 1 for a search, 2 for a store, 0 for pushed data and 3
 * after ExitThread. GetData runs on a worker task with a timeout, so a missing wake fails the test
 * instead of hanging it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SignalRServer;
using Xunit;

// The stand-in server's hub runs in this process; SIGNALR_URL points the library at it.
public class SignalRCOMProxyTests
{
    /// <summary>
    /// Static initializers run in textual order, so Url is set before Server uses it to start.
    /// </summary>
    static readonly string Url = FreeUrl();
    static readonly IDisposable Server = RealtimeServer.Program.Start(Url);

    static string FreeUrl()
    {
        // Port 0 makes the OS pick a free port, and the listener is stopped at once so the port
        // can be bound by the server, or left empty for the failure test.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://localhost:" + port;
    }

    static SignalRCOMProxy Connect(ref string guid, ref string rtData)
    {
        // Set on every connect because ConnectFailsWhenNothingListens points the variable at a
        // port with no listener.
        Environment.SetEnvironmentVariable("SIGNALR_URL", Url);
        var proxy = new SignalRCOMProxy();
        Assert.True(proxy.ConnectToSignalR(ref guid, ref rtData));
        return proxy;
    }

    static SignalRCOMProxy Connect()
    {
        string guid = null, rtData = "";
        return Connect(ref guid, ref rtData);
    }

    // Each test takes what it causes from the static semaphores, so no GetData may stay waiting.
    static int GetData(SignalRCOMProxy proxy, out string str)
    {
        string received = null;
        // Task.Run lets the test stop waiting on a blocked GetData after 10000 ms.
        var wait = Task.Run(() => proxy.GetData(ref received));
        Assert.True(wait.Wait(10000), "GetData got nothing");
        str = received;
        return wait.Result;
    }

    [Fact]
    public void ScrambleRoundTripsWithoutSlashOrPlus()
    {
        string encrypted = SignalRCOMProxy.Encrypt("hello world");
        // Shows that plain Encrypt output for this input has both characters, so the Scramble
        // checks below test something real.
        Assert.Contains("/", encrypted);
        Assert.Contains("+", encrypted);

        string scrambled = SignalRCOMProxy.Scramble("hello world");
        Assert.DoesNotContain("/", scrambled);
        Assert.DoesNotContain("+", scrambled);
        Assert.Equal("hello world", SignalRCOMProxy.DeScramble(scrambled));
    }

    [Fact]
    public void ConnectGivesNewSessionAndScrambledRtData()
    {
        string first = null, second = null, rtData = "hello world", other = "";
        Connect(ref first, ref rtData);
        Connect(ref second, ref other);
        Guid parsed;
        Assert.True(Guid.TryParse(first, out parsed));
        Assert.NotEqual(first, second);
        Assert.NotEqual("hello world", rtData);
        Assert.Equal("hello world", SignalRCOMProxy.DeScramble(rtData));
    }

    [Fact]
    public void ConnectFailsWhenNothingListens()
    {
        Environment.SetEnvironmentVariable("SIGNALR_URL", FreeUrl());
        string guid = null, rtData = "";
        Assert.False(new SignalRCOMProxy().ConnectToSignalR(ref guid, ref rtData));
    }

    [Fact]
    public void SearchWakesGetDataWithMatchingManufacturers()
    {
        var proxy = Connect();
        string str;
        proxy.Search("door");
        Assert.Equal(1, GetData(proxy, out str));
        Assert.Equal("[{\"code\":\"ALD\",\"name\":\"Aldena Doors\"}]", str);

        proxy.Search(null);
        Assert.Equal(1, GetData(proxy, out str));
        // A null search is expected to return all five manufacturers, counted by their "code"
        // keys.
        Assert.Equal(5, Regex.Matches(str, "\"code\"").Count);
    }

    [Fact]
    public void GetStoreWakesGetDataWithStoreDetails()
    {
        var proxy = Connect();
        string str;
        proxy.GetStore("CLW");
        Assert.Equal(2, GetData(proxy, out str));
        Assert.Contains("88 Harbour Street, Hull", str);
    }

    [Fact]
    public void SystemDataPushedToSessionWakesGetData()
    {
        string guid = null, rtData = "", str;
        var proxy = Connect(ref guid, ref rtData);
        // Each push is the session guid, a space, then the data, and the proxy is expected to
        // deliver only the data.
        Assert.True(RealtimeServer.Program.Push(guid + " stock updated"));
        Assert.True(RealtimeServer.Program.Push(guid + " prices changed"));
        // string_property holds the latest pushed data, so this waits until both pushes have
        // arrived before they are read back in push order.
        Assert.True(SpinWait.SpinUntil(() => proxy.string_property == "prices changed", 5000));
        Assert.Equal(0, GetData(proxy, out str));
        Assert.Equal("stock updated", str);
        Assert.Equal(0, GetData(proxy, out str));
        Assert.Equal("prices changed", str);
    }

    [Fact]
    public void ExitThreadEndsGetData()
    {
        var proxy = new SignalRCOMProxy();
        string str;
        proxy.ExitThread();
        Assert.Equal(3, GetData(proxy, out str));
    }
}
