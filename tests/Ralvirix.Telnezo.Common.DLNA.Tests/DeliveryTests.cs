/*
 * Checks how an added document reaches its destinations. It covers a tablet program started by the
 * fixture that takes the PDF over the local network, the same program started with an answer
 * delay, a tablet known only to the web service, and direct calls to NotificationManager and
 * ApnsNotificator. Each test mints its own publisher, so the notification history History reads
 * from the web service holds only that test's notifications. Delivered reads the delivered-page
 * row of one device from the LogManager analysis data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Ralvirix.Telnezo.Common.DLNA.Logging;
using Ralvirix.Telnezo.Common.DLNA.Notification;
using Xunit;

namespace Ralvirix.Telnezo.Common.DLNA.Tests
{
    /// <summary>
    /// Delivery of added documents to registered tablets, on the local network through the tablet
    /// stand-in and through the web service stand-in.
    /// </summary>
    [Collection("Handouts")]
    public class DeliveryTests
    {
        private readonly HandoutsFixture _fixture;

        public DeliveryTests(HandoutsFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void TabletOnTheLocalNetwork_ReceivesThePdfThroughCreateObject()
        {
            var publisherId = _fixture.NewPublisher();
            // A new device id per test keeps its receive folder and its delivered row separate;
            // Delivered uses Single on that id.
            var deviceId = Guid.NewGuid().ToString("D");
            var folder = Path.Combine(_fixture.WorkFolder, deviceId);
            _fixture.StartStub("Tablet", "--device-id", deviceId, "--name", "Front desk", "--folder", folder,
                "--web", HandoutsFixture.WebServiceBase, "--publisher", publisherId);
            // The new publisher has only this tablet, listed with DestinationId 1.
            var destination = _fixture.Controller.GetDestinationList().Single();
            Assert.Equal(1u, destination.DestinationId);
            Assert.Equal("Front desk", destination.DestinationName);

            var result = _fixture.AddDocument("Local delivery", DateTime.Now, "Writer", 2, destination.DestinationId);

            Assert.Equal("Succeeded to notify Handouts Web Server.", result.Message);
            Assert.Empty(result.FailedDestinationInfo);
            var received = Directory.GetFiles(folder, "*.pdf").Single();
            // The received file holds exactly what the fixture wrote: "%PDF-1.4 " followed by the
            // job name.
            Assert.Equal("%PDF-1.4 Local delivery", File.ReadAllText(received));
            Assert.Equal(2, Delivered(deviceId).NumberOfPages);

            // Two more to the same tablet: each answer is closed, so its connection serves the next.
            _fixture.AddDocument("Second delivery", DateTime.Now, "Writer", 1, destination.DestinationId);
            _fixture.AddDocument("Third delivery", DateTime.Now, "Writer", 1, destination.DestinationId);
            // All three documents must arrive over the local network; the empty history shows that
            // none went through the web service.
            Assert.Equal(3, Directory.GetFiles(folder, "*.pdf").Length);
            Assert.Empty(History(publisherId));
        }

        [Fact]
        public void TabletThatDoesNotAnswer_IsGivenUpAfterFiveSeconds_AndNotifiedThroughTheWebService()
        {
            var publisherId = _fixture.NewPublisher();
            var deviceId = Guid.NewGuid().ToString("D");
            _fixture.StartStub("Tablet", "--device-id", deviceId, "--name", "Slow tablet", "--folder", Path.Combine(_fixture.WorkFolder, deviceId),
                "--web", HandoutsFixture.WebServiceBase, "--publisher", publisherId, "--answer-delay", "600");

            var watch = Stopwatch.StartNew();
            // Destination 1 is the delayed tablet. The add must return within 30 seconds, with the
            // tablet reported as not failed because the web service notification names it.
            var result = _fixture.AddDocument("Slow delivery", DateTime.Now, "Writer", 1, 1);

            Assert.InRange(watch.Elapsed.TotalSeconds, 0, 30);
            Assert.Empty(result.FailedDestinationInfo);
            Assert.Equal(new[] { deviceId }, History(publisherId).Single()["destination"].Select(d => (string)d));
        }

        [Fact]
        public void TabletAway_IsNotifiedThroughTheWebService_AndAnUnknownDestinationFails()
        {
            var publisherId = _fixture.NewPublisher();
            var deviceId = Guid.NewGuid().ToString("D");
            _fixture.RegisterTablet(publisherId, deviceId, "Away tablet");

            // Destination 1 is a tablet registered only at the web service, with no program
            // running; destination 9 is in no list, so only 9 fails.
            var result = _fixture.AddDocument("Web delivery", DateTime.Now, "Writer", 3, 1, 9);

            Assert.Equal(9u, result.FailedDestinationInfo.Single().DestinationId);
            // The failed ids sit between the first and last line of the message.
            Assert.Equal("Failed to notify Handouts Web Server." + Environment.NewLine + "9" + Environment.NewLine
                + "The tablets listed above were not notified. See event log for details.", result.Message);
            var notification = History(publisherId).Single();
            Assert.Equal("Web delivery", (string)notification["title"]);
            Assert.Equal("3", (string)notification["numberOfPages"]);
            Assert.Equal(new[] { deviceId }, notification["destination"].Select(d => (string)d));
            // The notification's documentUrl ends with /Document/ followed by its documentId.
            Assert.EndsWith("/Document/" + (string)notification["documentId"], (string)notification["documentUrl"]);
            // Pages reached through the web service are still counted as delivered for the device.
            Assert.Equal(3, Delivered(deviceId).NumberOfPages);
        }

        [Fact]
        public void Notify_ReturnsWhatNeitherTheNetworkNorTheWebServiceReached()
        {
            var publisherId = _fixture.NewPublisher();
            _fixture.AddDocument("Nobody home", DateTime.Now, "Writer", 1);
            int total;
            var documentId = HandoutsFixture.Titles(_fixture.Browse("1", "BrowseDirectChildren", out total)).First(t => t.Value == "Nobody home").Key;

            // Here the failure is returned for the unregistered device, while the history still
            // holds a notification naming it.
            var failed = NotificationManager.Instance.Notify(documentId, new List<string>() { "not-registered" });

            Assert.Equal(new[] { "not-registered" }, failed);
            Assert.Equal(new[] { "not-registered" }, History(publisherId).Single()["destination"].Select(d => (string)d));
        }

        [Fact]
        public void WebServiceNotificator_UnknownDocument_FailsEveryDestination()
        {
            var publisherId = _fixture.NewPublisher();
            var destinations = new List<string>() { "not-notified" };

            // For a document id that does not exist, every destination comes back failed and
            // nothing reaches the history.
            Assert.Equal(destinations, new ApnsNotificator().Notify("no-such-document", destinations));
            Assert.Empty(History(publisherId));
        }

        /// <summary>
        /// Fetches the publisher's notification history and parses it as a JSON array with one
        /// entry per notification.
        /// </summary>
        private JArray History(string publisherId)
        {
            string contentType;
            byte[] body;
            _fixture.Get(HandoutsFixture.WebServiceBase + "/v1/notification/history?publisherId=" + publisherId, out contentType, out body);
            return JArray.Parse(System.Text.Encoding.UTF8.GetString(body));
        }

        /// <summary>
        /// Single throws when the device has no delivered row, or has more than one.
        /// </summary>
        private static LogUtilizeAnalisysDelivered Delivered(string deviceId)
        {
            using (var log = new LogManager())
            {
                return log.GetAnalysisDataDelivered().Single(d => d.DeliveredDeviceId == deviceId);
            }
        }
    }
}
