/*
 * Exercises the controller held by the fixture as the host uses it. The tests cover the address
 * report to the web service, stop and restart of the media server, adding documents and finding
 * them under the ContentDirectory containers, adds that fail, the file watcher dropping a deleted
 * PDF, and the destination list without a publisher id. ByNameOrderer runs the tests in
 * method-name order. All tests share one controller, database and log, so counts and ids are read
 * before each step and compared after it rather than assumed to start empty. Stored state is read
 * back through HandoutsContentsManager and LogManager, each opened and disposed for a single read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ralvirix.Telnezo.Common.DLNA.Configuration;
using Ralvirix.Telnezo.Common.DLNA.ContentsManager;
using Ralvirix.Telnezo.Common.DLNA.Context;
using Ralvirix.Telnezo.Common.DLNA.Logging;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Ralvirix.Telnezo.Common.DLNA.Tests
{
    /// <summary>
    /// HandoutsController as the host calls it: start and stop, the address change report, adding
    /// documents, the watcher's merge and the destination list.
    /// </summary>
    [Collection("Handouts")]
    [TestCaseOrderer("Ralvirix.Telnezo.Common.DLNA.Tests.ByNameOrderer", "Ralvirix.Telnezo.Common.DLNA.Tests")]
    public class ControllerTests
    {
        private readonly HandoutsFixture _fixture;

        public ControllerTests(HandoutsFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void AddressChange_SendsTheAddressAndPortToTheWebService()
        {
            var publisherId = _fixture.NewPublisher();
            // The QR page for this publisher must show the host address and published port of the
            // current context once the controller has reported them.
            var expected = "Publisher address: " + RDLNAContext.CurrentContext.HostIPAddress + ", port " + RDLNAContext.CurrentContext.PublishedPort;
            string contentType, page = string.Empty;
            byte[] body;

            // The tests run as root in their own network namespace, where lo may take one more address.
            Process.Start(new ProcessStartInfo("ip", "addr add 127.0.0.2/32 dev lo") { UseShellExecute = false }).WaitForExit();
            try
            {
                // Polls the QR page up to 100 times at 100 ms until the expected text appears; the
                // assertion after the finally block reports a timeout.
                for (int i = 0; i < 100 && !page.Contains(expected); i++)
                {
                    System.Threading.Thread.Sleep(100);
                    _fixture.Get(HandoutsFixture.WebServiceBase + "/v1/publisher/qr?publisherId=" + publisherId, out contentType, out body);
                    page = Encoding.UTF8.GetString(body);
                }
            }
            finally
            {
                Process.Start(new ProcessStartInfo("ip", "addr del 127.0.0.2/32 dev lo") { UseShellExecute = false }).WaitForExit();
            }
            Assert.Contains(expected, page);
        }

        [Fact]
        public void Start_MadeTheDatabase_RestartKeepsTheUuid_StopSaysByeByeAndClosesThePort()
        {
            Assert.True(File.Exists(Database));
            // Uuid and port are taken before Stop so that the byebye message and the restarted
            // description can be compared with them.
            var uuid = RDLNAContext.CurrentContext.UniqueServerName;
            var port = RDLNAContext.CurrentContext.PublishedPort;

            string byebye = null;
            using (var listener = new UdpClient())
            {
                // ReuseAddress lets this socket bind the SSDP port 1900 while other sockets use
                // it. The multicast join makes it receive what is sent to 239.255.255.250. The
                // 3000 ms timeout makes Receive throw instead of waiting forever.
                listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
                listener.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
                listener.Client.ReceiveTimeout = 3000;
                // Stop is called only after the socket has joined the group, so the byebye sent
                // while stopping cannot be missed.
                _fixture.Controller.Stop();
                var from = new IPEndPoint(IPAddress.Any, 0);
                // Other SSDP datagrams may arrive first, so they are skipped until one contains
                // ssdp:byebye.
                while (byebye == null || !byebye.Contains("ssdp:byebye"))
                {
                    byebye = Encoding.UTF8.GetString(listener.Receive(ref from));
                }
            }
            Assert.Contains("USN: uuid:" + uuid + "::", byebye);
            // After Stop, a connection to the old port must be refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port).Close());

            // After restarting, the device description must carry the same uuid as before the
            // stop.
            _fixture.Controller.Start();
            string contentType;
            byte[] body;
            Assert.Equal(HttpStatusCode.OK, _fixture.Get("/Description/Device", out contentType, out body));
            Assert.Contains("<UDN>uuid:" + uuid + "</UDN>", Encoding.UTF8.GetString(body));
        }

        [Fact]
        public void AddDocument_StoresFiles_BrowsesUnderEveryCategory_AndCountsThePrint()
        {
            // 9:00 today gives a fixed time whose year and month select the printed-count row
            // compared before and after the add.
            var printDate = DateTime.Now.Date.AddHours(9);
            var printedBefore = PrintedThisMonth(printDate);
            var updateId = RDLNAContext.CurrentContext.SystemUpdateId;
            System.Threading.Thread.Sleep(5);

            var result = _fixture.AddDocument("Quarterly report", printDate, "Spreadsheet", 3);

            Assert.Null(result.Message);
            Assert.Empty(result.FailedDestinationInfo);
            Assert.NotEqual(updateId, RDLNAContext.CurrentContext.SystemUpdateId);
            var printed = PrintedThisMonth(printDate);
            Assert.Equal(printedBefore.NumberOfJobs + 1, printed.NumberOfJobs);
            Assert.Equal(printedBefore.NumberOfPages + 3, printed.NumberOfPages);

            int total;
            // The document must be listed in containers 1 and 2, under its print date as
            // 3:yyyy-MM-dd, and under its application as 4:Spreadsheet.
            foreach (var containerId in new[] { "1", "2", "3:" + printDate.ToString("yyyy-MM-dd"), "4:Spreadsheet" })
            {
                var documents = HandoutsFixture.Titles(_fixture.Browse(containerId, "BrowseDirectChildren", out total));
                Assert.Contains("Quarterly report", documents.Values);
            }
            // The date container is titled with slashes (yyyy/MM/dd), while its child id uses
            // dashes.
            Assert.Contains(printDate.ToString("yyyy/MM/dd"), HandoutsFixture.Titles(_fixture.Browse("3", "BrowseDirectChildren", out total)).Values);
            Assert.Contains("Spreadsheet", HandoutsFixture.Titles(_fixture.Browse("4", "BrowseDirectChildren", out total)).Values);

            // Single holds because no other test adds a document for Spreadsheet.
            var documentId = HandoutsFixture.Titles(_fixture.Browse("4:Spreadsheet", "BrowseDirectChildren", out total)).Single().Key;
            using (var manager = new HandoutsContentsManager())
            {
                // The stored PDF keeps the %PDF header written by the fixture, and with three
                // pages a thumbnail for page 3 exists.
                Assert.StartsWith("%PDF", File.ReadAllText(manager.GetDocumentFilePath(documentId)));
                Assert.True(File.Exists(manager.GetThumbnailFilePath(documentId, "3")));
            }
        }

        [Fact]
        public void AddDocument_ApplicationLessDocument_BrowsesUnderTheUnknownApplication()
        {
            // With a null application, the document is listed under container "4:" (empty after
            // the colon), which container 4 titles "Application".
            _fixture.AddDocument("No application", DateTime.Now, null, 1);
            int total;
            Assert.Contains("Application", HandoutsFixture.Titles(_fixture.Browse("4", "BrowseDirectChildren", out total)).Values);
            Assert.Contains("No application", HandoutsFixture.Titles(_fixture.Browse("4:", "BrowseDirectChildren", out total)).Values);
        }

        /// <summary>
        /// The first case has a valid date but no PDF; the second has the PDF but a day.month.year
        /// date, which is reported as invalid metadata.
        /// </summary>
        [Theory]
        [InlineData("missing.pdf", "2026/12/14", Constants.ERROR_CODE_ADD_DOC_PDF_NOT_FOUND)]
        [InlineData("job.pdf", "14.12.2026", Constants.ERROR_CODE_ADD_DOC_INVALID_METADATA)]
        public void AddDocument_MissingPdfOrUnreadableDate_FailsWithItsCode_AndStoresNothing(string pdfName, string printDate, int errorCode)
        {
            var pdf = Path.Combine(_fixture.WorkFolder, pdfName);
            // job.pdf is always written, so only the missing.pdf case lacks its file.
            File.WriteAllText(Path.Combine(_fixture.WorkFolder, "job.pdf"), "%PDF-1.4");
            var thumbnail = Path.Combine(_fixture.WorkFolder, "page.jpg");
            File.WriteAllBytes(thumbnail, new byte[] { 0xFF, 0xD8 });
            var documentsBefore = DocumentIds().Length;
            var filesBefore = Directory.GetFiles(new HandoutsFileManager().GetDocumentFolderPath()).Length;

            var result = _fixture.Controller.AddDocument(new HandoutsContents()
            {
                DocumentFilePath = pdf,
                Thumbnails = new[] { thumbnail },
                NumberOfPages = 1,
                OtherData = new HandoutsJobData() { JobName = "Broken", PrintDate = printDate, PrintTime = "10:00:00" }
            });

            // On either failure, neither the document list nor the document folder may gain an
            // entry.
            Assert.Equal(string.Format("Failed to add the document.: {0}", errorCode), result.Message);
            Assert.Equal(documentsBefore, DocumentIds().Length);
            Assert.Equal(filesBefore, Directory.GetFiles(new HandoutsFileManager().GetDocumentFolderPath()).Length);
        }

        [Fact]
        public void DeletingTheStoredPdf_MakesTheWatcherDropTheDocument()
        {
            // A merge that cannot open the database is logged, and the watcher merges again later.
            File.Move(Database, Database + ".away");
            try
            {
                HandoutsFileSystemWatcher.Instance.Enqueue();
                System.Threading.Thread.Sleep(500);
            }
            finally
            {
                File.Move(Database + ".away", Database);
            }

            _fixture.AddDocument("Deleted soon", DateTime.Now, "Writer", 1);
            int total;
            // Container 1 also holds documents from other tests, so this one is picked by its
            // title.
            var documentId = HandoutsFixture.Titles(_fixture.Browse("1", "BrowseDirectChildren", out total)).Single(t => t.Value == "Deleted soon").Key;
            var updateId = RDLNAContext.CurrentContext.SystemUpdateId;

            // Deleted a while after it was added, as a person would; Mono's polling watcher looks
            // about once a second.
            System.Threading.Thread.Sleep(1500);
            using (var manager = new HandoutsContentsManager())
            {
                // Deleting the stored PDF should make the watcher remove the document, change
                // SystemUpdateId and drop it from browsing.
                File.Delete(manager.GetDocumentFilePath(documentId));
            }
            // Waits up to about ten seconds for the watcher to drop the id.
            for (int i = 0; i < 100 && DocumentIds().Contains(documentId); i++)
            {
                System.Threading.Thread.Sleep(100);
            }

            Assert.DoesNotContain(documentId, DocumentIds());
            Assert.NotEqual(updateId, RDLNAContext.CurrentContext.SystemUpdateId);
            Assert.DoesNotContain("Deleted soon", HandoutsFixture.Titles(_fixture.Browse("1", "BrowseDirectChildren", out total)).Values);
        }

        [Fact]
        public void GetDestinationList_WithoutPublisherId_IsNull()
        {
            _fixture.SetPublisherId(null);
            Assert.Null(_fixture.Controller.GetDestinationList());
        }

        private static string Database
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Constants.PATH_VENDOR_NAME, Constants.PATH_PRODUCT_NAME, Constants.PATH_SETTINGS_NAME, Constants.PATH_DATABASE_NAME);
            }
        }

        private static string[] DocumentIds()
        {
            using (var manager = new HandoutsContentsManager())
            {
                return manager.GetAllDocumentIdList().ToArray();
            }
        }

        /// <summary>
        /// A month with no printed row yields a new LogUtilizeAnalisysPrinted, so the before and
        /// after counts are still comparable.
        /// </summary>
        private static LogUtilizeAnalisysPrinted PrintedThisMonth(DateTime date)
        {
            using (var log = new LogManager())
            {
                return log.GetAnalysisDataPrinted().SingleOrDefault(p => p.PrintedYear == date.Year && p.PrintedMonth == date.Month)
                    ?? new LogUtilizeAnalisysPrinted();
            }
        }
    }

    /// <summary>
    /// Runs a class's tests in the order of their names. Under Mono 6.8 a media server started again
    /// in the same process gets no address-change events, so the address change test must come
    /// before the restart.
    /// </summary>
    public class ByNameOrderer : ITestCaseOrderer
    {
        /// <summary>
        /// The sort key is the method name. Start_... sorts after every other test in
        /// ControllerTests, so AddressChange_... (and every other test) runs before the restart.
        /// </summary>
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name);
        }
    }
}
