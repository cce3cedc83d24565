/*
 * Exposes a SignalR hub client to COM callers. ConnectToSignalR opens the hub connection and
 * registers a handler that sorts incoming "Recieve" messages by type into per-type queues,
 * releasing a matching semaphore for each one. A consumer thread then loops on GetData, which
 * blocks until any semaphore is signalled, takes one message of that type and returns the type
 * index. ExitThread releases the exit semaphore to end that loop. Search and GetStore send
 * requests whose replies come back through the same handler, so ConnectToSignalR must succeed
 * before they are called.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.AspNet.SignalR.Client.Hubs;
using Microsoft.AspNet.SignalR.Client;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace SignalRServer
{
    /// <summary>
    /// Dual interface, so COM clients can call the proxy either through the vtable or late-bound
    /// through IDispatch.
    /// </summary>
    [Guid("9affabb7-1d2b-4d75-82dd-aaa14b67b38e"),
    ComVisible(true),
    InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISignalRCOM
    {



        /// <summary>
        /// Both arguments are ref: the caller gets back a fresh session id, and its data replaced
        /// by the scrambled form.
        /// </summary>
        bool ConnectToSignalR(ref string guid, ref string rtData);
        int GetData(ref string str);
        void ExitThread();
        void GetStore(string fabCode);
        void Search(string search);
        string string_property { get; set; }

    }

    [ComVisible(true),
    Guid("c1534f0b-d5a1-48ac-8d2c-15f1057a71d7"),
    ClassInterface(ClassInterfaceType.None), ProgId("SignalRServer.SignalRCOMProxy")]
    public class SignalRCOMProxy : ISignalRCOM
    {


        public SignalRCOMProxy()
        {
        }

        ~SignalRCOMProxy()
        {
        }

        /// <summary>
        /// Shared indices for the handles array, the receivedMessages array and GetData's return
        /// value. The order must match handles, because WaitAny returns the position of the
        /// signalled handle. EXIT has no queue.
        /// </summary>
        const int DATA_RECEIVED = 0;
        const int MANU_LIST_RECEIVED = 1;
        const int MANU_INFO_RECEIVED = 2;
        const int EXIT = 3;

        /// <summary>
        /// These are static, so all proxy instances share them and the queues. Each Release pairs
        /// with one Enqueue, so a semaphore's count tracks its queue's length.
        /// </summary>
        static Semaphore semReceivedData = new Semaphore(0, int.MaxValue);
        static Semaphore semExit = new Semaphore(0, int.MaxValue);
        static Semaphore semReceivedManufacturersList = new Semaphore(0, int.MaxValue);
        static Semaphore semReceivedManufacturerInfo = new Semaphore(0, int.MaxValue);


        // Add a handle to the solution's semaphores
        WaitHandle[] handles = new WaitHandle[] {semReceivedData,
                semReceivedManufacturersList,
                semReceivedManufacturerInfo,
                semExit};

        // Messages by type, until GetData hands them on
        static ConcurrentQueue<string>[] receivedMessages = {new ConcurrentQueue<string>(), new ConcurrentQueue<string>(), new ConcurrentQueue<string>()};

        private string m_string_property;
        private string _guid;
        private IHubProxy _serverHub;
        private HubConnection _connection;

        public bool ConnectToSignalR(ref string guid, ref string rtData)
        {
            bool bReturn = false;

            // Generate a new uniqueID and scrambled rtData
            _guid = System.Guid.NewGuid().ToString();
            // A new id is made on every call, and the same id is sent with Subscribe, Search and
            // GetStore.
            guid = _guid;
            string url = Environment.GetEnvironmentVariable("SIGNALR_URL") ?? "http://realtime-api.example/signalR";
            // Scramble encodes the text first, so a null rtData throws here, before any connection
            // is made.
            rtData = Scramble(rtData);

            // Disposes any earlier connection, so calling this again replaces it rather than
            // leaving two open.
            if (_connection != null)
                _connection.Dispose();
            var connection = _connection = new HubConnection(url);

            _serverHub = connection.CreateHubProxy("Kubus");

            _serverHub.On<string, string, string>("Recieve", (sessionId, messageType, message) =>
            {

                // Messages of any other type are not queued and only update m_string_property.
                if (messageType == "data-system")
                {
                    receivedMessages[DATA_RECEIVED].Enqueue(message);
                    semReceivedData.Release();
                }

                else if (messageType == "data-search")
                {
                    receivedMessages[MANU_LIST_RECEIVED].Enqueue(message);
                    semReceivedManufacturersList.Release();
                }

                else if (messageType == "data-store")
                {
                    receivedMessages[MANU_INFO_RECEIVED].Enqueue(message);
                    semReceivedManufacturerInfo.Release ();
                }
                

                // Every message overwrites this, queued or not, so string_property holds only the
                // latest one.
                m_string_property = message;
            }
            );

            try
            {
                // Waits at most five seconds. A timeout or start failure is swallowed and judged
                // by the State check below.
                connection.Start().Wait(5 * 1000);
            }
            catch
            {
            }

            if (connection.State == ConnectionState.Connected)
            {
                bReturn = true;

                try
                {
                    // Subscribe is waited on with no timeout, and any exception from it counts as
                    // a failed connection.
                    _serverHub.Invoke("Subscribe", _guid, "kubus").Wait();
                }
                catch
                {
                    bReturn = false;
                }
            }
            else
                bReturn = false;

            if (!bReturn)
                connection.Dispose();


            return (bReturn);

        }

        /// <summary>
        /// Blocks with no timeout. Example: a data-search message releases the second handle, so
        /// WaitAny returns 1, one message is taken from queue 1 and 1 is returned. For EXIT (3),
        /// str keeps its incoming value. When several handles are signalled, WaitAny returns the
        /// lowest index, so system data is drained before search and store results.
        /// </summary>
        public int GetData(ref string str)
        {
            // Use WaitAny to determine whether there is any event in the solution
            int signaled = WaitHandle.WaitAny(handles);

            if (signaled == DATA_RECEIVED)
            {
                receivedMessages[DATA_RECEIVED].TryDequeue(out str);
            }

            if (signaled == MANU_LIST_RECEIVED)
            {
                receivedMessages[MANU_LIST_RECEIVED].TryDequeue(out str);
            }

            if (signaled == MANU_INFO_RECEIVED)
            {
                receivedMessages[MANU_INFO_RECEIVED].TryDequeue(out str);
            }
            
            return signaled;
        }

        /// <summary>
        /// Each call lets exactly one GetData call return 3. Releases with no waiting GetData
        /// accumulate.
        /// </summary>
        public void ExitThread()
        {
            semExit.Release();
            return;
        }

        public void Search(string search)
        {
            // A null search is sent as an empty string.
            if (search == null)
                _serverHub.Invoke("Search", _guid, "kubus", "");
            else
                _serverHub.Invoke("Search", _guid, "kubus", search);
            return;
        }

        public void GetStore(string fabCode)
        {
            // The Invoke is not awaited, so a failed send is not reported here. The reply arrives
            // later as a data-store message. Calling this before ConnectToSignalR throws, because
            // _serverHub is still null.
            _serverHub.Invoke("GetStore", _guid, "kubus", fabCode);
            return;
        }

        /// <summary>
        /// Derives a 32-byte AES key and then a 16-byte IV from one Rfc2898DeriveBytes stream.
        /// Decrypt must request them in the same order to get the same pair. The text is encoded as
        /// UTF-16 before encryption, and the result is returned as Base64.
        /// </summary>
        public static string Encrypt(string clearText)
        {
            string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
            byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
            using (Aes encryptor = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey, new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00});
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(clearBytes, 0, clearBytes.Length);
                        cs.Close();
                    }
                    clearText = Convert.ToBase64String(ms.ToArray());
                }
            }
            return clearText;
        }

        /// <summary>
        /// Mirrors Encrypt: the same key and IV derivation, decryption written through a
        /// CryptoStream, then UTF-16 decoding. Malformed Base64 or corrupted ciphertext throws.
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            using (Aes encryptor = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey, new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(cipherBytes, 0, cipherBytes.Length);
                        cs.Close();
                    }
                    cipherText = Encoding.Unicode.GetString(ms.ToArray());
                }
            }
            return cipherText;
        }

        /// <summary>
        /// Swaps '/' and '+' for '_' and '-' so the Base64 text can go into URLs and paths. '='
        /// padding is kept. DeScramble can reverse this safely because standard Base64 never
        /// contains '_' or '-'.
        /// </summary>
        public static string Scramble(string text)
        {
            string scrambledText = Encrypt(text);
            scrambledText = scrambledText.Replace("/", "_").Replace("+", "-");

            return scrambledText;
        }

        public static string DeScramble(string text)
        {
            string decryptedText = text.Replace("_", "/").Replace("-", "+");
            decryptedText = Decrypt(decryptedText);
            return decryptedText;
        }

        /// <summary>
        /// COM-visible property that holds the last received message. Callers may also overwrite
        /// it.
        /// </summary>
        public string string_property
        {
          get { return m_string_property; }
          set { m_string_property = value; }
        }

    }
}
