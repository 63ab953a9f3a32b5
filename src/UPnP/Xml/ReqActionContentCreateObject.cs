/*
 * Builds a SOAP 1.1 request envelope for a ContentDirectory action that carries a target container
 * ID and one item as DIDL-Lite. Set ContainerId and TargetObject before calling TransformText. The
 * item is serialized through DidlLite with no containers and then escaped into the Elements
 * argument.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Ralvirix.Telnezo.Common.DLNA.ContentsManager;

namespace Ralvirix.Telnezo.Common.DLNA.UPnP.Xml
{
    /// <summary>
    /// CreateObjectアクション要求(SOAP 1.1)
    /// </summary>
    internal class ReqActionContentCreateObject
    {
        private const string NS_SOAP_ENVELOPE = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string SOAP_ENCODING_STYLE = "http://schemas.xmlsoap.org/soap/encoding/";

        /// <summary>
        /// 作成先コンテナID
        /// </summary>
        public string ContainerId { get; set; }

        /// <summary>
        /// 作成するアイテム
        /// </summary>
        public UPnPItem TargetObject { get; set; }

        /// <summary>
        /// XMLを作成する
        /// </summary>
        /// <returns>SOAP要求XML</returns>
        public string TransformText()
        {
            // UTF8Encoding(false) writes no byte-order mark, so the decoded string does not start
            // with a U+FEFF character.
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false) };
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartElement("s", "Envelope", NS_SOAP_ENVELOPE);
                    // encodingStyle is written as an s-prefixed attribute in the envelope
                    // namespace.
                    writer.WriteAttributeString("s", "encodingStyle", NS_SOAP_ENVELOPE, SOAP_ENCODING_STYLE);
                    writer.WriteStartElement("s", "Body", NS_SOAP_ENVELOPE);
                    writer.WriteStartElement("u", Constants.UPNP_ACTION_CONTENT_IMPORT_RESOURCE, Constants.UPNP_SERVICE_TYPE_CONTENT_DIRECTORY_VER1);
                    // Arguments are unqualified elements, as UPnP control requires.
                    writer.WriteElementString("ContainerID", ContainerId);
                    // WriteElementString escapes the DIDL-Lite markup, so it travels as text.
                    writer.WriteElementString("Elements", DidlLite.Create(null, new List<UPnPItem> { TargetObject }));
                    // These three calls close the action, Body and Envelope elements in that
                    // order.
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                // Read after the writer's using block, so all of its buffered output has been
                // flushed into the stream.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
