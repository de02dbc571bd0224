// Stand-in for a home router that speaks UPnP IGD (Internet Gateway Device), as NASBar's IgdClient and Upnp use it:
// an SSDP M-SEARCH sent unicast to a UDP socket on 127.0.0.1 (the search target NASBAR_SSDP names) is answered
// with the LOCATION of its device description; /rootDesc.xml lists WANIPConnection:1 and WANCommonInterfaceConfig:1,
// whose SOAP actions (GetStatusInfo, GetExternalIPAddress, GetCommonLinkProperties, GetTotalBytesReceived/Sent)
// it answers; an unknown action gets the UPnP fault 401 "Invalid Action".
// Args: [ssdp=UDP_PORT (default: the HTTP port)] [ip=EXTERNAL_IP] [down=BIT/S] [up=BIT/S] [type=WAN_ACCESS_TYPE].
// The byte counters are this machine's (/proc/net/dev, all interfaces, as 32-bit counters like an IGD's), so they
// grow with the traffic; the connection uptime counts from the start of the stand-in.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

public static class Igd
{
    public static async Task Run(int port, string[] args)
    {
        int ssdp = int.TryParse(HostReadings.Opt(args, "ssdp"), out int u) ? u : port;
        var wan = new Wan(args);
        var app = HostReadings.App(port);
        string location = "http://127.0.0.1:" + port + "/rootDesc.xml";
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, ssdp));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var r = await udp.ReceiveAsync();
                string req = Encoding.ASCII.GetString(r.Buffer);
                string st = Header(req, "ST");
                if (!req.StartsWith("M-SEARCH") || st == null) continue;
                // Only the searches an IGD answers: its own device type (any version up to 2), root devices, all.
                if (!(st.StartsWith("urn:schemas-upnp-org:device:InternetGatewayDevice:") || st == "upnp:rootdevice" || st == "ssdp:all")) continue;
                string reply = "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nEXT:\r\nLOCATION: " + location + "\r\nSERVER: Linux UPnP/1.1 standin/1.0\r\n" +
                    "ST: " + st + "\r\nUSN: uuid:" + wan.Udn + "::" + st + "\r\n\r\n";
                await udp.SendAsync(Encoding.ASCII.GetBytes(reply), r.RemoteEndPoint);
            }
        });
        app.MapGet("/rootDesc.xml", () => Results.Content(Description(HostReadings.Opt(args, "vendor") ?? "Standin Networks", HostReadings.Opt(args, "model") ?? "HG-1", wan.Udn,
            ("urn:schemas-upnp-org:service:WANCommonInterfaceConfig:1", "/ctl/CmnIfCfg"),
            ("urn:schemas-upnp-org:service:WANIPConnection:1", "/ctl/IPConn")).ToString(), "text/xml", Encoding.UTF8));
        app.MapPost("/ctl/{name}", (HttpContext c, string name) => wan.Soap(c));
        await app.RunAsync();
    }

    static string Header(string msg, string name) =>
        msg.Split("\r\n").Where(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(name.Length + 1).Trim()).FirstOrDefault();

    static readonly XNamespace D = "urn:schemas-upnp-org:device-1-0";

    /// A UPnP device description: the root gateway with a WAN device and its connection device, the given services.
    public static XDocument Description(string manufacturer, string model, string udn, params (string Type, string Control)[] services)
    {
        XElement Svc((string Type, string Control) s) => new XElement(D + "service", new XElement(D + "serviceType", s.Type),
            new XElement(D + "serviceId", "urn:upnp-org:serviceId:" + s.Type.Split(':')[^2]), new XElement(D + "controlURL", s.Control),
            new XElement(D + "eventSubURL", s.Control + "/evt"), new XElement(D + "SCPDURL", s.Control + ".xml"));
        XElement Dev(string type, string name, IEnumerable<(string, string)> svcs, XElement child) => new XElement(D + "device",
            new XElement(D + "deviceType", "urn:schemas-upnp-org:device:" + type), new XElement(D + "friendlyName", name),
            new XElement(D + "manufacturer", manufacturer), new XElement(D + "modelName", model), new XElement(D + "modelNumber", "1.0"),
            new XElement(D + "UDN", "uuid:" + udn), new XElement(D + "serviceList", svcs.Select(Svc)),
            child == null ? null : new XElement(D + "deviceList", child));
        var common = services.Where(s => !s.Type.Contains("Connection:"));
        var conn = services.Where(s => s.Type.Contains("Connection:"));
        return new XDocument(new XElement(D + "root", new XElement(D + "specVersion", new XElement(D + "major", 1), new XElement(D + "minor", 0)),
            Dev("InternetGatewayDevice:1", manufacturer + " " + model, common.Where(s => !s.Type.Contains("WANCommon")),
                Dev("WANDevice:1", "WAN Device", common.Where(s => s.Type.Contains("WANCommon")),
                    Dev("WANConnectionDevice:1", "WAN Connection Device", conn, null)))));
    }

    /// The WAN side of the router: its state and the SOAP actions on it (also used by the FRITZ!Box stand-in).
    public class Wan
    {
        public readonly string Udn = Guid.NewGuid().ToString();
        readonly DateTime connected = DateTime.UtcNow;
        readonly string ip, type;
        readonly long down, up;

        public Wan(string[] args)
        {
            ip = HostReadings.Opt(args, "ip") ?? "203.0.113.7";
            type = HostReadings.Opt(args, "type") ?? "Ethernet";
            down = long.TryParse(HostReadings.Opt(args, "down"), out long d) ? d : 1000000000;
            up = long.TryParse(HostReadings.Opt(args, "up"), out long v) ? v : 500000000;
        }

        /// The answer to one action, or null when the service has no such action.
        public Dictionary<string, object> Action(string service, string action)
        {
            if (service.Contains("WANIPConnection") || service.Contains("WANPPPConnection"))
                switch (action)
                {
                    case "GetStatusInfo": return new() { ["NewConnectionStatus"] = "Connected", ["NewLastConnectionError"] = "ERROR_NONE",
                        ["NewUptime"] = (long)(DateTime.UtcNow - connected).TotalSeconds };
                    case "GetExternalIPAddress": return new() { ["NewExternalIPAddress"] = ip };
                }
            if (service.Contains("WANCommonInterfaceConfig"))
                switch (action)
                {
                    case "GetCommonLinkProperties": return new() { ["NewWANAccessType"] = type, ["NewLayer1UpstreamMaxBitRate"] = up,
                        ["NewLayer1DownstreamMaxBitRate"] = down, ["NewPhysicalLinkStatus"] = "Up" };
                    case "GetTotalBytesReceived": return new() { ["NewTotalBytesReceived"] = Counters().Rx };
                    case "GetTotalBytesSent": return new() { ["NewTotalBytesSent"] = Counters().Tx };
                }
            return null;
        }

        /// Bytes received and sent by all interfaces of this machine, wrapped to 32 bits.
        static (long Rx, long Tx) Counters()
        {
            long rx = 0, tx = 0;
            foreach (var line in File.ReadLines("/proc/net/dev").Skip(2))
            {
                var f = line.Substring(line.IndexOf(':') + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                rx += long.Parse(f[0]); tx += long.Parse(f[8]);
            }
            return (rx & 0xFFFFFFFFL, tx & 0xFFFFFFFFL);
        }

        /// Handles one SOAP POST: the action comes from the body, the service type from SOAPAction.
        public async Task<IResult> Soap(HttpContext c, Func<string, string, Dictionary<string, object>> extra = null)
        {
            string soapAction = c.Request.Headers["SOAPAction"].ToString().Trim('"');
            int hash = soapAction.IndexOf('#');
            if (hash < 0) return Results.BadRequest();
            string service = soapAction.Substring(0, hash), action = soapAction.Substring(hash + 1);
            XDocument body;
            try { body = XDocument.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()); } catch { return Results.BadRequest(); }
            if (body.Descendants().FirstOrDefault(e => e.Name.LocalName == action) == null) return Fault(402, "Invalid Args");
            var res = extra?.Invoke(service, action) ?? Action(service, action);
            if (res == null) return Fault(401, "Invalid Action");
            XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/", a = service;
            var env = new XElement(s + "Envelope", new XAttribute(XNamespace.Xmlns + "s", s), new XAttribute(s + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
                new XElement(s + "Body", new XElement(a + (action + "Response"), new XAttribute(XNamespace.Xmlns + "u", a),
                    res.Select(kv => new XElement(kv.Key, kv.Value)))));
            return Results.Content("<?xml version=\"1.0\"?>" + env, "text/xml; charset=\"utf-8\"", Encoding.UTF8);
        }

        static IResult Fault(int code, string text)
        {
            XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/", u = "urn:schemas-upnp-org:control-1-0";
            var env = new XElement(s + "Envelope", new XAttribute(XNamespace.Xmlns + "s", s), new XElement(s + "Body", new XElement(s + "Fault",
                new XElement("faultcode", "s:Client"), new XElement("faultstring", "UPnPError"),
                new XElement("detail", new XElement(u + "UPnPError", new XElement(u + "errorCode", code), new XElement(u + "errorDescription", text))))));
            return Results.Content("<?xml version=\"1.0\"?>" + env, "text/xml; charset=\"utf-8\"", Encoding.UTF8, 500);
        }
    }
}
