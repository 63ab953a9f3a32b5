// Stand-in for the Handouts web service: an HTTP server on 127.0.0.1 that mints publisher ids,
// registers tablets under them and records notify-device calls, keeping that state in a file when
// one is given, optionally guarded like an HTTP proxy that demands Basic proxy authentication.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace HandoutsWebServer
{
    /// <summary>
    /// Parses the command line, listens on 127.0.0.1 and serves each connection on a pool thread.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
            "usage: mono HandoutsWebServer.exe --port <port> [--state <file>] [--proxy-user <user> --proxy-password <password> [--realm <realm>]]";

        private static int Main(string[] args)
        {
            // Lines go out at once, also when a pipe reads them.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });

            int port = 0;
            string state = null, user = null, password = null, realm = "Handouts Proxy";

            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (value == null ? null : args[i])
                {
                    case "--port": int.TryParse(value, out port); break;
                    case "--state": state = value; break;
                    case "--proxy-user": user = value; break;
                    case "--proxy-password": password = value; break;
                    case "--realm": realm = value; break;
                    default: Console.Error.WriteLine(Usage); return 2;
                }
            }

            if (port <= 0 || port > 65535 || (user == null) != (password == null))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var service = new HandoutsService(port, state, user, password, realm);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine(
                "Handouts web service stand-in listening on http://127.0.0.1:{0}/api{1}",
                port,
                user == null ? string.Empty : string.Format(" (proxy mode, Basic realm \"{0}\")", realm));

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => service.Serve(client));
            }
        }
    }

    /// <summary>
    /// The service state and the HTTP handling: one request per connection, answered with
    /// Content-Length and "Connection: close". The state file, if any, is read at the start and
    /// written after each change.
    /// </summary>
    internal class HandoutsService
    {
        private static readonly string Success = 0x30000000.ToString();
        private static readonly string Failure = 0x30FF9999.ToString();

        private readonly int _port;
        private readonly string _stateFile;
        private readonly string _proxyUser;
        private readonly string _proxyPassword;
        private readonly string _realm;
        private readonly Dictionary<string, Publisher> _publishers = new Dictionary<string, Publisher>();

        public HandoutsService(int port, string stateFile, string proxyUser, string proxyPassword, string realm)
        {
            _port = port;
            _stateFile = stateFile;
            if (stateFile != null && File.Exists(stateFile))
            {
                JsonConvert.PopulateObject(File.ReadAllText(stateFile), _publishers);
            }

            _proxyUser = proxyUser;
            _proxyPassword = proxyPassword;
            _realm = realm;
        }

        /// <summary>
        /// Reads one request from the connection, answers it and closes the connection.
        /// </summary>
        public void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 30000;
                    client.SendTimeout = 30000;
                    NetworkStream stream = client.GetStream();
                    Request request = Request.Read(stream);
                    Reply reply = request == null
                        ? new Reply(400, "Bad Request", "text/plain; charset=utf-8", "Bad request")
                        : Handle(request);
                    reply.Write(stream);
                    client.Client.Shutdown(SocketShutdown.Send);
                }
                catch (Exception e)
                {
                    // A client that went away needs no answer; anything else is a bug worth seeing.
                    if (!(e is IOException || e is SocketException))
                    {
                        Console.Error.WriteLine(e);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the proxy check, then dispatches on method and path.
        /// </summary>
        private Reply Handle(Request request)
        {
            // An HTTP proxy forwards an authorized request to the host named in its target. This
            // stub answers every authorized request itself, from the same routes it uses outside
            // proxy mode.
            if (_proxyUser != null && !IsProxyAuthorized(request.Header("Proxy-Authorization")))
            {
                var reply = new Reply(407, "Proxy Authentication Required", "text/html; charset=utf-8",
                    "<html><body><h1>407 Proxy Authentication Required</h1></body></html>");
                reply.Headers.Add("Proxy-Authenticate", string.Format("Basic realm=\"{0}\"", _realm));
                return reply;
            }

            lock (_publishers)
            {
                switch (request.Method + " " + request.Path)
                {
                    case "POST /api/v1/publisher/publisher-id": return MintPublisherId();
                    case "GET /api/v1/publisher/qr": return QrPage(request.Query);
                    case "POST /api/v1/publisher/update": return Update(request.Form);
                    case "POST /api/v1/publisher/remove-device": return RemoveDevice(request.Form);
                    case "POST /api/v1/notification/related-device": return RelatedDevice(request.Form);
                    case "POST /api/v1/notification/notify-device": return NotifyDevice(request.Form);
                    case "POST /api/v1/device/register": return Register(request.Form);
                    case "GET /api/v1/notification/history": return History(request.Query);
                    default: return new Reply(404, "Not Found", "text/plain; charset=utf-8", "Not found");
                }
            }
        }

        /// <summary>
        /// True when the header is "Basic base64(user:password)" with the configured pair.
        /// </summary>
        private bool IsProxyAuthorized(string header)
        {
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                return pair == _proxyUser + ":" + _proxyPassword;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private Reply MintPublisherId()
        {
            var publisher = new Publisher { Id = Guid.NewGuid().ToString("N") };
            _publishers.Add(publisher.Id, publisher);
            Save();
            Console.WriteLine("Publisher {0} minted; QR page: http://127.0.0.1:{1}/api/v1/publisher/qr?publisherId={0}", publisher.Id, _port);
            return Json(new { responseCode = Success, id = publisher.Id });
        }

        private Reply QrPage(Dictionary<string, List<string>> query)
        {
            Publisher publisher = Find(query);
            if (publisher == null)
            {
                return new Reply(404, "Not Found", "text/html; charset=utf-8",
                    "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Unknown publisher</title></head>"
                    + "<body><h1>Unknown publisher id</h1></body></html>");
            }

            string id = WebUtility.HtmlEncode(publisher.Id);
            string baseUrl = string.Format("http://127.0.0.1:{0}/api", _port);
            string proxy = _proxyUser == null
                ? string.Empty
                : string.Format(" --proxy http://127.0.0.1:{0} --proxy-user &lt;user&gt;:&lt;password&gt;", _port);
            string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Handouts publisher " + id
                + "</title></head><body>\n<h1>Handouts publisher " + id + "</h1>\n"
                + "<p>This stand-in shows no QR code. A tablet registers with this publisher by posting "
                + "publisherId, deviceId and deviceName to " + baseUrl + "/v1/device/register, for example:</p>\n"
                + "<pre>curl" + proxy + " --data-urlencode publisherId=" + id
                + " --data-urlencode deviceId=&lt;device id&gt; --data-urlencode \"deviceName=&lt;name&gt;\" "
                + baseUrl + "/v1/device/register</pre>\n"
                + "<p>The Tablet stand-in does the same with <code>--web " + baseUrl + " --publisher " + id
                + "</code>.</p>\n"
                + (publisher.Address == null ? string.Empty : "<p>Publisher address: " + WebUtility.HtmlEncode(publisher.Address)
                    + ", port " + WebUtility.HtmlEncode(publisher.Port) + "</p>\n")
                + "</body></html>";
            return new Reply(200, "OK", "text/html; charset=utf-8", html);
        }

        private Reply Update(Dictionary<string, List<string>> form)
        {
            Publisher publisher = Find(form);
            if (publisher == null)
            {
                return Error();
            }

            publisher.Address = First(form, "publisherAddress");
            publisher.Port = First(form, "publisherPort");
            Save();
            return Json(new { responseCode = Success });
        }

        private Reply RemoveDevice(Dictionary<string, List<string>> form)
        {
            Publisher publisher = Find(form);
            if (publisher == null)
            {
                return Error();
            }

            List<string> removed = All(form, "deviceId");
            publisher.Devices.RemoveAll(d => removed.Contains(d.DeviceId));
            Save();
            return Json(new { responseCode = Success });
        }

        private Reply RelatedDevice(Dictionary<string, List<string>> form)
        {
            Publisher publisher = Find(form);
            return publisher == null ? Error() : Json(new { responseCode = Success, deviceList = publisher.Devices });
        }

        private Reply NotifyDevice(Dictionary<string, List<string>> form)
        {
            Publisher publisher = Find(form);
            if (publisher == null)
            {
                return Error();
            }

            var notification = new Notification
            {
                PublisherId = publisher.Id,
                DocumentId = First(form, "documentId"),
                Title = First(form, "title"),
                NumberOfPages = First(form, "numberOfPages"),
                DocumentUrl = First(form, "documentUrl"),
                DocumentInfo = First(form, "documentInfo"),
                Destination = All(form, "destination")
            };
            publisher.History.Add(notification);
            Save();

            List<string> failed = notification.Destination
                .Where(d => !publisher.Devices.Any(device => device.DeviceId == d))
                .ToList();
            return Json(new { responseCode = Success, failedDeviceIdList = failed });
        }

        private Reply Register(Dictionary<string, List<string>> form)
        {
            Publisher publisher = Find(form);
            string deviceId = First(form, "deviceId");
            if (publisher == null || string.IsNullOrEmpty(deviceId))
            {
                return Error();
            }

            string deviceName = First(form, "deviceName") ?? string.Empty;
            Device device = publisher.Devices.FirstOrDefault(d => d.DeviceId == deviceId);
            if (device == null)
            {
                publisher.Devices.Add(new Device { DeviceId = deviceId, DeviceName = deviceName });
            }
            else
            {
                device.DeviceName = deviceName;
            }

            Save();
            return Json(new { responseCode = Success });
        }

        private Reply History(Dictionary<string, List<string>> query)
        {
            Publisher publisher = Find(query);
            return publisher == null ? Error() : Json(publisher.History);
        }

        /// <summary>
        /// Writes every publisher to the state file, if one was given.
        /// </summary>
        private void Save()
        {
            if (_stateFile != null)
            {
                File.WriteAllText(_stateFile, JsonConvert.SerializeObject(_publishers, Formatting.Indented));
            }
        }

        private Publisher Find(Dictionary<string, List<string>> values)
        {
            string id = First(values, "publisherId");
            Publisher publisher;
            return id != null && _publishers.TryGetValue(id, out publisher) ? publisher : null;
        }

        private static string First(Dictionary<string, List<string>> values, string key)
        {
            List<string> list;
            return values.TryGetValue(key, out list) ? list[0] : null;
        }

        private static List<string> All(Dictionary<string, List<string>> values, string key)
        {
            List<string> list;
            return values.TryGetValue(key, out list) ? new List<string>(list) : new List<string>();
        }

        private static Reply Error()
        {
            return Json(new { responseCode = Failure });
        }

        private static Reply Json(object value)
        {
            return new Reply(200, "OK", "application/json; charset=utf-8", JsonConvert.SerializeObject(value));
        }
    }

    /// <summary>
    /// A publisher id with its last reported address and port, its devices in registration order
    /// and the notifications posted for it.
    /// </summary>
    internal class Publisher
    {
        public string Id { get; set; }

        public string Address { get; set; }

        public string Port { get; set; }

        public List<Device> Devices { get; } = new List<Device>();

        public List<Notification> History { get; } = new List<Notification>();
    }

    /// <summary>
    /// A registered tablet, serialized as a related-device list entry.
    /// </summary>
    internal class Device
    {
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("deviceName")]
        public string DeviceName { get; set; }
    }

    /// <summary>
    /// The fields of one notify-device call, as posted.
    /// </summary>
    internal class Notification
    {
        [JsonProperty("publisherId")]
        public string PublisherId { get; set; }

        [JsonProperty("documentId")]
        public string DocumentId { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("numberOfPages")]
        public string NumberOfPages { get; set; }

        [JsonProperty("documentUrl")]
        public string DocumentUrl { get; set; }

        [JsonProperty("documentInfo")]
        public string DocumentInfo { get; set; }

        [JsonProperty("destination")]
        public List<string> Destination { get; set; }
    }

    /// <summary>
    /// One parsed HTTP request. An absolute request target (as sent to a proxy) is reduced to its
    /// path and query.
    /// </summary>
    internal class Request
    {
        private const int MaxHeaderBytes = 65536;

        private readonly Dictionary<string, string> _headers =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Method { get; private set; }

        public string Path { get; private set; }

        public Dictionary<string, List<string>> Query { get; private set; }

        public Dictionary<string, List<string>> Form { get; private set; }

        public string Header(string name)
        {
            string value;
            return _headers.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Reads the request line and headers up to the blank line, then Content-Length bytes of
        /// body (after a "100 Continue" if the client expects one). Returns null if malformed.
        /// </summary>
        public static Request Read(NetworkStream stream)
        {
            var head = new MemoryStream();
            int last4 = 0;
            while (last4 != 0x0D0A0D0A)
            {
                int b = stream.ReadByte();
                if (b < 0 || head.Length >= MaxHeaderBytes)
                {
                    return null;
                }

                head.WriteByte((byte)b);
                last4 = (last4 << 8) | b;
            }

            string[] lines = Encoding.UTF8.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3)
            {
                return null;
            }

            var request = new Request { Method = requestLine[0].ToUpperInvariant() };
            foreach (string line in lines.Skip(1).Where(l => l.Length > 0))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    request._headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }

            string target = requestLine[1];
            Uri absolute;
            if (Uri.TryCreate(target, UriKind.Absolute, out absolute) && absolute.Scheme.StartsWith("http"))
            {
                target = absolute.PathAndQuery;
            }

            int question = target.IndexOf('?');
            request.Path = question < 0 ? target : target.Substring(0, question);
            request.Query = ParseForm(question < 0 ? string.Empty : target.Substring(question + 1));

            int length;
            int.TryParse(request.Header("Content-Length"), out length);
            if (length > 0 && string.Equals(request.Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(proceed, 0, proceed.Length);
            }

            // Only Content-Length frames the body here. A request sent with Transfer-Encoding:
            // chunked, which HTTP/1.1 servers must accept, gets length 0, so its form is parsed as
            // empty and its body bytes are never read.
            var body = new byte[Math.Max(length, 0)];
            for (int read = 0, n; read < body.Length; read += n)
            {
                n = stream.Read(body, read, body.Length - read);
                if (n <= 0)
                {
                    return null;
                }
            }

            request.Form = ParseForm(Encoding.UTF8.GetString(body));
            return request;
        }

        /// <summary>
        /// Parses "a=1&amp;b=2&amp;b=3" into keys with all their values, in order.
        /// </summary>
        private static Dictionary<string, List<string>> ParseForm(string text)
        {
            var values = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (string pair in text.Split('&').Where(p => p.Length > 0))
            {
                int equals = pair.IndexOf('=');
                string key = WebUtility.UrlDecode(equals < 0 ? pair : pair.Substring(0, equals));
                string value = equals < 0 ? string.Empty : WebUtility.UrlDecode(pair.Substring(equals + 1));
                List<string> list;
                if (!values.TryGetValue(key, out list))
                {
                    values[key] = list = new List<string>();
                }

                list.Add(value);
            }

            return values;
        }
    }

    /// <summary>
    /// An HTTP response with a UTF-8 body.
    /// </summary>
    internal class Reply
    {
        private readonly int _status;
        private readonly string _reason;
        private readonly string _contentType;
        private readonly string _body;

        public Reply(int status, string reason, string contentType, string body)
        {
            _status = status;
            _reason = reason;
            _contentType = contentType;
            _body = body;
        }

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public void Write(Stream stream)
        {
            byte[] body = Encoding.UTF8.GetBytes(_body);
            var head = new StringBuilder();
            head.AppendFormat("HTTP/1.1 {0} {1}\r\n", _status, _reason);
            head.AppendFormat("Content-Type: {0}\r\n", _contentType);
            head.AppendFormat("Content-Length: {0}\r\n", body.Length);
            foreach (var header in Headers)
            {
                head.AppendFormat("{0}: {1}\r\n", header.Key, header.Value);
            }

            head.Append("Connection: close\r\n\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }
    }
}
