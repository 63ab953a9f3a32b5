/*
 * Checks the media server over loopback the way a controller meets it: SSDP search replies, HTTP
 * GETs for descriptions, the icon, thumbnails and stored documents, SOAP control actions and their
 * faults, and the usage report summary. Discovery goes through a raw UdpClient, and the other
 * tests go through the shared HandoutsFixture helpers Get, Browse, Soap and AddDocument. The
 * fixture is shared by the whole "Handouts" collection, so documents and log entries from one test
 * stay visible to the others. Assertions therefore pick their item by title or year instead of
 * assuming an empty store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Ralvirix.Telnezo.Common.DLNA.Context;
using Ralvirix.Telnezo.Common.DLNA.Logging;
using Xunit;

namespace Ralvirix.Telnezo.Common.DLNA.Tests
{
    /// <summary>
    /// The media server as the controller starts it: SSDP, descriptions, SOAP control, files and the
    /// usage report, over loopback.
    /// </summary>
    [Collection("Handouts")]
    public class MediaServerTests
    {
        /// <summary>
        /// Both URNs are the namespace the response element must carry in Actions_Answer, and
        /// ContentDirectory is also one of the search targets the server must answer.
        /// </summary>
        private const string ContentDirectory = "urn:schemas-upnp-org:service:ContentDirectory:1";
        private const string ConnectionManager = "urn:schemas-upnp-org:service:ConnectionManager:1";

        /// <summary>
        /// Shared collection fixture that runs the server and wraps its HTTP and SOAP calls.
        /// </summary>
        private readonly HandoutsFixture _fixture;

        public MediaServerTests(HandoutsFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void MSearch_IsAnsweredForServedTargetsOnly_WithTheDescriptionLocation()
        {
            // The four targets that must each get a reply; the MediaRenderer target added below
            // must get none.
            var served = new[] { "ssdp:all", "upnp:rootdevice", "urn:schemas-upnp-org:device:MediaServer:1", ContentDirectory };
            // Keyed by ST, so repeated replies for one target collapse into a single entry and the
            // last LOCATION wins.
            var replies = new Dictionary<string, string>();
            // Port 0 lets the OS pick a free port, and the unicast replies come back to that
            // socket.
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                foreach (var target in served.Concat(new[] { "urn:schemas-upnp-org:device:MediaRenderer:1" }))
                {
                    // MX 1 asks responders to answer within one second, and the empty line ends
                    // the request headers.
                    var search = Encoding.UTF8.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: " + target + "\r\n\r\n");
                    client.Send(search, search.Length, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900));
                }
                // When no reply arrives within 3 seconds, Receive throws a SocketException, and
                // the empty catch ends the loop; every run of this test therefore takes at least
                // that long.
                client.Client.ReceiveTimeout = 3000;
                try
                {
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        // The status line has no colon and is dropped. Each header is split at its
                        // first colon, so a LOCATION URL keeps its later colons. ToDictionary
                        // throws if one reply repeats a header name.
                        var headers = Encoding.UTF8.GetString(client.Receive(ref from)).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                            .Where(l => l.Contains(":")).ToDictionary(l => l.Substring(0, l.IndexOf(':')).Trim(), l => l.Substring(l.IndexOf(':') + 1).Trim());
                        // A reply without ST or LOCATION throws a KeyNotFoundException, which is
                        // not caught and fails the test.
                        replies[headers["ST"]] = headers["LOCATION"];
                    }
                }
                catch (SocketException)
                {
                }
            }

            // Comparing the sorted sets checks that every served target replied and that no other
            // target, such as the MediaRenderer search, did.
            Assert.Equal(served.OrderBy(s => s), replies.Keys.OrderBy(s => s));
            string contentType;
            byte[] body;
            // LOCATION is a full URL and is fetched as given; the device description must contain
            // the server's UUID.
            Assert.Equal(HttpStatusCode.OK, _fixture.Get(replies["upnp:rootdevice"], out contentType, out body));
            Assert.Contains("uuid:" + RDLNAContext.CurrentContext.UniqueServerName, Encoding.UTF8.GetString(body));
        }

        /// <summary>
        /// StartsWith lets a charset suffix follow the expected media type.
        /// </summary>
        [Theory]
        [InlineData("/Description/Device", "text/xml")]
        [InlineData("/Description/ContentDirectory", "text/xml")]
        [InlineData("/Description/ConnectionManager", "text/xml")]
        [InlineData("/Image/Handouts-Icon.png", "image/png")]
        public void Get_ServesDescriptionsAndIcon(string path, string expectedType)
        {
            string contentType;
            byte[] body;
            Assert.Equal(HttpStatusCode.OK, _fixture.Get(path, out contentType, out body));
            Assert.StartsWith(expectedType, contentType);
            if (expectedType == "text/xml")
            {
                // Parsing is the only check on a description: malformed XML throws and fails the
                // test.
                XDocument.Parse(Encoding.UTF8.GetString(body));
            }
            else
            {
                // The icon body must begin with the first four bytes of the PNG signature.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, body.Take(4));
            }
        }

        /// <summary>
        /// Covers an unknown prefix, a known prefix without a name, and a thumbnail for a document
        /// id that is not stored.
        /// </summary>
        [Theory]
        [InlineData("/Unknown/Path")]
        [InlineData("/Description")]
        [InlineData("/Thumbnail/no-such-document/1")]
        public void Get_UnknownPath_Is404(string path)
        {
            string contentType;
            byte[] body;
            Assert.Equal(HttpStatusCode.NotFound, _fixture.Get(path, out contentType, out body));
        }

        [Fact]
        public void Browse_Root_ListsTheFourCategories_AndItsMetadata()
        {
            int total;
            // The returned XDocument holds the listed DIDL objects, and total receives the count
            // of all matches.
            var children = _fixture.Browse("0", "BrowseDirectChildren", out total);
            Assert.Equal(4, total);
            // Assert.Equal compares sequences in order, so the four titles must come in exactly
            // this order.
            Assert.Equal(new[] { "All Document", "Recent Documents", "Date", "Print Application" }, HandoutsFixture.Titles(children).Values);

            // BrowseMetadata describes the object itself, so Single fails if zero or several
            // elements come back.
            var root = _fixture.Browse("0", "BrowseMetadata", out total).Root.Elements().Single();
            Assert.Equal("0", (string)root.Attribute("id"));
            // A parentID of -1 marks the root as having no parent, and its childCount must agree
            // with the total of 4 above.
            Assert.Equal("-1", (string)root.Attribute("parentID"));
            Assert.Equal("4", (string)root.Attribute("childCount"));
        }

        [Fact]
        public void StoredDocument_BrowsesUnderAllDocument_WithItsThumbnails_AndServesItsFiles()
        {
            // The document has 3 pages. It is later found by its title because other tests may
            // have stored documents in the same shared store.
            _fixture.AddDocument("Browse me", DateTime.Now, "Writer", 3);
            int total;
            var all = _fixture.Browse("1", "BrowseDirectChildren", out total);
            var documentId = HandoutsFixture.Titles(all).Single(t => t.Value == "Browse me").Key;

            // A document's children are its pages, so total equals the page count of 3.
            var pages = _fixture.Browse(documentId, "BrowseDirectChildren", out total);
            Assert.Equal(3, total);
            // Each page's res element carries the URL of its thumbnail.
            var urls = pages.Descendants().Where(e => e.Name.LocalName == "res").Select(e => e.Value).ToList();
            Assert.Equal(3, urls.Count);

            // Paging: StartingIndex and RequestedCount pick a slice of the same total.
            var slice = _fixture.Browse(documentId, "BrowseDirectChildren", out total, 1, 1);
            Assert.Equal(3, total);
            // With StartingIndex 1 and RequestedCount 1, only the second page comes back, with id
            // documentId + ":2". So page ids count from 1, while StartingIndex counts from 0.
            Assert.Equal(documentId + ":2", (string)slice.Root.Elements().Single().Attribute("id"));

            string contentType;
            byte[] body;
            // The res URL is passed straight to Get, so the server must publish thumbnail URLs
            // that resolve on this same host.
            Assert.Equal(HttpStatusCode.OK, _fixture.Get(urls[0], out contentType, out body));
            Assert.Equal("image/jpeg", contentType);
            // 0xFF is the first byte of a JPEG stream.
            Assert.Equal(0xFF, body[0]);
            // The document itself is served under /Document/ plus its object id, and the body must
            // match the stored file byte for byte.
            Assert.Equal(HttpStatusCode.OK, _fixture.Get("/Document/" + documentId, out contentType, out body));
            Assert.Equal("application/pdf", contentType);
            Assert.Equal("%PDF-1.4 Browse me", Encoding.UTF8.GetString(body));
        }

        /// <summary>
        /// Every action must answer 200, with an element named action + "Response" in the service
        /// namespace that contains the named out argument. GetCurrentConnectionInfo is the only one
        /// given an argument, connection 0.
        /// </summary>
        [Theory]
        [InlineData("/Content/Control", ContentDirectory, "GetSystemUpdateID", "", "Id")]
        [InlineData("/Content/Control", ContentDirectory, "GetSearchCapabilities", "", "SearchCaps")]
        [InlineData("/Content/Control", ContentDirectory, "GetSortCapabilities", "", "SortCaps")]
        [InlineData("/Connection/Control", ConnectionManager, "GetProtocolInfo", "", "Source")]
        [InlineData("/Connection/Control", ConnectionManager, "GetCurrentConnectionIDs", "", "ConnectionIDs")]
        [InlineData("/Connection/Control", ConnectionManager, "GetCurrentConnectionInfo", "<ConnectionID>0</ConnectionID>", "Status")]
        public void Actions_Answer(string controlPath, string serviceType, string action, string arguments, string outArgument)
        {
            XDocument response;
            Assert.Equal(HttpStatusCode.OK, _fixture.Soap(controlPath, serviceType, action, arguments, out response));
            // The first element in the service namespace must be the response wrapper; the
            // argument elements inside it are looked up by local name only.
            Assert.Equal(action + "Response", response.Descendants().First(e => e.Name.NamespaceName == serviceType).Name.LocalName);
            Assert.Contains(response.Descendants(), e => e.Name.LocalName == outArgument);
            if (action == "GetSystemUpdateID")
            {
                // GetSystemUpdateID must report the context's current SystemUpdateId, not just any
                // Id.
                Assert.Equal(RDLNAContext.CurrentContext.SystemUpdateId, HandoutsFixture.Value(response, "Id"));
            }
        }

        /// <summary>
        /// Fault 401 is expected for actions that are not served: DestroyObject, and Play sent with
        /// the AVTransport type to the connection control URL. Fault 402 is expected for bad
        /// arguments: a non-numeric StartingIndex, an unknown BrowseFlag, an unknown ObjectID, or a
        /// ConnectionID other than 0.
        /// </summary>
        [Theory]
        [InlineData("/Content/Control", ContentDirectory, "DestroyObject", "<ObjectID>0</ObjectID>", "401")]
        [InlineData("/Connection/Control", "urn:schemas-upnp-org:service:AVTransport:1", "Play", "", "401")]
        [InlineData("/Content/Control", ContentDirectory, "Browse", "<ObjectID>0</ObjectID><BrowseFlag>BrowseDirectChildren</BrowseFlag><StartingIndex>x</StartingIndex><RequestedCount>0</RequestedCount>", "402")]
        [InlineData("/Content/Control", ContentDirectory, "Browse", "<ObjectID>0</ObjectID><BrowseFlag>BrowseAll</BrowseFlag><StartingIndex>0</StartingIndex><RequestedCount>0</RequestedCount>", "402")]
        [InlineData("/Content/Control", ContentDirectory, "Browse", "<ObjectID>no-such-object</ObjectID><BrowseFlag>BrowseMetadata</BrowseFlag><StartingIndex>0</StartingIndex><RequestedCount>0</RequestedCount>", "402")]
        [InlineData("/Connection/Control", ConnectionManager, "GetCurrentConnectionInfo", "<ConnectionID>7</ConnectionID>", "402")]
        public void BadActionsAndArguments_GetSoapFaults(string controlPath, string serviceType, string action, string arguments, string errorCode)
        {
            XDocument response;
            // A SOAP fault comes back with HTTP 500, and its errorCode sits in the body.
            Assert.Equal(HttpStatusCode.InternalServerError, _fixture.Soap(controlPath, serviceType, action, arguments, out response));
            Assert.Equal(errorCode, HandoutsFixture.Value(response, "errorCode"));
        }

        [Fact]
        public void ControlWithoutSoapAction_GetsFault401()
        {
            string contentType;
            byte[] body;
            // A plain GET carries no SOAP action, so the control URL answers with fault 401 over
            // HTTP 500 rather than with a 404.
            Assert.Equal(HttpStatusCode.InternalServerError, _fixture.Get("/Content/Control", out contentType, out body));
            Assert.Equal("401", HandoutsFixture.Value(XDocument.Parse(Encoding.UTF8.GetString(body)), "errorCode"));
        }

        [Fact]
        public void UtilizeReportSummary_AddsUpPrintsOfOneMonth()
        {
            // The entries are logged and the LogManager is disposed before the summary is
            // requested.
            using (var log = new LogManager())
            {
                // Two prints in the same month, of 2 and 5 pages, should give NumberOfJobs 2 and
                // NumberOfPages 7; the delivery of 5 pages to one device forms its own Delivered
                // row.
                log.LogPrinted(new DateTime(2001, 3, 5), 2);
                log.LogPrinted(new DateTime(2001, 3, 20), 5);
                log.LogDelivered(new DateTime(2001, 3, 20), "tablet-a", 5);
            }

            string contentType;
            byte[] body;
            Assert.Equal(HttpStatusCode.OK, _fixture.Get("/UtilizeReport/Summary", out contentType, out body));
            var summary = XDocument.Parse(Encoding.UTF8.GetString(body));
            // Single means the year must appear in exactly one Printed row, so both prints of that
            // month must fold into one row.
            var printed = summary.Descendants("Printed").Single(e => (string)e.Attribute("Year") == "2001");
            Assert.Equal("3", (string)printed.Attribute("Month"));
            Assert.Equal("2", (string)printed.Attribute("NumberOfJobs"));
            Assert.Equal("7", (string)printed.Attribute("NumberOfPages"));
            var delivered = summary.Descendants("Delivered").Single(e => (string)e.Attribute("Year") == "2001");
            Assert.Equal("tablet-a", (string)delivered.Attribute("DeviceId"));
            Assert.Equal("5", (string)delivered.Attribute("NumberOfPages"));
        }
    }
}
