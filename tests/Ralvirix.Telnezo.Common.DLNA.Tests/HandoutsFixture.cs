using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Ralvirix.Telnezo.Common.DLNA.Configuration;
using Ralvirix.Telnezo.Common.DLNA.Context;
using Xunit;

namespace Ralvirix.Telnezo.Common.DLNA.Tests
{
    /// <summary>
    /// Starts the web service stand-in and the controller once, as the host does, for every test of
    /// the collection. The run script gives the process a fresh HOME inside a private network
    /// namespace.
    /// </summary>
    public sealed class HandoutsFixture : IDisposable
    {
        public const string WebServiceBase = "http://127.0.0.1:8980/api";

        private readonly List<Process> _processes = new List<Process>();

        public HandoutsController Controller { get; private set; }

        public string WorkFolder { get; private set; }

        public HandoutsFixture()
        {
            WorkFolder = Path.Combine(Path.GetTempPath(), "handouts-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(WorkFolder);
            StartStub("HandoutsWebServer", "--port", "8980");
            // Mono closes its netlink socket when the last address-change handler goes and later
            // closes the same descriptor again; one handler kept for the run lets the tests stop and
            // start the media server in one process.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += delegate { };
            // As the example host does: Mono's web requests must not wait for the window's thread.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            Controller = new HandoutsController();
            Controller.Start();
        }

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + RDLNAContext.CurrentContext.PublishedPort; }
        }

        /// <summary>Starts a stand-in program of stubs/ and waits for its first line; returns its output file.</summary>
        public string StartStub(string name, params string[] args)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var configuration = new DirectoryInfo(folder).Parent.Name;
            var exe = Path.GetFullPath(Path.Combine(folder, "..", "..", "..", "..", "..", "stubs", name, "bin", configuration, "net48", name + ".exe"));
            var output = Path.Combine(WorkFolder, name + "-" + Guid.NewGuid().ToString("N") + ".log");
            var command = string.Join(" ", new[] { exe }.Concat(args).Select(a => "'" + a + "'"));
            _processes.Add(Process.Start(new ProcessStartInfo("sh", "-c \"exec mono " + command + " > '" + output + "' 2>&1\"") { UseShellExecute = false }));
            Func<bool> started = () => File.Exists(output) && File.ReadAllText(output).Contains("\n");
            for (int i = 0; i < 100 && !started(); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            Assert.True(started(), name + " did not start");
            return output;
        }

        /// <summary>Stores the publisher id as the configuration window does; null clears it.</summary>
        public void SetPublisherId(string publisherId)
        {
            using (var config = new HandoutsConfig())
            {
                config.PublisherId = publisherId;
            }
        }

        /// <summary>Mints a publisher id at the web service stand-in and stores it.</summary>
        public string NewPublisher()
        {
            var publisherId = (string)Newtonsoft.Json.Linq.JObject.Parse(Post(WebServiceBase + "/v1/publisher/publisher-id", ""))["id"];
            SetPublisherId(publisherId);
            return publisherId;
        }

        /// <summary>Registers a tablet under the publisher at the web service stand-in, as a tablet does.</summary>
        public void RegisterTablet(string publisherId, string deviceId, string name)
        {
            Post(WebServiceBase + "/v1/device/register",
                "publisherId=" + publisherId + "&deviceId=" + deviceId + "&deviceName=" + Uri.EscapeDataString(name));
        }

