/*
 * Runs the DLNA media server. Start fixes the published port and a persistent server UUID in the
 * shared context, then starts the HTTP server and the SSDP manager; Stop tears both down again.
 * Each HTTP request is routed by its first path segment to a handler that writes one of these: a
 * device or service description, the device icon, a SOAP control reply, a thumbnail or document
 * file, or a usage report. Every reply goes through WriteResponse, which adds common headers and
 * marks the request handled. When the host addresses differ from the last pair seen, the new IPv4
 * address is pushed to the related-device service.
 */
namespace Ralvirix.Telnezo.Common.DLNA.UPnP
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.IO;
    using Ralvirix.Telnezo.Common.DLNA.Http;
    using Ralvirix.Telnezo.Common.DLNA.Context;
    using Ralvirix.Telnezo.Common.DLNA.Configuration;
    using Ralvirix.Telnezo.Common.DLNA.Logging;
    using Ralvirix.Telnezo.Common.DLNA.Service;
    using Ralvirix.Telnezo.Common.DLNA.ContentsManager;
    using Ralvirix.Telnezo.Common.DLNA.Commons;
    using Ralvirix.Telnezo.Common.DLNA.Utility;

    using Ralvirix.Telnezo.Common.DLNA.UPnP.Xml;
    using Ralvirix.Telnezo.Common.DLNA.Exceptions;

    internal class MediaServer 
    {
        /// <summary>
        /// Category passed to every logger call made by the address-change handler.
        /// </summary>
        private const string LogCategory = "HandoutsMediaServer";

        private HttpServer _server;
        private RUPnPManager _upnpManager;

        private HandoutsLogger logger = HandoutsLogger.Instance;

        /// <summary>
        /// Last IPv4 and IPv6 addresses seen by the address-change handler. Both start null, so the
        /// first event counts as a change unless the context also reports null for both.
        /// </summary>
        volatile private string PreviousIPv4Address;
        volatile private string PreviousIPv6Address;

        public MediaServer()
        {
        }

        /// <summary>
        /// Lock object for the address-change handler, so two overlapping events cannot both
        /// compare and update the stored pair.
        /// </summary>
        volatile private object _syncAddressChanged = new object();

        /// <summary>
        /// サーバーの開始
        /// </summary>
        public void Start()
        {
            // DLNA設定
            RDLNAContext context = RDLNAContext.CurrentContext;
            // A port of zero or below means none was configured, so a random one is chosen. It is
            // stored in the context, where the device description, SSDP messages and publisher
            // update all read it.
            if (context.PublishedPort <= 0)
            {
                context.PublishedPort = DLNAUtility.GetRandomPort();
            }

            // The UUID is kept in the configuration so the server has the same identity across
            // restarts; only a run that finds it empty generates one.
            using (var config = new HandoutsConfig())
            {
                var uniqueGuid = config.UniqueServerGuid;
                if (string.IsNullOrEmpty(uniqueGuid))
                {
                    // Format "D" gives 32 hex digits in hyphenated groups, 36 characters in all.
                    uniqueGuid = Guid.NewGuid().ToString("D");
                    config.UniqueServerGuid = uniqueGuid;
                }
                // Must be set before RUPnPManager starts, because its Start at once sends an alive
                // notification whose USN reads UniqueServerName.
                context.UniqueServerName = uniqueGuid;
            }

            //サーバーを開始
            _server = new HttpServer();
            // The handler is attached before Start, so no request arrives before routing is in
            // place.
            _server.RequestReceived += new EventHandler<HttpRequestEventArgs>(Server_RequestReceived);
            _server.Start();

            // Started after the HTTP server, so the LOCATION in the alive notification can already
            // be answered.
            _upnpManager = new RUPnPManager();
            _upnpManager.Start();

            // Subscribed last; the handler does nothing while the addresses match the stored pair.
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);

        }

        /// <summary>
        /// サーバー停止
        /// </summary>
        public void Stop()
        {
            // Removing a new delegate instance works because delegates compare equal by target and
            // method.
            NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
            if (_server != null)
            {
                // Each reference is nulled after stopping, so a second Stop call skips it.
                _server.Stop();
                _server = null;
            }
            // The SSDP manager stops after the HTTP server, and its Stop sends the byebye
            // notification.
            if (_upnpManager != null)
            {
                _upnpManager.Stop();
                _upnpManager = null;
            }
        }

        /// <summary>
        /// レスポンス前処理.
        /// </summary>
        /// <param name="e">HTTPリクエストイベント情報.</param>
        /// <param name="status">[OPTIONAL] レスポンスステータスコード.</param>
        protected virtual void PretreatmentResponse(HttpRequestEventArgs e, HttpStatusCode status = HttpStatusCode.OK)
        {
            // Called by WriteResponse before the content type, length and body are set.
            var response = e.ListenerContext.Response;

            response.StatusCode = status;
            response.ContentEncoding = Encoding.UTF8;
            response.KeepAlive = true;
            // Servierを付加する
            var context = RDLNAContext.CurrentContext;
            var headers = response.Headers;
            // Server carries the context's ServerName, the same string sent in SSDP SERVER
            // headers; EXT is sent with an empty value.
            headers.Add(new KeyValuePair<string, string>("Server", context.ServerName));
            headers.Add(new KeyValuePair<string, string>("Pragma", "no-cache"));
            headers.Add(new KeyValuePair<string, string>("EXT", String.Empty));
        }

        /// <summary>
        /// レスポンス出力(文字列)
        /// </summary>
        /// <param name="e">HTTPリクエストイベント情報.</param>
        /// <param name="contentType">Content-type情報.</param>
        /// <param name="responseValue">レスポンス出力する文字列.</param>
        /// <param name="status">[OPTIONAL] レスポンスステータスコード.</param>
        protected void WriteResponse(HttpRequestEventArgs e, string contentType, string responseValue, HttpStatusCode status = HttpStatusCode.OK)
        {
            // The length comes from the UTF-8 bytes, not the string. "日本" is two characters but
            // six bytes, so the byte overload sets ContentLength to 6.
            var content = Encoding.UTF8.GetBytes(responseValue);

            WriteResponse(e, contentType, content, status);
        }

        /// <summary>
        /// レスポンス出力(バイト配列)
        /// </summary>
        /// <param name="e">HTTPリクエストイベント情報.</param>
        /// <param name="contentType">Content-type情報.</param>
        /// <param name="responseValue">レスポンス出力するバイト配列.</param>
        /// <param name="status">[OPTIONAL] レスポンスステータスコード.</param>
        protected void WriteResponse(HttpRequestEventArgs e, string contentType, byte[] responseValue, HttpStatusCode status = HttpStatusCode.OK)
        {
            var response = e.ListenerContext.Response;

            PretreatmentResponse(e, status);

            response.ContentType = contentType;
            // ContentLength is the exact array size, so keep-alive clients can tell where the body
            // ends.
            response.ContentLength = responseValue.Length;

            response.Write(responseValue);
            response.Close();

            // Handled is set only after the body is written and the response closed; handlers that
            // return early leave it false.
            e.Handled = true;
        }

        /// <summary>
        /// HTTPリクエスト受信時イベント.
        /// </summary>
        /// <param name="sender">イベントのソース.</param>
        /// <param name="e">HTTPリクエストイベント情報.</param>
        protected virtual void Server_RequestReceived(object sender, HttpRequestEventArgs e)
        {
            // ハンドリングされているなら終了する
            if (e.Handled)
            { return; }

            var context = e.ListenerContext;
            var path = context.Request.Path;
            // The leading slash yields an empty first element. "/Description/Device" splits into
            // "", "Description" and "Device", so parts[1] is the first real segment and parts[2]
            // the second.
            var parts = path.Split('/');

            // "/"除外したpathが2つ以下ならエラー(不正なpath)
            if (parts is null || parts.Length < 2)
            { return; }

            // 3階層まで見る. (+ "/")
            switch (parts[1])
            {
                // A first segment that matches no case leaves the request unhandled.
                case Constants.REQUEST_PATH_DESCRIPTION:
                    DescriptionPathHandler(e, parts);
                    break;

                case Constants.REQUEST_PATH_CONTENT_DIRECTORY:
                    DirectoryPathHandler(e, parts);
                    break;

                case Constants.REQUEST_PATH_CONNECTION_MANAGER:
                    ConnectionPathHandler(e, parts);
                    break;

                case Constants.REQUEST_PATH_IMAGE:
                    ImagePathHandler(e, parts);
                    break;

                // Thumbnail and Doc share one handler, which checks parts[1] again to pick the
                // file lookup and the content type.
                case Constants.REQUEST_PATH_THUMBNAIL:
                case Constants.REQUEST_PATH_DOC:
                    FileContentPathHandler(e, parts);
                    break;

                case Constants.REQUEST_PATH_UTILIZE_REPORT:
                    UtilizeReportPathHandler(e, parts);
                    break;
            }
        }

        #region PATH handler

        /// <summary>
        /// Descriptionハンドリング.
        /// </summary>
        /// <param name="e">HTTPリクエストイベント情報.</param>
        /// <param name="parts">/で分割したPATH(先頭の/は除く).</param>
        protected virtual void DescriptionPathHandler(HttpRequestEventArgs e, string[] parts)
        {
            // 現状はここは3階層までしか見ない
            if (parts is null || parts.Length < 3)
            { return; }

            // Only the second segment is checked and deeper ones are ignored, so
            // "/Description/Device/x" still returns the device description.
            switch (parts[2])
            {
                case Constants.REQUEST_PATH_DESC_DEVICE:             // デバイス説明
                    DescriptionDevice(e);
                    break;
                case Constants.REQUEST_PATH_DESC_CONNECTION_MANAGER: // ConnectionManagerサービス説明
                    DescriptionConnection(e);
                    break;
                case Constants.REQUEST_PATH_DESC_CONTENT_DIRECTORY:  // ContentDirectoryサービス説明
                    DescriptionDirectory(e);
                    break;
            }
        }

        /// <summary>
        /// Descriptionハンドリング:デバイス説明.
        /// </summary>
        /// <param name="e">HTTPリクエストイベント情報.</param>
        protected virtual void DescriptionDevice(HttpRequestEventArgs e)
        {
            // 説明書作成
            RDLNAContext context = RDLNAContext.CurrentContext;
            // The description carries the IPv4 host address and published port, the same values
            // SSDP puts in LOCATION, and the UUID that appears in USN.
            var description = new ResDeviceDescription();
            description.IPAddress = context.HostIPAddress;
            description.Port = context.PublishedPort;
            description.UUID = context.UniqueServerName;
            // The friendly name is the machine name, so clients list the server under the host's
            // name.
            description.FriendlyName = Environment.MachineName;
            var xml = description.TransformText();

            WriteResponse(e, "text/xml", xml);
        }

        /// <summary>
        /// Descriptionハンドリング:ConnectionManagerサービス説明.
        /// </summary>
        /// <param name="e">HTTPリクエストイベント情報.</param>
        protected virtual void DescriptionConnection(HttpRequestEventArgs e)
        {
            // No properties are set before rendering, so both service descriptions take nothing
            // from the context here.
            var description = new ResConnectionDescription();
            var xml = description.TransformText();

            WriteResponse(e, "text/xml", xml);
        }

        /// <summary>
        /// Descriptionハンドリング:ContentDirectoryサービス説明.
        /// </summary>
        /// <param name="e">HTTPリクエストイベント情報.</param>
        protected virtual void DescriptionDirectory(HttpRequestEventArgs e)
        {
            var description = new ResDirectoryDescription();
            var xml = description.TransformText();

            WriteResponse(e, "text/xml", xml);
        }

        /// <summary>
        /// Imageハンドリング.
        /// </summary>
        /// <param name="e">HTTPリクエストイベント情報.</param>
        /// <param name="parts">/で分割したPATH(先頭の/は除く).</param>
        protected virtual void ImagePathHandler(HttpRequestEventArgs e, string[] parts)
        {
            // 現状はここは3階層までしか見ない
            if (parts is null || parts.Length < 3)
            { return; }

            switch (parts[2])
            {
                // icon
                case Constants.REQUEST_PATH_IMAGE_DEVICE_ICON:
                    ImageDeviceIcon(e);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Imageハンドリング.デバイスアイコン
        /// </summary>
        /// <param name="e">HTTPリクエストイベント情報.</param>
        protected virtual void ImageDeviceIcon(HttpRequestEventArgs e)
        {
            // The icon resource is encoded as PNG again on every request. The image and the stream
            // are both disposed once the bytes are copied out and written.
            using (var image = Ralvirix.Telnezo.Common.DLNA.Properties.Resources.DeviceIcon)
            using (var memStr = new MemoryStream())
            {
                image.Save(memStr, System.Drawing.Imaging.ImageFormat.Png);
                var content = memStr.ToArray();
                WriteResponse(e, "image/png", content);
            }
        }

        /// <summary>
        /// Contentハンドリング.
        /// </summary>
        /// <param name="e">HTTPリクエストイベント情報.</param>
        /// <param name="parts">/で分割したPATH(先頭の/は除く).</param>
        protected virtual void DirectoryPathHandler(HttpRequestEventArgs e, string[] parts)
        {
            // 現状はここは3階層までしか見ない
            if (parts is null || parts.Length < 3)
            { return; }

            // The control and event subpaths both go to the same SOAP handler.
            switch (parts[2])
            {
                case Constants.REQUEST_PATH_DIRECTORY_CONTROL:
                case Constants.REQUEST_PATH_DIRECTORY_EVENT:
                    UPnPControlSoapHandler(e);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// UPnP Controlハンドリング.
        /// </summary>
        /// <param name="e">HTTPリクエストイベント情報.</param>
        protected virtual void UPnPControlSoapHandler(HttpRequestEventArgs e)
        {
            var request = e.ListenerContext.Request;
            try
            {
                // A request that fails the header check is answered with a SOAP fault built from
                // the default code and description of a new UPnPException.
                if (!SoapMessageHelper.IsHttpHeaderValid(request))
                {
                    throw new UPnPException();
                }

                string body = request.RequestBody;

                // The executor gets all request headers plus the raw body and returns the complete
                // SOAP response text.
                var handler = new UPnPActionExecutor(request.Headers, body);
                var resBody = handler.ExecuteAction();

                WriteResponse(e, @"text/xml", resBody);
            }
            catch (UPnPException ex)
            {
                var faultMessage = SoapMessageHelper.CreateSoapFaultMessage(ex.ErrorCode, ex.ErrorDescription);
                // Faults go out with status 500. Exceptions of other types are not caught here and
                // leave the handler.
                WriteResponse(e, @"text/xml", faultMessage, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Connectionハンドリング.
        /// </summary>
        /// <param name="e">HTTPリクエストイベント情報.</param>
        /// <param name="parts">/で分割したPATH(先頭の/は除く).</param>
        protected virtual void ConnectionPathHandler(HttpRequestEventArgs e, string[] parts)
        {
            // 現状はここは3階層までしか見ない
            if (parts is null || parts.Length < 3)
            { return; }

            // Routes the same way as DirectoryPathHandler, but for the connection manager service.
            switch (parts[2])
            {
                case Constants.REQUEST_PATH_CONNECTION_CONTROL:
                case Constants.REQUEST_PATH_CONNECTION_EVENT:
                    UPnPControlSoapHandler(e);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// ファイルコンテンツハンドリング.
        /// </summary>
        /// <param name="e">HTTPリクエストイベント情報.</param>
        /// <param name="parts">/で分割したPATH(先頭の/は除く).</param>
        protected virtual void FileContentPathHandler(HttpRequestEventArgs e, string[] parts)
        {
            // Created per request; it turns path segments into file paths.
            var manager = new HandoutsContentsManager();

            // A Thumbnail path needs four segments (parts[3]); with exactly three the index fails
            // and the empty catch leaves the request unhandled, so HttpServer answers 404.
            if (parts.Length >= 3) {
                try {
                    // For any other prefix the path stays empty, ReadAllBytes throws, and the
                    // catch leaves the request to HttpServer's 404.
                    var FileFullPath = string.Empty;
                    string ContentsType = null;
                    // parts[1] is already known to be Thumbnail or Doc. The two segments after
                    // Thumbnail, or the one after Doc, name the file: "/Doc/abc" gives
                    // GetDocumentFilePath("abc").
                    if(string.Equals(Constants.REQUEST_PATH_THUMBNAIL, parts[1])){
                        FileFullPath = manager.GetThumbnailFilePath(parts[2], parts[3]);
                        ContentsType = "image/jpeg";
                    }else if(string.Equals(Constants.REQUEST_PATH_DOC, parts[1])){
                        FileFullPath = manager.GetDocumentFilePath(parts[2]);
                        ContentsType = "application/pdf";
                    }

                    // The whole file is loaded into memory before writing. Any exception here, a
                    // missing file included, is swallowed and the request stays unhandled.
                    var content = File.ReadAllBytes(FileFullPath);
                    WriteResponse(e, ContentsType, content);
                }
                catch { 
                }
            }
        }


        /// <summary>
        /// Answers only the summary subpath, with one XML report that combines printed and
        /// delivered analysis data read through LogManager.
        /// </summary>
        protected virtual void UtilizeReportPathHandler(HttpRequestEventArgs e, string[] parts)
        {
            // 現状はここは3階層までしか見ない
            if (parts is null || parts.Length < 3)
            { return; }

            switch (parts[2])
            {
                // 利用分析サマリー
                case Constants.REQUEST_PATH_UTILIZE_SUMMARY:

                    var logManager = new LogManager();

                    var printedAnalisys = logManager.GetAnalysisDataPrinted();
                    var deliveredAnalisys = logManager.GetAnalysisDataDelivered();

                    //共有サーバと同様の形式にする
                    var reportSummary = new ResUtilizeReportSummary();
                    reportSummary.PrintedLog = printedAnalisys;
                    reportSummary.DeliveredLog = deliveredAnalisys;

                    var xml = reportSummary.TransformText();

                    WriteResponse(e, "text/xml", xml);
                    break;
            }
        }


        #endregion

        /// <summary>
        /// IP4,IP6別のアドレスを記憶しておくフィールドを
        /// ネットワークパラメータ変更イベントを受信した場合、
        /// フィールドに格納されているアドレスと今のアドレスを比較。
        /// 差異があった場合、IP4,IP6のいずれか、またいずれもに差異があった場合、
        /// 今のアドレスを定時公開するコンテンツのプロパティに格納する
        /// ### ネットワークパラメータ変更イベントを受信した時の
        /// 比較の必要性
        /// ネットワークパラメータ変更イベントを受信する処理（ハンドラ）
        /// と、定時公開情報に格納されている値を
        /// ブラウザ側からの操作により書き換える処理は非同期で行われる。
        /// 定時公開情報へ書き込むデータの読込に際し、
        /// 最新の値を取得するため、排他処理を行うことを考慮しない勿れ
        /// </summary>
        /// <param name="sender">ネットワークパラメータ変更イベントの処理</param>
        /// <param name="e">ネットワークパラメータ変更時に送られてくるイベント内容</param>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            // DLNA設定
            var context = RDLNAContext.CurrentContext;

            // The whole compare-and-update runs under the lock, so two overlapping events cannot
            // both see the old pair and both send an update.
            lock (_syncAddressChanged)
            {
                // The addresses are read from the context, not from the event arguments.
                var addressIPv4 = context.HostIPAddress;
                var addressIPv6 = context.HostIPAddressV6;

                // A change in either family starts the update; when both match, nothing is logged
                // or sent.
                if (string.Equals(PreviousIPv4Address, addressIPv4) && string.Equals(PreviousIPv6Address, addressIPv6))
                {
                }
                else 
                {
                    logger.Write(LogLevel.Info, LogCategory, "Network Address Changed. \r\n    IPv4: {0}\r\n    IPv6: {1}\r\n\r\n",
                        addressIPv4,
                        addressIPv6
                        );
                    // The stored pair is updated before the publisher check and the service call.
                    // A later event with the same addresses is therefore skipped, whatever those
                    // steps returned.
                    PreviousIPv4Address = addressIPv4;
                    PreviousIPv6Address = addressIPv6;

                    string publisherId = null;
                    // The configuration is read again on each change, so a publisher id set after
                    // startup is used.
                    using (var config = new HandoutsConfig())
                    {
                        publisherId = config.PublisherId;
                    }

                    // Returning from inside the lock block releases the lock.
                    if (string.IsNullOrEmpty(publisherId))
                    {
                        //bug2514対応
                        return;
                    }

                    try
                    {
                        RelatedDeviceManagerService service = new RelatedDeviceManagerService();
                        // Only the IPv4 address is sent, with the port as a string; the IPv6
                        // address is only logged.
                        service.UpdatePublisherInfo(publisherId, addressIPv4, context.PublishedPort.ToString());
                        logger.Write(LogLevel.Info, LogCategory, "Publisher Information is updated. PublisherId:{0}, Address: {1}, Port: {2}",
                            publisherId, addressIPv4, context.PublishedPort.ToString());
                    }
                    catch (Exception error)
                    {
                        // Failures are logged as warnings and not rethrown, so no exception
                        // escapes to the thread that raised NetworkAddressChanged.
                        logger.Write(LogLevel.Warn, LogCategory, "Failed to update Publisher information", error, true);
                    }
                }
            }
        }
    }
}
