/*
 * Opens the configuration window through the Ui helpers and checks it against what the fixture set
 * up at the web service. The tests cover the tablet list (select all, deselect all, delete,
 * refresh), the QR link that fetches and stores a publisher id, and the message shown when the
 * fetch fails. Each test starts ShowConfigurationWindow through Ui.Run and acts on controls found
 * by name. Each one ends by clicking CloseButton and waiting up to ten seconds for the returned
 * handle, so no window is left open for the next test of the collection.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Ralvirix.Telnezo.Common.DLNA.Configuration;
using Xunit;

namespace Ralvirix.Telnezo.Common.DLNA.Tests
{
    /// <summary>
    /// The configuration window as the host opens it, against the web service stand-in.
    /// </summary>
    [Collection("Handouts")]
    public class ConfigurationWindowTests
    {
        private readonly HandoutsFixture _fixture;

        public ConfigurationWindowTests(HandoutsFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void Window_ListsSelectsDeletesAndRefreshesTheRegisteredTablets()
        {
            var publisherId = _fixture.NewPublisher();
            _fixture.RegisterTablet(publisherId, "tablet-a", "Tablet A");
            _fixture.RegisterTablet(publisherId, "tablet-b", "Tablet B");

            // The handle from Ui.Run is waited on only after CloseButton is clicked, so a window
            // that does not close fails the final assertion.
            var shown = Ui.Run(_fixture.Controller.ShowConfigurationWindow);
            var window = Ui.WaitFor<ConfigurationWindow>();
            var list = Ui.Find<ListView>(window, "RegisteredDeviceList");
            // The items are read again through Ui.Read on every call, so each call to names()
            // reports the list as it is at that moment.
            Func<string[]> names = () => Ui.Read(window, () => list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
            // The list fills after the window appears, so the test waits for both rows before
            // checking that they keep the registration order A, B.
            Ui.WaitUntil(window, () => list.Items.Count == 2);
            Assert.Equal(new[] { "Tablet A", "Tablet B" }, names());

            Ui.Click(window, "SelectAllButton");
            Ui.WaitUntil(window, () => list.Items.Cast<ListViewItem>().All(i => i.Checked));
            Ui.Click(window, "DeselectAllButton");
            Ui.WaitUntil(window, () => list.Items.Cast<ListViewItem>().All(i => !i.Checked));

            // Only the second row (Tablet B) is checked, so the delete must remove exactly that
            // tablet, both from the window and from the controller's destination list.
            Ui.Read(window, () => list.Items[1].Checked = true);
            Ui.Click(window, "DeleteSelectionButton");
            // Deleting asks first; the text of the box answered with Yes is compared here.
            Assert.Equal("Deleted because the device was unregistered.", Ui.AnswerMessageBox("Yes"));
            Ui.WaitUntil(window, () => list.Items.Count == 1);
            Assert.Equal(new[] { "Tablet A" }, names());
            Assert.Equal(new[] { "Tablet A" }, _fixture.Controller.GetDestinationList().Select(d => d.DestinationName));

            // Tablet C is registered after the list was loaded, so it appears only once
            // RefreshButton reloads the list, giving A and C.
            _fixture.RegisterTablet(publisherId, "tablet-c", "Tablet C");
            Ui.Click(window, "RefreshButton");
            Ui.WaitUntil(window, () => list.Items.Count == 2);
            Assert.Equal(new[] { "Tablet A", "Tablet C" }, names());

            Ui.Click(window, "CloseButton");
            Assert.True(shown.Wait(10000));
        }

        [Fact]
        public void QrLink_FetchesAndStoresAPublisherId_ForTheQrPage()
        {
            // With the stored id cleared, the link has to obtain a new publisher id before it can
            // show the QR page.
            _fixture.SetPublisherId(null);
            var shown = Ui.Run(_fixture.Controller.ShowConfigurationWindow);
            var window = Ui.WaitFor<ConfigurationWindow>();
            var link = Ui.Find<LinkLabel>(window, "ShowQrCodeLink");

            // LinkLabel has no public click, so the protected OnLinkClicked is invoked by
            // reflection for its first link, queued through BeginInvoke on the window.
            window.BeginInvoke((Action)(() => typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) })));

            string publisherId = null;
            // Polls up to 100 times at 100 ms, about ten seconds, opening a new HandoutsConfig
            // each time so that it reads the value stored since the last read.
            for (int i = 0; i < 100 && string.IsNullOrEmpty(publisherId); i++)
            {
                System.Threading.Thread.Sleep(100);
                using (var config = new HandoutsConfig())
                {
                    publisherId = config.PublisherId;
                }
            }
            Assert.False(string.IsNullOrEmpty(publisherId));
            string contentType;
            byte[] body;
            Assert.Equal(HttpStatusCode.OK, _fixture.Get(HandoutsFixture.WebServiceBase + "/v1/publisher/qr?publisherId=" + publisherId, out contentType, out body));

            // Mono 6.8 starts no URL handler for Process.Start(url) and the window reports it.
            if (Type.GetType("Mono.Runtime") != null)
            {
                Ui.AnswerMessageBox("OK");
            }
            Ui.Click(window, "CloseButton");
            Assert.True(shown.Wait(10000));
        }

        [Fact]
        public void WebServiceError_ShowsTheNetworkErrorMessage()
        {
            // An id the web service does not know makes the list fetch fail, so the error box is
            // answered first, before the window itself is looked up.
            _fixture.SetPublisherId("unknown-publisher");
            var shown = Ui.Run(_fixture.Controller.ShowConfigurationWindow);

            var message = Ui.AnswerMessageBox("OK");

            Assert.StartsWith("Failed to receive data from Handouts Web Server.", message);
            var window = Ui.WaitFor<ConfigurationWindow>();
            // After the failed fetch, the list stays empty.
            Assert.Equal(0, Ui.Read(window, () => Ui.Find<ListView>(window, "RegisteredDeviceList").Items.Count));
            Ui.Click(window, "CloseButton");
            Assert.True(shown.Wait(10000));
        }
    }
}
