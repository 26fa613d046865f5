// Stand-in for a home router's UPnP Internet gateway, on loopback only: it answers SSDP
// M-SEARCH on a UDP port, serves its device description and the WANIPConnection control over
// HTTP, keeps a table of port mappings (AddPortMapping, DeletePortMapping) and answers
// GetExternalIPAddress with the WAN address it was started with. It forwards nothing.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace UpnpRouter
{
    public sealed class Router : IDisposable
    {
        const string Gateway = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";
        const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";

        public string WanAddress { get; }
        public int SsdpPort { get; }
        public int HttpPort { get; }
        /// <summary>(protocol, external port) to (internal client, internal port, description).</summary>
        public ConcurrentDictionary<(string, int), (string client, int port, string description)> Mappings { get; } = new();
        public event Action<string> Said;

        readonly UdpClient ssdp;
        readonly HttpListener http = new HttpListener();
        readonly CancellationTokenSource stop = new CancellationTokenSource();

        public Router(int ssdpPort, string wanAddress)
        {
            WanAddress = wanAddress;
            ssdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, ssdpPort));
            SsdpPort = ((IPEndPoint)ssdp.Client.LocalEndPoint).Port;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            HttpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            http.Prefixes.Add($"http://127.0.0.1:{HttpPort}/");
            http.Start();
            // On the thread pool, whatever context the caller has.
            Task.Run(AnswerSearches);
            Task.Run(Serve);
        }

        void Say(string line) => Said?.Invoke(line);

        async Task AnswerSearches()
        {
            while (!stop.IsCancellationRequested)
            {
                UdpReceiveResult m;
                try { m = await ssdp.ReceiveAsync(stop.Token); }
                catch (Exception) { return; }
                string text = Encoding.ASCII.GetString(m.Buffer);
                if (!text.StartsWith("M-SEARCH") || !text.Contains("ssdp:discover")) continue;
                if (!text.Contains(Gateway) && !text.Contains("ssdp:all") && !text.Contains("upnp:rootdevice")) continue;
                string answer = "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nEXT:\r\n" +
                                $"LOCATION: http://127.0.0.1:{HttpPort}/rootDesc.xml\r\n" +
                                "SERVER: Linux UPnP/1.1 RouterStandIn/1.0\r\n" +
                                $"ST: {Gateway}\r\nUSN: uuid:router-stand-in::{Gateway}\r\n\r\n";
                byte[] data = Encoding.ASCII.GetBytes(answer);
                await ssdp.SendAsync(data, data.Length, m.RemoteEndPoint);
                Say($"search from {m.RemoteEndPoint} answered");
            }
        }

        async Task Serve()
        {
            while (!stop.IsCancellationRequested)
            {
                HttpListenerContext c;
                try { c = await http.GetContextAsync(); }
                catch (Exception) { return; }
                try { Handle(c); }
                catch (Exception e) { Say("error: " + e.Message); c.Response.StatusCode = 500; c.Response.Close(); }
            }
        }

        void Handle(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath;
            if (c.Request.HttpMethod == "GET" && path == "/rootDesc.xml") { Reply(c, 200, Description()); return; }
            if (c.Request.HttpMethod != "POST" || path != "/ctl/IPConn") { Reply(c, 404, ""); return; }
            string action = (c.Request.Headers["SOAPAction"] ?? "").Trim('"');
            action = action.Substring(action.IndexOf('#') + 1);
            string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var args = XDocument.Parse(body);
            string Arg(string name)
            {
                foreach (var e in args.Descendants()) if (e.Name.LocalName == name) return e.Value.Trim();
                return "";
            }
            switch (action)
            {
                case "AddPortMapping":
                {
                    var key = (Arg("NewProtocol"), int.Parse(Arg("NewExternalPort")));
                    // Only the protocol, ports, client and description are read; NewLeaseDuration,
                    // NewEnabled and NewRemoteHost are ignored, so here a mapping never expires,
                    // whereas a gateway that follows the UPnP WANIPConnection service applies the
                    // lease and the enabled flag.
                    var entry = (Arg("NewInternalClient"), int.Parse(Arg("NewInternalPort")), Arg("NewPortMappingDescription"));
                    if (Mappings.TryGetValue(key, out var held) && held.client != entry.Item1) { Fault(c, 718, "ConflictInMappingEntry"); return; }
                    Mappings[key] = entry;
                    Say($"mapped {key.Item1} {key.Item2} to {entry.Item1}:{entry.Item2} ({entry.Item3})");
                    Reply(c, 200, Envelope(action, ""));
                    return;
                }
                case "DeletePortMapping":
                {
                    var key = (Arg("NewProtocol"), int.Parse(Arg("NewExternalPort")));
                    if (!Mappings.TryRemove(key, out _)) { Fault(c, 714, "NoSuchEntryInArray"); return; }
                    Say($"unmapped {key.Item1} {key.Item2}");
                    Reply(c, 200, Envelope(action, ""));
                    return;
                }
                case "GetExternalIPAddress":
                    // The external address is the fixed one given at start-up, not one learned
                    // from a WAN link.
                    Reply(c, 200, Envelope(action, $"<NewExternalIPAddress>{WanAddress}</NewExternalIPAddress>"));
                    return;
                default:
                    Fault(c, 401, "Invalid Action");
                    return;
            }
        }

        static string Envelope(string action, string inner) =>
            "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
            $"<s:Body><u:{action}Response xmlns:u=\"{Service}\">{inner}</u:{action}Response></s:Body></s:Envelope>";

        static void Fault(HttpListenerContext c, int code, string description) => Reply(c, 500,
            "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault>" +
            "<faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">" +
            $"<errorCode>{code}</errorCode><errorDescription>{description}</errorDescription></UPnPError></detail></s:Fault></s:Body></s:Envelope>");

        /// <summary>
        /// The description advertises an SCPD URL and an event URL, but Handle answers both with
        /// 404, unlike a UPnP device, which serves its SCPD.
        /// </summary>
        static string Description() =>
            "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>" +
            $"<device><deviceType>{Gateway}</deviceType><friendlyName>Router stand-in</friendlyName><deviceList>" +
            "<device><deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType><deviceList>" +
            "<device><deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType><serviceList>" +
            $"<service><serviceType>{Service}</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>" +
            "<controlURL>/ctl/IPConn</controlURL><eventSubURL>/evt/IPConn</eventSubURL><SCPDURL>/WANIPCn.xml</SCPDURL></service>" +
            "</serviceList></device></deviceList></device></deviceList></device></root>";

        static void Reply(HttpListenerContext c, int status, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            c.Response.StatusCode = status;
            c.Response.ContentType = "text/xml; charset=\"utf-8\"";
            c.Response.OutputStream.Write(data, 0, data.Length);
            c.Response.Close();
        }

        public void Dispose()
        {
            stop.Cancel();
            ssdp.Dispose();
            http.Close();
        }
    }

    static class Program
    {
        // UpnpRouter [--port N] [--wan ADDRESS]: runs until it is stopped (Ctrl+C).
        static void Main(string[] args)
        {
            int port = 1900;
            string wan = "203.0.113.7";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--wan") wan = args[++i];
            }
            using var router = new Router(port, wan);
            router.Said += line => Console.WriteLine("router: " + line);
            Console.WriteLine($"router: SSDP on 127.0.0.1:{router.SsdpPort}, description on http://127.0.0.1:{router.HttpPort}/rootDesc.xml, WAN address {wan}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