        /// <summary>Makes a PDF and its thumbnails and adds them through the controller.</summary>
        public HandoutsAddDocumentResult AddDocument(string jobName, DateTime printDate, string application, int pages, params uint[] destinations)
        {
            var folder = Path.Combine(WorkFolder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var pdf = Path.Combine(folder, "job.pdf");
            File.WriteAllText(pdf, "%PDF-1.4 " + jobName);
            var thumbnails = Enumerable.Range(1, pages).Select(p => Path.Combine(folder, p + ".jpg")).ToArray();
            foreach (var thumbnail in thumbnails)
            {
                File.WriteAllBytes(thumbnail, new byte[] { 0xFF, 0xD8, 0xFF, (byte)thumbnail.Length });
            }
            return Controller.AddDocument(new HandoutsContents()
            {
                DocumentFilePath = pdf,
                Thumbnails = thumbnails,
                NumberOfPages = (uint)pages,
                Destinations = destinations,
                OtherData = new HandoutsJobData()
                {
                    JobName = jobName,
                    PrintDate = printDate.ToString("yyyy/MM/dd"),
                    PrintTime = printDate.ToString("HH:mm:ss"),
                    ApplicationName = application,
                    HostMachineName = "PC01",
                    PrintUserName = "alice"
                }
            });
        }

        /// <summary>GET; returns the status, the content type and the body.</summary>
        public HttpStatusCode Get(string path, out string contentType, out byte[] body)
        {
            var request = (HttpWebRequest)WebRequest.Create(path.StartsWith("http") ? path : BaseUrl + path);
            request.KeepAlive = false;
            return Send(request, out contentType, out body);
        }

        /// <summary>POST of a form; returns the body.</summary>
        public string Post(string url, string form)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.KeepAlive = false;
            request.ContentType = "application/x-www-form-urlencoded";
            var bytes = Encoding.UTF8.GetBytes(form);
            request.GetRequestStream().Write(bytes, 0, bytes.Length);
            string contentType;
            byte[] body;
            Assert.Equal(HttpStatusCode.OK, Send(request, out contentType, out body));
            return Encoding.UTF8.GetString(body);
        }

        /// <summary>Sends a SOAP action to a control URL; returns the status and the parsed body.</summary>
        public HttpStatusCode Soap(string controlPath, string serviceType, string action, string arguments, out XDocument response)
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseUrl + controlPath);
            request.Method = "POST";
            request.KeepAlive = false;
            request.ContentType = "text/xml; charset=\"utf-8\"";
            request.Headers.Add("SOAPACTION", "\"" + serviceType + "#" + action + "\"");
            var envelope = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>"
                + "<u:" + action + " xmlns:u=\"" + serviceType + "\">" + arguments + "</u:" + action + "></s:Body></s:Envelope>";
            var bytes = Encoding.UTF8.GetBytes(envelope);
            request.GetRequestStream().Write(bytes, 0, bytes.Length);
            string contentType;
            byte[] body;
            var status = Send(request, out contentType, out body);
            response = XDocument.Parse(Encoding.UTF8.GetString(body));
            return status;
        }

        /// <summary>Browse on the ContentDirectory; returns the DIDL-Lite result and TotalMatches.</summary>
        public XDocument Browse(string objectId, string flag, out int totalMatches, int startingIndex = 0, int requestedCount = 0)
        {
            XDocument response;
            var status = Soap("/Content/Control", "urn:schemas-upnp-org:service:ContentDirectory:1", "Browse",
                "<ObjectID>" + objectId + "</ObjectID><BrowseFlag>" + flag + "</BrowseFlag><Filter>*</Filter>"
                + "<StartingIndex>" + startingIndex + "</StartingIndex><RequestedCount>" + requestedCount + "</RequestedCount><SortCriteria></SortCriteria>",
                out response);
            Assert.Equal(HttpStatusCode.OK, status);
            totalMatches = int.Parse(Value(response, "TotalMatches"));
            Assert.Equal(Value(response, "UpdateID"), RDLNAContext.CurrentContext.SystemUpdateId);
            return XDocument.Parse(Value(response, "Result"));
        }

        /// <summary>The titles of the DIDL-Lite objects by id.</summary>
        public static Dictionary<string, string> Titles(XDocument didl)
        {
            return didl.Root.Elements().ToDictionary(e => (string)e.Attribute("id"), e => e.Elements().First(c => c.Name.LocalName == "title").Value);
        }

        /// <summary>The text of the first element with this local name.</summary>
        public static string Value(XDocument document, string localName)
        {
            return document.Descendants().First(e => e.Name.LocalName == localName).Value;
        }

        private static HttpStatusCode Send(HttpWebRequest request, out string contentType, out byte[] body)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var memory = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(memory);
                contentType = response.ContentType;
                body = memory.ToArray();
                return response.StatusCode;
            }
        }

        public void Dispose()
        {
            Controller.Stop();
            foreach (var process in _processes.Where(p => !p.HasExited))
            {
                process.Kill();
            }
        }
    }

    [CollectionDefinition("Handouts")]
    public class HandoutsCollection : ICollectionFixture<HandoutsFixture>
    {
    }
}
