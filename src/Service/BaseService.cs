/*
 * Sends form-encoded POST requests to a web API, handles proxy authentication, and turns the JSON
 * reply into a typed object whose response code is checked. Subclasses build a URL with
 * GetServiceUrl and a body with GetParameterString, then call PostWebRequest. PostWebRequest calls
 * GetResponseBody for the raw text, deserializes it, and throws WebAPIException unless the
 * selected code equals Constants.API_RESPONSE_OK. GetResponseBody retries on HTTP 407. It first
 * tries a credential stored under "Proxy", then prompts the user, and saves or deletes that stored
 * credential after a successful call.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Ralvirix.Telnezo.Common.DLNA.Exceptions;
using Ralvirix.Telnezo.Common.DLNA.Platform;
using Ralvirix.Telnezo.Common.DLNA.Configuration;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Windows.Forms;

namespace Ralvirix.Telnezo.Common.DLNA.Service
{
    public abstract class BaseService
    {
        protected const string BASE_URL = "https://service.example/api";
        protected const string API_VERSION_1 = "v1";
        protected const string SUBSYSTEM_PUBLISHER = "publisher";
        protected const string SUBSYSTEM_NOTIFICATION = "notification";
        /// <summary>
        /// Milliseconds (40 s), used both as the request timeout and as the basis of the response
        /// wait.
        /// </summary>
        private const int SERVICE_TIMEOUT = 40000;

        /// <summary>
        /// For example, subsystem "notification", version "v1" and api "notify-device" give
        /// "{baseUrl}/v1/notification/notify-device".
        /// </summary>
        protected string GetServiceUrl(string subsystem, string version, string apiName)
        {
            // The host's appSettings may point the service at another base URL.
            var baseUrl = ConfigurationManager.AppSettings["Handouts.ServiceBaseUrl"] ?? BASE_URL;
            return string.Format("{0}/{1}/{2}/{3}", baseUrl, version, subsystem, apiName);
        }
        /// <summary>
        /// Each pass through the loop sends a fresh request, because a WebRequest cannot be reused
        /// after it has failed. The method returns the body as a UTF-8 string on 200 and throws
        /// WebAPIException for any other outcome.
        /// </summary>
        protected string GetResponseBody(string url, string requestBody)
        {
            // Counts attempts; a 407 received on the fifth attempt ends the loop with an
            // exception.
            var count = 0;
            AuthInfo authInfo = null;
            // Records that authInfo came from the credential store, so a later success with saving
            // switched off removes that stored entry.
            var isStoredAuthInfo = false;

            while (count < 5)
            {
                count++;

                try
                {
                    var request = WebRequest.Create(url);

                    request.Method = Constants.HTTP_METHOD_POST;
                    request.Timeout = SERVICE_TIMEOUT;
                    request.ContentType = "application/x-www-form-urlencoded";

                    // The same credential goes to both the target server and the proxy.
                    if (authInfo != null)
                    {
                        var networkCredential = new NetworkCredential(authInfo.UserName, authInfo.Password);
                        request.Credentials = networkCredential;
                        request.Proxy.Credentials = networkCredential;
                    }

                    // With no body, nothing is written and the POST is sent empty.
                    if (!string.IsNullOrEmpty(requestBody))
                    {
                        using (var requestStream = new StreamWriter(request.GetRequestStream()))
                        {
                            requestStream.Write(requestBody);
                        }
                    }

                    var asyncResult = request.BeginGetResponse(null, null);
                    // The wait is 100 ms longer than SERVICE_TIMEOUT; a request still pending then is
                    // aborted, so EndGetResponse throws instead of blocking.
                    if (!asyncResult.AsyncWaitHandle.WaitOne(SERVICE_TIMEOUT + 100))
                    {
                        request.Abort();
                    }
                    var response = request.EndGetResponse(asyncResult) as HttpWebResponse;

                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new WebAPIException(url, response.StatusCode);
                    }

                    string responseString = null;

                    using (var responseStream = response.GetResponseStream())
                    {
                        using (var sr = new StreamReader(responseStream, Encoding.UTF8))
                        {
                            responseString = sr.ReadToEnd();
                        }
                    }

                    // Credential persistence runs only after a successful response. Because
                    // isStoredAuthInfo stays true after a prompt, clearing the save option in the
                    // dialog deletes a previously stored credential.
                    if (authInfo != null)
                    {
                        if (authInfo.SaveAuthInfo)
                        {
                            CredentialManager.SaveCredential("Proxy",
                                new HandoutsGenericCredential() { UserName = authInfo.UserName, Password = authInfo.Password });
                        }
                        else if (!authInfo.SaveAuthInfo)
                        {
                            if(isStoredAuthInfo)
                            {
                                CredentialManager.DeleteCredential("Proxy");
                            }
                        }
                    }

                    return responseString;
                }
                catch (WebException wex)
                {
                    // Only HTTP error replies reach this branch, and only a 407 leads to a retry.
                    // Any other status code becomes a WebAPIException.
                    if (wex.Status == WebExceptionStatus.ProtocolError)
                    {
                        var errorResponse = wex.Response as HttpWebResponse;

                        if (errorResponse.StatusCode != HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            throw new WebAPIException(url, errorResponse.StatusCode);
                        }

                        if (count >= 5)
                        {
                            throw new WebAPIException(url, HttpStatusCode.ProxyAuthenticationRequired);
                        }

                        // The stored credential is tried only after the first 407. If none exists,
                        // count is bumped so the prompt path still stops at five. Without a stored
                        // credential this allows four requests and three prompts. With one, it
                        // allows five requests and three prompts.
                        if (count == 1)
                        {
                            var authInfoValue = CredentialManager.GetCredential("Proxy");
                            if(authInfoValue != null)
                            {
                                authInfo = new AuthInfo()
                                {
                                    UserName = authInfoValue.UserName,
                                    Password = authInfoValue.Password,
                                    SaveAuthInfo = true,
                                    IsStored = true
                                };
                                isStoredAuthInfo = true;
                                errorResponse.Close();
                                // errorResponse is closed before retrying so its connection is
                                // released.
                                continue;
                            }
                            else
                            {
                                count++;
                            }
                        }

                        var authenticate = errorResponse.Headers[HttpResponseHeader.ProxyAuthenticate];
                        errorResponse.Close();

                        // Captures the first quoted value after "realm". For example, a header of
                        // Basic realm="corp" yields corp, which is shown in the dialog.
                        Regex r = new Regex("realm[^\\\"]*\"([^\"]*)\"");
                        string realm = string.Empty;

                        if (r.IsMatch(authenticate))
                        {
                            Match m = r.Match(authenticate);
                            realm = m.Groups[1].Value;
                            Console.WriteLine(@"Match: ""{0}""", m.Groups[1].Value);
                        }

                        // The dialog is pre-filled with the last credential tried, which may be
                        // null. Cancelling stops the retries with a 407 exception.
                        using (var window = new ProxyAuthenticationWindow(authInfo))
                        {
                            window.Realm = realm;
                            window.ShowDialog();

                            if (!window.IsConfirmed)
                            {
                                throw new WebAPIException(url, HttpStatusCode.ProxyAuthenticationRequired);
                            }

                            authInfo = window.AuthInfo;
                        }
                        continue;
                    }

                    // Timeouts, aborted requests and connection failures end up here without a
                    // retry.
                    throw new WebAPIException(url, Constants.ERROR_CODE_HTTP_CONNECTION, wex.Message);
                }
            }

            throw new WebAPIException(url, HttpStatusCode.ProxyAuthenticationRequired);
        }
        /// <summary>
        /// Reads the code from the "responseCode" key. A reply without that key yields an empty
        /// string, which then fails parsing and is reported as ERROR_CODE_WEBAPI_INVALID_RESPONSE.
        /// </summary>
        protected Dictionary<string, string> PostWebRequest(string url, string requestBody = null, bool responseCodeCheckEnabled = true)
        {
            Func<Dictionary<string, string>, string> responseCodeSelector =
                (x) => x.ContainsKey("responseCode") ? x["responseCode"] : string.Empty;

            return PostWebRequest<Dictionary<string, string>>(url, responseCodeSelector, requestBody, responseCodeCheckEnabled);
        }
        /// <summary>
        /// responseCodeSelector extracts the code as text from the deserialized object. With
        /// responseCodeCheckEnabled false, the object is returned unchecked and may be null.
        /// </summary>
        protected TResponse PostWebRequest<TResponse>(
            string url,
            Func<TResponse,
            string> responseCodeSelector,
            string requestBody = null,
            bool responseCodeCheckEnabled = true)
            where TResponse : class, new()
        {
            var responseString = GetResponseBody(url, requestBody);
            var response = JsonConvert.DeserializeObject<TResponse>(responseString);

            if (responseCodeCheckEnabled)
            {
                int retValue = Constants.API_RESPONSE_UNKNOWN_ERROR;

                // A body that deserializes to null, such as the literal null, is reported as
                // API_RESPONSE_UNKNOWN_ERROR.
                if (response == null)
                {
                    throw new WebAPIException(url, retValue);
                }

                var responseCode = responseCodeSelector(response);
                // A non-numeric code such as "abc" is replaced by
                // ERROR_CODE_WEBAPI_INVALID_RESPONSE rather than the 0 that TryParse leaves.
                if (!int.TryParse(responseCode, out retValue))
                {
                    retValue = Constants.ERROR_CODE_WEBAPI_INVALID_RESPONSE;
                }

                if (retValue != Constants.API_RESPONSE_OK)
                {
                    throw new WebAPIException(url, retValue);
                }
            }

            return response;
        }
        /// <summary>
        /// Escapes each key and value and keeps repeated keys and their order. For example, ("a","x
        /// y") and ("b","1") give "a=x%20y&amp;b=1&amp;", with a trailing ampersand. A null or
        /// empty list gives an empty string. A null key or value makes Uri.EscapeDataString throw.
        /// </summary>
        protected string GetParameterString(List<KeyValuePair<string, string>> parameters)
        {
            if (parameters == null || parameters.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder parameterStringBuilders = new StringBuilder();

            foreach (var parameter in parameters)
            {
                var key = Uri.EscapeDataString(parameter.Key);
                var value = Uri.EscapeDataString(parameter.Value);
                parameterStringBuilders.AppendFormat("{0}={1}&", key, value);
            }

            return parameterStringBuilders.ToString();
        }
    }
}
