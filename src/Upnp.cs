/*
 * Opens and later removes a UPnP TCP port mapping through three steps that share one 4-second
 * budget. DiscoverAsync sends an SSDP M-SEARCH and takes the first LOCATION header;
 * FindServiceAsync loads that description and picks a WAN connection service; SoapAsync then posts
 * AddPortMapping and GetExternalIPAddress to the service's control URL. The static mapping field
 * links OpenAsync to CloseAsync: it is set only after the router accepts the mapping, and it is
 * cleared as CloseAsync begins. Failures are turned into a Result with Error set, so callers of
 * OpenAsync get a value rather than an exception.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace NewLabyrinth
{
    /// <summary>
    /// Opens the host's TCP port on the home router through UPnP: finds the Internet gateway by
    /// SSDP, reads its description, and asks its WANIPConnection (or WANPPPConnection) service
    /// for a port mapping to this machine. Everything runs off the main thread; no await comes
    /// back to it, so the game may block on CloseAsync while quitting.
    /// </summary>
    public static class Upnp
    {
        /// <summary>
        /// On success Opened is true and ExternalIp holds whatever the router reported; on failure
        /// only Error is set.
        /// </summary>
        public class Result
        {
            public bool Opened;
            public string ExternalIp;
            /// <summary>The router's own external address is private or carrier-grade NAT, so
            /// players outside can't reach it even with the port open.</summary>
            public bool SharedAddress;
            public string Error;
        }

        /// <summary>Points the SSDP search at host:port instead of the standard multicast group.</summary>
        public const string DiscoveryVariable = "NL3D_UPNP_DISCOVERY";
        const string Multicast = "239.255.255.250:1900";
        const string Gateway = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";
        /// <summary>
        /// This one limit covers the whole of OpenAsync through its token and, separately, each
        /// HTTP request through the client's timeout.
        /// </summary>
        const int TimeoutMs = 4000;

        /// <summary>
        /// A single static client serves every description fetch and SOAP call.
        /// </summary>
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(TimeoutMs) };

        // The mapping the last OpenAsync made: its control URL, service and port.
        static (string url, string service, int port)? mapping;

        public static async Task<Result> OpenAsync(int port, string description)
        {
            // The one token spans discovery, the description fetch and both SOAP calls, so
            // together they get 4 seconds, not 4 each.
            using var cts = new CancellationTokenSource(TimeoutMs);
            try
            {
                string location = await DiscoverAsync(cts.Token).ConfigureAwait(false);
                if (location == null) return new Result { Error = "No router answered the UPnP search." };

                var (url, service) = await FindServiceAsync(location, cts.Token).ConfigureAwait(false);
                if (url == null) return new Result { Error = "The router offers no WAN connection service." };

                // The internal client is the local address on the route to the router's control
                // host, so the mapping points at the interface that router can reach.
                string local = LocalAddressToward(new Uri(url).Host);
                // An empty remote host and a lease of 0 ask for a mapping that is open to any
                // remote host and has no expiry time.
                await SoapAsync(url, service, "AddPortMapping", cts.Token,
                    ("NewRemoteHost", ""), ("NewExternalPort", port.ToString()), ("NewProtocol", "TCP"),
                    ("NewInternalPort", port.ToString()), ("NewInternalClient", local), ("NewEnabled", "1"),
                    ("NewPortMappingDescription", description), ("NewLeaseDuration", "0")).ConfigureAwait(false);
                // The mapping is recorded only after AddPortMapping succeeds, so CloseAsync never
                // tries to delete one the router refused.
                mapping = (url, service, port);

                // If this query fails, the result reports an error, but the mapping stays recorded
                // so that CloseAsync still removes it.
                var reply = await SoapAsync(url, service, "GetExternalIPAddress", cts.Token).ConfigureAwait(false);
                string external = Arg(reply, "NewExternalIPAddress");
                // When the reply has no NewExternalIPAddress, ExternalIp is null and IsShared
                // returns false.
                return new Result { Opened = true, ExternalIp = external, SharedAddress = IsShared(external) };
            }
            catch (OperationCanceledException) { return new Result { Error = "The router did not answer in time." }; }
            catch (UpnpRefused e) { return new Result { Error = "The router refused: " + e.Message }; }
            catch (Exception e) { return new Result { Error = e.Message }; }
        }

        /// <summary>Removes the mapping that the last OpenAsync made, if any.</summary>
        public static async Task CloseAsync()
        {
            // The field is cleared before the request, so a second call does nothing, and any
            // failure of the delete is ignored.
            if (mapping == null) return;
            var (url, service, port) = mapping.Value;
            mapping = null;
            using var cts = new CancellationTokenSource(TimeoutMs);
            try
            {
                await SoapAsync(url, service, "DeletePortMapping", cts.Token,
                    ("NewRemoteHost", ""), ("NewExternalPort", port.ToString()), ("NewProtocol", "TCP")).ConfigureAwait(false);
            }
            catch (Exception) { }
        }

        static IPEndPoint DiscoveryEndpoint()
        {
            string target = Environment.GetEnvironmentVariable(DiscoveryVariable);
            // A malformed value makes IPEndPoint.Parse throw, and OpenAsync reports that as the
            // Error message.
            return IPEndPoint.Parse(string.IsNullOrWhiteSpace(target) ? Multicast : target.Trim());
        }

        // The LOCATION of the first gateway that answers the M-SEARCH.
        static async Task<string> DiscoverAsync(CancellationToken token)
        {
            var endpoint = DiscoveryEndpoint();
            // Binding to port 0 on any address gives an ephemeral port, and the gateway's unicast
            // reply comes back to it.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            string search = "M-SEARCH * HTTP/1.1\r\n" +
                            $"HOST: {Multicast}\r\n" +
                            "MAN: \"ssdp:discover\"\r\n" +
                            "MX: 2\r\n" +
                            $"ST: {Gateway}\r\n\r\n";
            byte[] data = Encoding.ASCII.GetBytes(search);
            await udp.SendAsync(data, data.Length, endpoint).ConfigureAwait(false);
            while (true)
            {
                // Replies without a LOCATION header are skipped; the loop ends only when one is
                // found or when the token cancels, which throws OperationCanceledException.
                var answer = await udp.ReceiveAsync(token).ConfigureAwait(false);
                foreach (var line in Encoding.ASCII.GetString(answer.Buffer).Split("\r\n"))
                {
                    int colon = line.IndexOf(':');
                    // The header name is matched without regard to case, and the value is cut at
                    // the first colon only, so the colons inside the URL survive.
                    if (colon > 0 && line.Substring(0, colon).Trim().Equals("LOCATION", StringComparison.OrdinalIgnoreCase))
                        return line.Substring(colon + 1).Trim();
                }
            }
        }

        // The control URL and type of the device's WANIPConnection or WANPPPConnection service.
        static async Task<(string url, string service)> FindServiceAsync(string location, CancellationToken token)
        {
            string xml = await http.GetStringAsync(location, token).ConfigureAwait(false);
            var doc = XDocument.Parse(xml);
            string baseUrl = location;
            foreach (var e in doc.Descendants())
                if (e.Name.LocalName == "URLBase" && e.Value.Trim().Length > 0) baseUrl = e.Value.Trim();
            // Services are searched in document order, and the first one of either type that has a
            // control URL is used.
            foreach (var e in doc.Descendants())
            {
                if (e.Name.LocalName != "service") continue;
                string type = null, control = null;
                foreach (var c in e.Elements())
                {
                    if (c.Name.LocalName == "serviceType") type = c.Value.Trim();
                    if (c.Name.LocalName == "controlURL") control = c.Value.Trim();
                }
                if (type != null && control != null && (type.Contains("WANIPConnection") || type.Contains("WANPPPConnection")))
                    return (new Uri(new Uri(baseUrl), control).ToString(), type);
            }
            return (null, null);
        }

        static async Task<XDocument> SoapAsync(string url, string service, string action, CancellationToken token,
            params (string name, string value)[] args)
        {
            var body = new StringBuilder();
            body.Append("<?xml version=\"1.0\"?>")
                .Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">")
                .Append($"<s:Body><u:{action} xmlns:u=\"{service}\">");
            // Values are XML-escaped; element names are written raw, and all of them come from
            // fixed strings in this class.
            foreach (var (name, value) in args) body.Append($"<{name}>{SecurityElement.Escape(value)}</{name}>");
            body.Append($"</u:{action}></s:Body></s:Envelope>");

            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body.ToString(), Encoding.UTF8, "text/xml")
            };
            request.Headers.Add("SOAPAction", $"\"{service}#{action}\"");
            using var response = await http.SendAsync(request, token).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            XDocument reply = null;
            // A body that is not XML leaves reply as null, so a successful call can return null,
            // and Arg then returns null.
            try { reply = XDocument.Parse(text); } catch (Exception) { }
            if (!response.IsSuccessStatusCode)
            {
                string why = reply != null ? Arg(reply, "errorDescription") : null;
                // The router's errorDescription is preferred; without one, the message names the
                // action and the status, such as "AddPortMapping failed (500)".
                throw new UpnpRefused(string.IsNullOrEmpty(why) ? $"{action} failed ({(int)response.StatusCode})" : why);
            }
            return reply;
        }

        static string Arg(XDocument doc, string name)
        {
            if (doc == null) return null;
            // The first element in the document with this local name wins, whatever its namespace.
            foreach (var e in doc.Descendants()) if (e.Name.LocalName == name) return e.Value.Trim();
            return null;
        }

        // The address of this machine on the way to the router.
        static string LocalAddressToward(string host)
        {
            // Connecting a datagram socket sends no packet; it only fixes the local end to the
            // interface the system would route through.
            var router = Dns.GetHostAddresses(host)[0];
            using var socket = new Socket(router.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(router, 1900);
            return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
        }

        /// <summary>10/8, 172.16/12, 192.168/16 and 100.64/10 (carrier-grade NAT).</summary>
        public static bool IsShared(string ip)
        {
            // Text that does not parse, IPv6 addresses and null all count as not shared.
            if (!IPAddress.TryParse(ip ?? "", out var a) || a.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = a.GetAddressBytes();
            // Each range is tested on its first two bytes: 172.20.x.x passes because 20 is in 16
            // to 31, 172.32.x.x fails, and 100.64 through 100.127 count as carrier-grade NAT.
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168)
                || (b[0] == 100 && b[1] >= 64 && b[1] < 128);
        }

        class UpnpRefused : Exception
        {
            public UpnpRefused(string message) : base(message) { }
        }
    }
}
