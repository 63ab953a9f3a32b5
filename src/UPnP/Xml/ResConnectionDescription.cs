using System.IO;
using System.Text;
using System.Xml;

namespace Ralvirix.Telnezo.Common.DLNA.UPnP.Xml
{
    /// <summary>
    /// ConnectionManagerサービス記述(応答用)
    /// </summary>
    internal class ResConnectionDescription
    {
        private const string NS_SERVICE = "urn:schemas-upnp-org:service-1-0";

        /// <summary>
        /// XMLを作成する
        /// </summary>
        /// <returns>サービス記述XML</returns>
        public string TransformText()
        {
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartElement("scpd", NS_SERVICE);

                    writer.WriteStartElement("specVersion");
                    writer.WriteElementString("major", "1");
                    writer.WriteElementString("minor", "0");
                    writer.WriteEndElement();

                    writer.WriteStartElement("actionList");

                    // プロトコル情報取得
                    StartAction(writer, Constants.UPNP_ACTION_CONNECTION_PROTOCOL_INFO);
                    WriteArgument(writer, "Source", "out", "SourceProtocolInfo");
                    WriteArgument(writer, "Sink", "out", "SinkProtocolInfo");
                    EndAction(writer);

                    // コネクションID取得
                    StartAction(writer, Constants.UPNP_ACTION_CONNECTION_CURRENT_CONNECTION_IDS);
                    WriteArgument(writer, "ConnectionIDs", "out", "CurrentConnectionIDs");
                    EndAction(writer);

                    // コネクション情報取得
                    StartAction(writer, Constants.UPNP_ACTION_CONNECTION_CURRENT_CONNECTION_INFO);
                    WriteArgument(writer, "ConnectionID", "in", "A_ARG_TYPE_ConnectionID");
                    WriteArgument(writer, "RcsID", "out", "A_ARG_TYPE_RcsID");
                    WriteArgument(writer, "AVTransportID", "out", "A_ARG_TYPE_AVTransportID");
                    WriteArgument(writer, "ProtocolInfo", "out", "A_ARG_TYPE_ProtocolInfo");
                    WriteArgument(writer, "PeerConnectionManager", "out", "A_ARG_TYPE_ConnectionManager");
                    WriteArgument(writer, "PeerConnectionID", "out", "A_ARG_TYPE_ConnectionID");
                    WriteArgument(writer, "Direction", "out", "A_ARG_TYPE_Direction");
                    WriteArgument(writer, "Status", "out", "A_ARG_TYPE_ConnectionStatus");
                    EndAction(writer);

                    writer.WriteEndElement();

                    writer.WriteStartElement("serviceStateTable");
                    WriteStateVariable(writer, "SourceProtocolInfo", "string", true);
                    WriteStateVariable(writer, "SinkProtocolInfo", "string", true);
                    WriteStateVariable(writer, "CurrentConnectionIDs", "string", true);
                    WriteStateVariable(writer, "A_ARG_TYPE_ConnectionStatus", "string", false,
                        "OK", "ContentFormatMismatch", "InsufficientBandwidth", "UnreliableChannel", "Unknown");
                    WriteStateVariable(writer, "A_ARG_TYPE_ConnectionManager", "string", false);
                    WriteStateVariable(writer, "A_ARG_TYPE_Direction", "string", false, "Input", "Output");
                    WriteStateVariable(writer, "A_ARG_TYPE_ProtocolInfo", "string", false);
                    WriteStateVariable(writer, "A_ARG_TYPE_ConnectionID", "i4", false);
                    WriteStateVariable(writer, "A_ARG_TYPE_AVTransportID", "i4", false);
                    WriteStateVariable(writer, "A_ARG_TYPE_RcsID", "i4", false);
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }

                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// action要素を開始する(argumentListまで)
        /// </summary>
        private static void StartAction(XmlWriter writer, string name)
        {
            writer.WriteStartElement("action");
            writer.WriteElementString("name", name);
            writer.WriteStartElement("argumentList");
        }

        /// <summary>
        /// action要素を終了する
        /// </summary>
        private static void EndAction(XmlWriter writer)
        {
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// argument要素を書き込む
        /// </summary>
        private static void WriteArgument(XmlWriter writer, string name, string direction, string relatedStateVariable)
        {
            writer.WriteStartElement("argument");
            writer.WriteElementString("name", name);
            writer.WriteElementString("direction", direction);
            writer.WriteElementString("relatedStateVariable", relatedStateVariable);
            writer.WriteEndElement();
        }

        /// <summary>
        /// stateVariable要素を書き込む
        /// </summary>
        private static void WriteStateVariable(XmlWriter writer, string name, string dataType, bool sendEvents, params string[] allowedValues)
        {
            writer.WriteStartElement("stateVariable");
            writer.WriteAttributeString("sendEvents", sendEvents ? "yes" : "no");
            writer.WriteElementString("name", name);
            writer.WriteElementString("dataType", dataType);
            if (allowedValues.Length > 0)
            {
                writer.WriteStartElement("allowedValueList");
                foreach (var value in allowedValues)
                {
                    writer.WriteElementString("allowedValue", value);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
