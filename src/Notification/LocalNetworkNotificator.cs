/*
 * Delivers a print-document notice to devices on the local network through SSDP discovery and a
 * UPnP ContentDirectory request. Notify first multicasts one M-SEARCH and gathers replies until a
 * one-shot 5-second timer clears the shared _isListening flag. It keeps only replies whose device
 * id is in the destination list. For each of those devices it downloads the device and service
 * descriptions, checks the device identity, the media server type, the ContentDirectory service
 * and a required action, and then posts a SOAP CreateObject describing the document as a container
 * with one PDF resource. Initialize must run before Notify, because the discovery loop depends on
 * the timer it creates. Notify returns the destinations that were not notified.
 */
namespace Ralvirix.Telnezo.Common.DLNA.Notification
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Timers;
    using System.Xml;
    using System.Xml.Serialization;
    using Ralvirix.Telnezo.Common.DLNA.ContentsManager;
    using Ralvirix.Telnezo.Common.DLNA.Exceptions;
    using Ralvirix.Telnezo.Common.DLNA.Logging;
    using Ralvirix.Telnezo.Common.DLNA.UPnP;
    using Ralvirix.Telnezo.Common.DLNA.UPnP.Xml;

    /// <summary>
    /// Internal LocalNetwork notify handler class
    /// </summary>
    internal class LocalNetworkNotificator : INotificator
    {
        /// <summary>
        /// Log Category Name
        /// </summary>
        private const string LogCategory = "LocalNetworkNotificator";

        /// <summary>
        /// M-SEARCH message
        /// </summary>
        private const string M_SEARCH_MESSAGE = "M-SEARCH * HTTP/1.1\r\n"
                                                + "Host: 239.255.255.250:1900\r\n"
                                                + "ST: {0}\r\n"
                                                + "Man: \"ssdp:discover\"\r\n"
                                                + "MX: 2\r\n\r\n";

        /// <summary>
        /// timer for network timeout
        /// </summary>
        private Timer _networkTimeoutTimer;

        /// <summary>
        /// socket for searching ssdp server
        /// </summary>
        private Socket _discoverySocket;

        /// <summary>
        /// holder for listening state
        /// </summary>
        private bool _isListening;

        /// <summary>
        /// Internal HandoutsController logger
        /// </summary>
        private HandoutsLogger logger = HandoutsLogger.Instance;

        /// <summary>
        /// Gets Notificator Name
        /// </summary>
        public string NotificatorName
        {
            // Fixed name that identifies this notificator.
            get { return "LocalNetwork"; }
        }

        /// <summary>
        /// Initialize
        /// </summary>
        public void Initialize()
        {
            // AutoReset is false, so each Start fires Elapsed once, 5000 ms later. That single
            // event ends one discovery pass.
            this._networkTimeoutTimer = new Timer();
            this._networkTimeoutTimer.AutoReset = false;
            this._networkTimeoutTimer.Interval = 5 * 1000;
            // Without this handler the discovery loop would never see _isListening turn false.
            this._networkTimeoutTimer.Elapsed += new ElapsedEventHandler(this.NetworkTimeoutTimer_Elapsed);
        }

        /// <summary>
        /// Handle the timeout event of network delay
        /// </summary>
        /// <param name="sender">event publisher</param>
        /// <param name="e">event argument</param>
        private void NetworkTimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread. The discovery loop checks this flag on every pass and stops
            // once it is false.
            this._isListening = false;
        }

        /// <summary>
        /// Notify print document to destination(s).
        /// </summary>
        /// <param name="documentId">The identifier of the print document</param>
        /// <param name="destinationList">The list of destination device identifier</param>
        /// <returns>The list of destination device identifier</returns>
        public List<string> Notify(string documentId, List<string> destinationList)
        {
            // The destination list notified successfully
            List<string> succeeded = new List<string>();

            // Maps each discovered device id (the USN with its "uuid:" prefix and "::" suffix
            // removed) to the parsed SSDP headers of its reply, including LOCATION.
            Dictionary<string, Dictionary<string, string>> discoveryInfo;
            try
            {
                // Any failure here, such as a socket error or a timer that Initialize never
                // created, stops the whole call; no destination is notified.
                discoveryInfo = this.DiscoveryTargetDevice(destinationList);
            }
            catch (Exception exp)
            {
                throw new HandoutsException(
                                    Constants.ERROR_CODE_DELIVERY_SSDP,
                                    "Caught exception in LocalNetworkNotificator SSDP Discovery.",
                                    exp);
            }

            // No valid SSDP search responses
            if (discoveryInfo.Count == 0)
            {
                // With no matching replies the input list comes back unchanged, so every
                // destination counts as failed.
                return destinationList;
            }

            // Try notifying each destination with SSDP search responses
            foreach (string destination in destinationList)
            {
                // Destinations that did not answer the search are skipped here and stay in the
                // returned failure list.
                if (discoveryInfo.ContainsKey(destination))
                {
                    Dictionary<string, string> ssdpInfo = discoveryInfo[destination];
                    try
                    {
                        // Calls the private per-device overload, which returns false on a failed
                        // check or throws HandoutsException.
                        if (this.Notify(documentId, destination, ssdpInfo))
                        {
                            succeeded.Add(destination);
                        }
                    }
                    catch (Exception exp)
                    {
                        // A failure for one device is logged as a warning and does not stop the
                        // others; that device stays in the failure list.
                        this.logger.Write(LogLevel.Warn, LogCategory, "Caught exception in Local Notificator", exp, true);
                    }
                }
            }

            // Return destinations that notified failed.
            var query = destinationList.Where(delegate(string deviceId) { return !succeeded.Contains(deviceId); });
            // The failures keep their input order. For example, with destinations A, B and C where
            // only B answers and is notified, the result is A, C.
            return query.ToList<string>();
        }

        /// <summary>
        /// Notify print document to destination
        /// </summary>
        /// <param name="documentId">The identifier of the print document</param>
        /// <param name="destination">The device identifier of destination</param>
        /// <param name="ssdpInfo">The information of destination device</param>
        /// <returns>True if success</returns>
        private bool Notify(string documentId, string destination, Dictionary<string, string> ssdpInfo)
        {
            // The device description's UDN must equal this "uuid:"-prefixed form of the
            // destination id exactly.
            string uniqueServerName = string.Format("uuid:{0}", destination);

            // The error code marks the stage that threw: validation until it passes, then object
            // creation. A wrapped exception therefore shows which step failed.
            int errorCode = Constants.ERROR_CODE_DELIVERY_VALIDATION;

            // Validating device and service description
            try
            {
                if (!this.IsDeviceValid(uniqueServerName, ssdpInfo))
                {
                    return false;
                }

                // From here on, exceptions come from building or sending the CreateObject request.
                errorCode = Constants.ERROR_CODE_DELIVERY_CREATE_OBJECT;

                // create print job on the target device
                if (!this.CreateResource(documentId, ssdpInfo))
                {
                    return false;
                }
            }
            catch (Exception exp)
            {
                // Only exceptions are wrapped; a plain false from either step returns false
                // without an exception.
                throw new HandoutsException(errorCode, "Caught exception in LocalNetworkNotificator Notify.", exp);
            }

            return true;
        }

        /// <summary>
        /// close socket
        /// </summary>
        private void CloseSocket()
        {
            // A second call, or a call with no open socket, does nothing.
            if (this._discoverySocket == null)
            {
                return;
            }

            Socket tmpSocket = this._discoverySocket;
            // The field is cleared before the socket is closed, so later calls see no socket.
            this._discoverySocket = null;
            // Leaves the SSDP multicast group joined in DiscoveryTargetDevice before the socket is
            // closed.
            tmpSocket.SetSocketOption(
                                SocketOptionLevel.IP,
                                SocketOptionName.DropMembership,
                                new MulticastOption(IPAddress.Parse("239.255.255.250"), IPAddress.Any));
            tmpSocket.Close();
        }

        /// <summary>
        /// Discovery target device
        /// </summary>
        /// <param name="destinationList">destination list</param>
        /// <returns>discovery infomation</returns>
        private Dictionary<string, Dictionary<string, string>> DiscoveryTargetDevice(List<string> destinationList)
        {
            // Binding to port 0 on all interfaces lets the system choose a free local port;
            // replies come back to that port.
            IPEndPoint lp = new IPEndPoint(IPAddress.Any, 0);
            IPEndPoint rp = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

            Dictionary<string, Dictionary<string, string>> discoveryInfo = new Dictionary<string, Dictionary<string, string>>();

            using (Socket discoverySocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // ReuseAddress has to be set before Bind to take effect.
                discoverySocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                discoverySocket.Bind(lp);

                // Joining the group on the default interface lets this socket receive multicast
                // traffic on the SSDP address.
                discoverySocket.SetSocketOption(
                                        SocketOptionLevel.IP,
                                        SocketOptionName.AddMembership,
                                        new MulticastOption(rp.Address, IPAddress.Any));
                // A TTL of 2 lets the search cross at most one router.
                discoverySocket.SetSocketOption(
                                        SocketOptionLevel.IP,
                                        SocketOptionName.MulticastTimeToLive,
                                        2);
                // Loopback lets a responder on this same machine see the search.
                discoverySocket.SetSocketOption(
                                        SocketOptionLevel.IP,
                                        SocketOptionName.MulticastLoopback,
                                        true);
                // Kept in the field so CloseSocket can leave the group and close this socket.
                this._discoverySocket = discoverySocket;

                // The search target is the handouts device URN, so only devices of that type are
                // asked to reply. The reply's ST is checked again below.
                string msg = string.Format(M_SEARCH_MESSAGE, Constants.URN_DEVICE_RALVIRIX_TELNEZO_HANDOUTS);
                byte[] msgByteArray = Encoding.UTF8.GetBytes(msg);
                // 65536 bytes holds any single UDP datagram.
                byte[] recvByteArray = new byte[65536];
                int byteRead = 0;

                // discovery
                discoverySocket.SendTo(msgByteArray, SocketFlags.None, rp);
                // The flag is set before the timer starts, so the timer's Elapsed always clears a
                // flag that is already true.
                this._isListening = true;
                this._networkTimeoutTimer.Start();

                // Polls without sleeping for the full 5 seconds, however many replies arrive.
                while (this._isListening)
                {
                    try 
                    {
                        // Checking Available first keeps ReceiveFrom from blocking past the
                        // timeout when no datagram is waiting.
                        if (discoverySocket.Available > 0)
                        {
                            EndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
                            byteRead = discoverySocket.ReceiveFrom(recvByteArray, SocketFlags.None, ref remoteEP);
                            if (byteRead > 0)
                            {
                                string replyMsg = Encoding.UTF8.GetString(recvByteArray, 0, byteRead);
                                Dictionary<string, string> info = SSDPHelper.ParseSSDPMessage(replyMsg);
                                // Both the USN and ST headers are read by key. A reply that lacks
                                // either throws inside the try and is skipped by the empty catch.
                                string uniqueServerName = info == null ? string.Empty : info["USN"];
                                string serverType = info == null ? string.Empty : info["ST"];
                                if (info != null
                                    && !string.IsNullOrWhiteSpace(uniqueServerName)
                                    && Constants.URN_DEVICE_RALVIRIX_TELNEZO_HANDOUTS.Equals(serverType))
                                {
                                    // Drops everything up to the first colon, then cuts at "::".
                                    // For example, "uuid:abc-123::urn:x" becomes "abc-123::urn:x"
                                    // and then "abc-123". A USN without "::" keeps the whole
                                    // remainder.
                                    uniqueServerName = uniqueServerName.Substring(uniqueServerName.IndexOf(":") + 1);
                                    int index = uniqueServerName.IndexOf("::");
                                    if (index >= 0)
                                    {
                                        uniqueServerName = uniqueServerName.Substring(0, index);
                                    }

                                    // Replies from devices that were not asked for are ignored.
                                    if (destinationList.Contains(uniqueServerName))
                                    {
                                        // Dictionary.Add throws on a second reply from the same
                                        // device. The empty catch swallows that, so the first
                                        // reply's headers are kept.
                                        discoveryInfo.Add(uniqueServerName, info);
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // Runs before the using block disposes the socket, so the group membership is
                // dropped explicitly.
                this.CloseSocket();
            }

            // May be empty if no listed device replied within the 5 seconds.
            return discoveryInfo;
        }

        /// <summary>
        /// validate service and device info
        /// </summary>
        /// <param name="uniqueServerName">The unique server name of the device</param>
        /// <param name="ssdpInfo">ssdp information</param>
        /// <returns>True if valid</returns>
        private bool IsDeviceValid(string uniqueServerName, Dictionary<string, string> ssdpInfo)
        {
            // GetDescription returns null on any fetch or parse error, and the validity check
            // below rejects null.
            var device = this.GetDescription<DeviceDescription>(ssdpInfo["LOCATION"]);
            if (!this.IsDeviceDescriptionValid(uniqueServerName, device))
            {
                return false;
            }

            // The validity check above has already confirmed this service exists, so deviceService
            // is not null here.
            var deviceService = device.DeviceInfo.ServiceList.Find(delegate(DeviceDescription.Service d) { return Constants.UPNP_SERVICE_TYPE_CONTENT_DIRECTORY_VER1.Equals(d.ServiceType); });

            string location = ssdpInfo["LOCATION"];
            string urlSchemeAndHost = location.Substring(0, location.IndexOf("/", 7));

            // URLBase is joined with SCPDURL first, and the result is then put under the host. If
            // either part is absolute http, CombineUrl keeps it as it stands.
            string serviceUrl = this.CombineUrl(urlSchemeAndHost, this.CombineUrl(device.URLBase, deviceService.SCPDURL));

            // The service description must also parse and list the required action before the
            // device counts as valid.
            var service = this.GetDescription<ServiceDescription>(serviceUrl);
            if (!this.IsServiceDescriptionValid(service))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// combine url
        /// </summary>
        /// <param name="baseUrl">base url</param>
        /// <param name="relativeUrl">relative url</param>
        /// <returns>combined url</returns>
        private string CombineUrl(string baseUrl, string relativeUrl)
        {
            // When one part is null or empty, the other is returned as it is. When both are,
            // relativeUrl is returned.
            if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(relativeUrl))
            {
                return string.IsNullOrEmpty(baseUrl) ? relativeUrl : baseUrl;
            }

            // Only an "http:" prefix counts as absolute; such a URL replaces the base entirely.
            if (relativeUrl.StartsWith("http:"))
            {
                return relativeUrl;
            }

            // The trailing slash is trimmed here and the leading slash below, so exactly one slash
            // joins the two parts.
            if (baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl.Substring(0, baseUrl.Length - 1);
            }

            if (relativeUrl.StartsWith("/"))
            {
                relativeUrl = relativeUrl.Substring(1);
            }

            return baseUrl + "/" + relativeUrl;
        }

        /// <summary>
        /// get description of service or device
        /// </summary>
        /// <typeparam name="TypeOfDescription">type param of description</typeparam>
        /// <param name="url">url</param>
        /// <returns>type of description</returns>
        private TypeOfDescription GetDescription<TypeOfDescription>(string url)
            where TypeOfDescription : class, new()
        {
            try
            {
                // XmlReader.Create with a URL string downloads the document from that address.
                using (XmlReader reader = XmlReader.Create(url))
                {
                    // Moves the reader onto the first node, where CanDeserialize checks whether
                    // the document fits the requested type.
                    reader.Read();
                    XmlSerializer serializer = new XmlSerializer(typeof(TypeOfDescription));
                    if (!serializer.CanDeserialize(reader))
                    {
                        // A document whose root does not match the description type yields null,
                        // not an exception.
                        return default(TypeOfDescription);
                    }

                    return serializer.Deserialize(reader) as TypeOfDescription;
                }
            }
            catch
            {
                // Network and parse errors also become null, so an unreachable device is treated
                // as invalid.
                return default(TypeOfDescription);
            }
        }

        /// <summary>
        /// check validation of device description
        /// </summary>
        /// <param name="uniqueServerName">The unique server name of the device</param>
        /// <param name="device">device description</param>
        /// <returns>True if valid</returns>
        private bool IsDeviceDescriptionValid(string uniqueServerName, DeviceDescription device)
        {
            // A missing device element or service list fails validation here; later code then
            // relies on both being present.
            if (device == null || device.DeviceInfo == null || device.DeviceInfo.ServiceList == null)
            {
                // Diagnostics go to the console, not to the HandoutsLogger.
                Console.WriteLine("Device Description is null");
                return false;
            }

            // string.Equals is an ordinal, case-sensitive comparison, so the UDN must match
            // "uuid:<id>" character for character.
            if (!string.Equals(device.DeviceInfo.UDN, uniqueServerName))
            {
                Console.WriteLine("UDN != USN \"{0}\"\n\"\"{1}\"", device.DeviceInfo.UDN,  uniqueServerName);
                return false;
            }

            // Only the media server device type is accepted.
            if (!string.Equals(device.DeviceInfo.DeviceType, Constants.UPNP_DEVICE_TYPE_MEDIA_SERVER))
            {
                Console.WriteLine("invalid DeviceType: {0}", device.DeviceInfo.DeviceType, Constants.UPNP_DEVICE_TYPE_MEDIA_SERVER);
                return false;
            }

            // The ContentDirectory version 1 service must be listed, because its SCPD and control
            // URLs are used later.
            var service = device.DeviceInfo.ServiceList.Find(delegate(DeviceDescription.Service d) { return Constants.UPNP_SERVICE_TYPE_CONTENT_DIRECTORY_VER1.Equals(d.ServiceType); });
            if (service == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// check validation of service description
        /// </summary>
        /// <param name="service">service description</param>
        /// <returns>True if valid</returns>
        private bool IsServiceDescriptionValid(ServiceDescription service)
        {
            // A service description with no action list is rejected.
            if (service == null || service.ActionList == null)
            {
                return false;
            }

            // The service must list the action named by the import-resource constant.
            var action = service.ActionList.Find(delegate(ServiceDescription.Action a) { return Constants.UPNP_ACTION_CONTENT_IMPORT_RESOURCE.Equals(a.ActionName); });
            if (action == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// create resource on destination
        /// </summary>
        /// <param name="documentId">The identifier of print documennt</param>
        /// <param name="ssdpInfo">ssdp information</param>
        /// <returns>True if success</returns>
        private bool CreateResource(string documentId, Dictionary<string, string> ssdpInfo)
        {
            // get device
            var device = this.GetDescription<DeviceDescription>(ssdpInfo["LOCATION"]);
            // The device description is fetched again rather than reused from validation.
            if (device == null)
            {
                return false;
            }

            // The device was checked for this service during validation of its description.
            var deviceService = device.DeviceInfo.ServiceList.Find(delegate(DeviceDescription.Service d) { return Constants.UPNP_SERVICE_TYPE_CONTENT_DIRECTORY_VER1.Equals(d.ServiceType); });

            string location = ssdpInfo["LOCATION"];
            string urlSchemeAndHost = location.Substring(0, location.IndexOf("/", 7));
            // The POST goes to the service's ControlURL, built the same way as the SCPD address
            // during validation.
            string serviceUrl = this.CombineUrl(urlSchemeAndHost, this.CombineUrl(device.URLBase, deviceService.ControlURL));

            // get document information
            UPnPContainer container = null;
            string contentUrl = null;
            using (var contentManager = new HandoutsContentsManager())
            {
                // The document container comes from the local contents store.
                container = contentManager.GetPrintDocument(documentId, string.Empty);
                if (container != null && container.Desc != null)
                {
                    UPnPDesc documentUrl = container.Desc.Find(delegate(UPnPDesc d) { return string.Equals(d.DescId, "DocumentURL"); });
                    // The DocumentURL descriptor becomes the resource URL. If that descriptor is
                    // missing, the URL is empty; if the container has no descriptors, it stays
                    // null.
                    contentUrl = documentUrl == null ? string.Empty : documentUrl.Content;
                }
            }

            // An unknown document id cannot be described to the device, so this device is reported
            // as not notified.
            if (container == null)
            {
                return false;
            }

            // create document object for posting Create Object request
            UPnPItem document = new UPnPItem()
            {
                ItemId = container.ContainerId,
                ItemName = container.ContainerName,
                ItemClass = "object.container.album.photoAlbum",
                Desc = container.Desc,
                Res = new List<UPnPItem.UPnPRes>()
            };
            // The document is offered as a single PDF resource that the device can fetch over HTTP
            // GET.
            document.Res.Add(new UPnPItem.UPnPRes()
            {
                ProtocolInfo = "http-get:*:application/pdf:*",
                ContentUrl = contentUrl
            });

            // create HTTP Post message body
            ReqActionContentCreateObject reqAction = new ReqActionContentCreateObject();
            // The CreateObject request places the new object under container "0", the
            // ContentDirectory root.
            reqAction.ContainerId = "0";
            reqAction.TargetObject = document;
            // TransformText renders the SOAP request body from the template with the container id
            // and document.
            string httpMsg = reqAction.TransformText();

            // setup message header
            WebRequest request = WebRequest.Create(serviceUrl);
            request.Method = Constants.HTTP_METHOD_POST;
            request.ContentType = "text/xml";
            // The length is counted in UTF-8 bytes, which matches StreamWriter's default UTF-8
            // encoding without a byte order mark.
            request.ContentLength = Encoding.UTF8.GetByteCount(httpMsg);
            // The SOAPACTION header names the ContentDirectory:1 CreateObject action that the body
            // invokes.
            request.Headers.Add("SOAPACTION", "urn:schemas-upnp-org:service:ContentDirectory:1#CreateObject");

            // put message body
            using (StreamWriter writeStream = new StreamWriter(request.GetRequestStream()))
            {
                // The body is written synchronously, before the 5-second response wait below
                // begins.
                writeStream.Write(httpMsg);
            }

            // request
            IAsyncResult result = request.BeginGetResponse(null, null);
            // Waits up to 5000 ms for the response.
            if (!result.AsyncWaitHandle.WaitOne(5000))
            {
                // After an abort, EndGetResponse throws, and the catch below turns that into
                // false.
                request.Abort();
            }

            try
            {
                // response
                using (HttpWebResponse response = request.EndGetResponse(result) as HttpWebResponse)
                {
                    // Error statuses such as 4xx and 5xx already throw in EndGetResponse. This
                    // check rejects the remaining statuses other than 200.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        return false;
                    }
                }
            }
            catch
            {
                // Any exception, including a timeout abort or an HTTP error status, reports this
                // device as not notified.
                return false;
            }

            // True only when the device answered CreateObject with 200 OK.
            return true;
        }
    }
}
