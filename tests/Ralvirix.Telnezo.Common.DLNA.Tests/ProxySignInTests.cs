/*
 * Tests proxy sign-in end to end. Every web request is routed through a local proxy process that
 * answers 407 until it gets the right Basic credentials. A web call started on the window thread
 * opens ProxyAuthenticationWindow, and the test thread fills it in and clicks it through Ui. The
 * constructor starts the proxy once per run, points DefaultWebProxy at LoopbackProxy and deletes
 * any saved "Proxy" credential. Dispose puts the previous proxy back. Each test then checks the
 * call's result and what CredentialManager holds afterwards.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Ralvirix.Telnezo.Common.DLNA.Configuration;
using Ralvirix.Telnezo.Common.DLNA.Exceptions;
using Ralvirix.Telnezo.Common.DLNA.Platform;
using Ralvirix.Telnezo.Common.DLNA.Service;
using Xunit;

namespace Ralvirix.Telnezo.Common.DLNA.Tests
{
    /// <summary>
    /// Proxy sign-in: the web calls go through the web service stand-in in proxy mode, which answers
    /// 407 until the right Basic credentials come.
    /// </summary>
    [Collection("Handouts")]
    public sealed class ProxySignInTests : IDisposable
    {
        private const string ProxyUser = "proxy-user";
        private const string ProxyPassword = "proxy-secret";

        /// <summary>
        /// Static because xUnit builds a new instance for every test, and the proxy process must
        /// start only once.
        /// </summary>
        private static bool _proxyStarted;

        /// <summary>
        /// Captured before the constructor replaces it, so Dispose can restore it.
        /// </summary>
        private readonly IWebProxy _defaultProxy = WebRequest.DefaultWebProxy;

        public ProxySignInTests(HandoutsFixture fixture)
        {
            if (!_proxyStarted)
            {
                // The user and password options start the server in proxy mode, on the port that
                // LoopbackProxy sends every request to.
                fixture.StartStub("HandoutsWebServer", "--port", "8981", "--proxy-user", ProxyUser, "--proxy-password", ProxyPassword);
                _proxyStarted = true;
            }
            WebRequest.DefaultWebProxy = new LoopbackProxy();
            // Without this step, a credential saved by one test would be tried first in the next
            // test.
            CredentialManager.DeleteCredential("Proxy");
        }

        [Fact]
        public void SignInWithSave_StoresTheCredential()
        {
            string realm = null;
            var call = CallOnUiThread();
            // WaitFor polls up to 200 times at 50 ms, giving the window about 10 seconds to
            // appear.
            var window = Ui.WaitFor<ProxyAuthenticationWindow>();
            // Invoke runs the control edits on the window thread that owns the controls.
            window.Invoke((Action)(() =>
            {
                realm = Ui.Find<Label>(window, "RealmLabel").Text;
                Ui.Find<TextBox>(window, "UserNameTextBox").Text = ProxyUser;
                Ui.Find<TextBox>(window, "PasswordTextBox").Text = ProxyPassword;
                Ui.Find<CheckBox>(window, "SaveAuthInfoCheckBox").Checked = true;
            }));
            // Click returns at once; the outcome is taken from the call's task below.
            Ui.Click(window, "OkButton");

            Assert.False(string.IsNullOrEmpty(Result(call)));
            // The realm shown in the window comes from the proxy's 407 challenge.
            Assert.Equal("Handouts Proxy", realm);
            var stored = CredentialManager.GetCredential("Proxy");
            Assert.Equal(ProxyUser, stored.UserName);
            Assert.Equal(ProxyPassword, stored.Password);
        }

        [Fact]
        public void StoredCredentialIsTriedFirst_AndSuccessWithoutSaveDeletesIt()
        {
            // The saved password is wrong, so the proxy rejects it and the window still opens,
            // with the saved user name already filled in.
            CredentialManager.SaveCredential("Proxy", new HandoutsGenericCredential() { UserName = ProxyUser, Password = "outdated" });
            var call = CallOnUiThread();

            var window = Ui.WaitFor<ProxyAuthenticationWindow>();
            Assert.Equal(ProxyUser, Ui.Read(window, () => Ui.Find<TextBox>(window, "UserNameTextBox").Text));
            window.Invoke((Action)(() =>
            {
                Ui.Find<TextBox>(window, "PasswordTextBox").Text = ProxyPassword;
                Ui.Find<CheckBox>(window, "SaveAuthInfoCheckBox").Checked = false;
            }));
            Ui.Click(window, "OkButton");

            Assert.False(string.IsNullOrEmpty(Result(call)));
            // A successful sign-in with Save unchecked removes the saved credential.
            Assert.Null(CredentialManager.GetCredential("Proxy"));
        }

        [Fact]
        public void Cancel_EndsInA407WebApiException()
        {
            var call = CallOnUiThread();
            Ui.Click(Ui.WaitFor<ProxyAuthenticationWindow>(), "CancelButton");

            var error = Assert.Throws<WebAPIException>(() => Result(call));
            // Cancelling makes the call fail with WebAPIException, whose HttpStatus carries the
            // proxy's 407.
            Assert.Equal(HttpStatusCode.ProxyAuthenticationRequired, error.HttpStatus);
        }

        private static string Result(Task<string> call)
        {
            try
            {
                // Waits at most 30 seconds, so a hung call fails the assertion instead of blocking
                // the run.
                Assert.True(call.Wait(30000));
                return call.Result;
            }
            catch (AggregateException ex)
            {
                // Unwrapping lets Assert.Throws see the WebAPIException itself instead of the
                // AggregateException that Wait throws.
                throw ex.InnerException;
            }
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = _defaultProxy;
        }

        /// <summary>Starts a web call on the window thread, where the sign-in window opens.</summary>
        private static Task<string> CallOnUiThread()
        {
            // GetPublisherId makes a web request, which passes through the proxy and triggers the
            // sign-in window.
            return Ui.Run(() => new RelatedDeviceManagerService().GetPublisherId());
        }

        /// <summary>
        /// The proxy stand-in on 127.0.0.1:8981 for every request; Mono's WebProxy bypasses loopback
        /// targets, so this one says none is bypassed.
        /// </summary>
        private sealed class LoopbackProxy : IWebProxy
        {
            public ICredentials Credentials { get; set; }

            public Uri GetProxy(Uri destination)
            {
                // Every destination, whatever its host, is sent to the local proxy.
                return new Uri("http://127.0.0.1:8981/");
            }

            public bool IsBypassed(Uri host)
            {
                return false;
            }
        }
    }
}
