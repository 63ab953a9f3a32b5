/*
 * Writes the UPnP device description XML for a DLNA media server from the address, port, UUID and
 * name set on the instance. TransformText builds the root, spec version, URLBase and device
 * element, with one icon and two services, ContentDirectory and ConnectionManager. Their
 * description, control and event URLs are relative paths built by RequestPath. The serviceType
 * values are the same constants that UPnPActionExecutor compares against the SOAPACTION header.
 */
using System.IO;
using System.Text;
using System.Xml;

namespace Ralvirix.Telnezo.Common.DLNA.UPnP.Xml
{
    /// <summary>
    /// デバイス記述(応答用)
    /// </summary>
    internal class ResDeviceDescription
    {
        private const string NS_DEVICE = "urn:schemas-upnp-org:device-1-0";
        private const string NS_DLNA = "urn:schemas-dlna-org:device-1-0";

        /// <summary>
        /// 公開IPアドレス
        /// </summary>
        public string IPAddress { get; set; }

        /// <summary>
        /// 公開ポート
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// デバイスUUID
        /// </summary>
        public string UUID { get; set; }

        /// <summary>
        /// フレンドリ名に埋め込む名前
        /// </summary>
        public string FriendlyName { get; set; }

        /// <summary>
        /// XMLを作成する
        /// </summary>
        /// <returns>デバイス記述XML</returns>
        public string TransformText()
        {
            // No BOM is written, so the decoded string starts with the XML declaration; Indent
            // only adds line breaks and spacing.
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartElement("root", NS_DEVICE);
                    // The dlna prefix is declared on the root so that the X_DLNADOC element below
                    // can use it.
                    writer.WriteAttributeString("xmlns", "dlna", null, NS_DLNA);

                    writer.WriteStartElement("specVersion");
                    writer.WriteElementString("major", "1");
                    writer.WriteElementString("minor", "0");
                    writer.WriteEndElement();

                    writer.WriteElementString("URLBase", string.Format("http://{0}:{1}/", IPAddress, Port));

                    writer.WriteStartElement("device");
                    writer.WriteElementString("deviceType", Constants.UPNP_DEVICE_TYPE_MEDIA_SERVER);
                    // FriendlyName fills the placeholder in the Constants.FRIENDLY_NAME format
                    // string.
                    writer.WriteElementString("friendlyName", string.Format(Constants.FRIENDLY_NAME, FriendlyName));
                    writer.WriteElementString("manufacturer", Constants.PATH_VENDOR_NAME);
                    writer.WriteElementString("modelName", Constants.PRODUCT_NAME);
                    // The uuid: prefix is added here, so UUID holds the bare identifier.
                    writer.WriteElementString("UDN", "uuid:" + UUID);
                    writer.WriteElementString("dlna", "X_DLNADOC", NS_DLNA, "DMS-1.50");

                    // アイコン
                    writer.WriteStartElement("iconList");
                    writer.WriteStartElement("icon");
                    writer.WriteElementString("mimetype", "image/png");
                    writer.WriteElementString("width", "48");
                    writer.WriteElementString("height", "48");
                    writer.WriteElementString("depth", "24");
                    // Width, height and depth are declared values; nothing here checks them
                    // against the image served at this path.
                    writer.WriteElementString("url", RequestPath(Constants.REQUEST_PATH_IMAGE, Constants.REQUEST_PATH_IMAGE_DEVICE_ICON));
                    writer.WriteEndElement();
                    writer.WriteEndElement();

                    // サービス
                    writer.WriteStartElement("serviceList");
                    // Each service gets its SCPDURL under the description path, and its control
                    // and event URLs under a path for that service.
                    WriteService(writer,
                        Constants.UPNP_SERVICE_TYPE_CONTENT_DIRECTORY_VER1,
                        "urn:upnp-org:serviceId:ContentDirectory",
                        RequestPath(Constants.REQUEST_PATH_DESCRIPTION, Constants.REQUEST_PATH_DESC_CONTENT_DIRECTORY),
                        RequestPath(Constants.REQUEST_PATH_CONTENT_DIRECTORY, Constants.REQUEST_PATH_DIRECTORY_CONTROL),
                        RequestPath(Constants.REQUEST_PATH_CONTENT_DIRECTORY, Constants.REQUEST_PATH_DIRECTORY_EVENT));
                    WriteService(writer,
                        Constants.UPNP_SERVICE_TYPE_CONNECTION_MANAGER_VER1,
                        "urn:upnp-org:serviceId:ConnectionManager",
                        RequestPath(Constants.REQUEST_PATH_DESCRIPTION, Constants.REQUEST_PATH_DESC_CONNECTION_MANAGER),
                        RequestPath(Constants.REQUEST_PATH_CONNECTION_MANAGER, Constants.REQUEST_PATH_CONNECTION_CONTROL),
                        RequestPath(Constants.REQUEST_PATH_CONNECTION_MANAGER, Constants.REQUEST_PATH_CONNECTION_EVENT));
                    writer.WriteEndElement();

                    // Closes device and then root.
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                // Decoded after the writer is disposed, so the stream holds all flushed output.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// 要求パスを作成する
        /// </summary>
        /// <param name="first">第1階層</param>
        /// <param name="second">第2階層</param>
        /// <returns>"/first/second"</returns>
        private static string RequestPath(string first, string second)
        {
            // Example: "a" and "b" give "/a/b"; the segments are joined as given, with no escaping
            // and no trimming of slashes.
            return "/" + first + "/" + second;
        }

        /// <summary>
        /// service要素を書き込む
        /// </summary>
        private static void WriteService(XmlWriter writer, string serviceType, string serviceId, string scpdUrl, string controlUrl, string eventSubUrl)
        {
            // Elements are written in the order serviceType, serviceId, SCPDURL, controlURL,
            // eventSubURL, the same element names that DeviceDescription reads back.
            writer.WriteStartElement("service");
            writer.WriteElementString("serviceType", serviceType);
            writer.WriteElementString("serviceId", serviceId);
            writer.WriteElementString("SCPDURL", scpdUrl);
            writer.WriteElementString("controlURL", controlUrl);
            writer.WriteElementString("eventSubURL", eventSubUrl);
            writer.WriteEndElement();
        }
    }
}
