// A stand-in for the realtime server, which can't be had here. It serves the library's hub,
// answers Search and GetStore from manufacturers.json, and pushes each line typed on its
// standard input as "<sessionId> <text>" to that session as system data.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Owin;

namespace RealtimeServer
{
    public class RealtimeHub : Hub
    {
        public static readonly ConcurrentDictionary<string, dynamic> Sessions = new ConcurrentDictionary<string, dynamic>();
        static readonly JArray Manufacturers = JArray.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "manufacturers.json")));

        public void Subscribe(string sessionId, string app)
        {
            Sessions[sessionId] = Clients.Caller;
        }

        public void Search(string sessionId, string app, string text)
        {
            var found = Manufacturers.Where(m => Holds(m, "code", text) || Holds(m, "name", text))
                .Select(m => new JObject { ["code"] = m["code"], ["name"] = m["name"] });
            Clients.Caller.Recieve(sessionId, "data-search", new JArray(found).ToString(Formatting.None));
        }

        public void GetStore(string sessionId, string app, string fabCode)
        {
            var found = Manufacturers.FirstOrDefault(m => (string)m["code"] == fabCode);
            Clients.Caller.Recieve(sessionId, "data-store", found == null ? "" : found["store"].ToString(Formatting.None));
        }

        static bool Holds(JToken m, string key, string text)
        {
            return ((string)m[key]).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    // Serves the hub under whatever name the client asks for.
    class AnyHubName : IHubDescriptorProvider
    {
        /// <summary>
        /// Lists no hubs, unlike SignalR's default descriptor provider, which lists the hub classes
        /// it finds in the loaded assemblies; a hub is found here only through a lookup by name in
        /// TryGetHub.
        /// </summary>
        public IList<HubDescriptor> GetHubs()
        {
            return new List<HubDescriptor>();
        }

        public bool TryGetHub(string hubName, out HubDescriptor descriptor)
        {
            descriptor = new HubDescriptor { Name = hubName, HubType = typeof(RealtimeHub) };
            return true;
        }
    }

    public class Program
    {
        public static IDisposable Start(string url)
        {
            GlobalHost.DependencyResolver.Register(typeof(IHubDescriptorProvider), () => new AnyHubName());
            return WebApp.Start(url, app => app.MapSignalR());
        }

        // Pushes "<sessionId> <text>" to that session as system data; false when no such session subscribed.
        public static bool Push(string line)
        {
            var parts = line.Split(new[] { ' ' }, 2);
            dynamic caller;
            if (!RealtimeHub.Sessions.TryGetValue(parts[0], out caller))
                return false;
            caller.Recieve(parts[0], "data-system", parts.Length > 1 ? parts[1] : "");
            return true;
        }

        static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://localhost:8080";
            using (Start(url))
            {
                Console.WriteLine("Listening on " + url + "; type <sessionId> <text> to push system data.");
                string line;
                while ((line = Console.ReadLine()) != null)
                    if (!Push(line))
                        Console.WriteLine("No session subscribed as " + line.Split(' ')[0]);
            }
        }
    }
}
