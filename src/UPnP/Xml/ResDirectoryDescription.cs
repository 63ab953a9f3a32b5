using System.IO;
using System.Text;
using System.Xml;

namespace Ralvirix.Telnezo.Common.DLNA.UPnP.Xml
{
    /// <summary>
    /// ContentDirectoryサービス記述(応答用)
    /// </summary>
    internal class ResDirectoryDescription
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

                    // 閲覧
                    StartAction(writer, Constants.UPNP_ACTION_CONTENT_BROWSE);
                    WriteArgument(writer, "ObjectID", "in", "A_ARG_TYPE_ObjectID");
                    WriteArgument(writer, "BrowseFlag", "in", "A_ARG_TYPE_BrowseFlag");
                    WriteArgument(writer, "Filter", "in", "A_ARG_TYPE_Filter");
                    WriteArgument(writer, "StartingIndex", "in", "A_ARG_TYPE_Index");
                    WriteArgument(writer, "RequestedCount", "in", "A_ARG_TYPE_Count");
                    WriteArgument(writer, "SortCriteria", "in", "A_ARG_TYPE_SortCriteria");
                    WriteArgument(writer, "Result", "out", "A_ARG_TYPE_Result");
                    WriteArgument(writer, "NumberReturned", "out", "A_ARG_TYPE_Count");
                    WriteArgument(writer, "TotalMatches", "out", "A_ARG_TYPE_Count");
                    WriteArgument(writer, "UpdateID", "out", "A_ARG_TYPE_UpdateID");
                    EndAction(writer);

                    // サーチ機能取得
                    StartAction(writer, Constants.UPNP_ACTION_CONTENT_SEARCH_CAPS);
                    WriteArgument(writer, "SearchCaps", "out", "SearchCapabilities");
                    EndAction(writer);

                    // ソート機能取得
                    StartAction(writer, Constants.UPNP_ACTION_CONTENT_SORT_CAPS);
                    WriteArgument(writer, "SortCaps", "out", "SortCapabilities");
                    EndAction(writer);

                    // システムアップデートID取得
                    StartAction(writer, Constants.UPNP_ACTION_CONTENT_SYSTEM_UPDATE_ID);
                    WriteArgument(writer, "Id", "out", "SystemUpdateID");
                    EndAction(writer);

                    writer.WriteEndElement();

                    writer.WriteStartElement("serviceStateTable");
                    WriteStateVariable(writer, "A_ARG_TYPE_ObjectID", "string", false);
                    WriteStateVariable(writer, "A_ARG_TYPE_BrowseFlag", "string", false,
                        Constants.BROWSE_FLAG_METADATA, Constants.BROWSE_FLAG_DIRECT_CHILDREN);
                    WriteStateVariable(writer, "A_ARG_TYPE_Filter", "string", false);
                    WriteStateVariable(writer, "A_ARG_TYPE_Index", "ui4", false);
                    WriteStateVariable(writer, "A_ARG_TYPE_Count", "ui4", false);
                    WriteStateVariable(writer, "A_ARG_TYPE_SortCriteria", "string", false);
                    WriteStateVariable(writer, "A_ARG_TYPE_Result", "string", false);
                    WriteStateVariable(writer, "A_ARG_TYPE_UpdateID", "ui4", false);
                    WriteStateVariable(writer, "SearchCapabilities", "string", false);
                    WriteStateVariable(writer, "SortCapabilities", "string", false);
                    WriteStateVariable(writer, "SystemUpdateID", "ui4", true);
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
