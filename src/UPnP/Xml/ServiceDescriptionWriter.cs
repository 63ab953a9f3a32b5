/*
 * Builds a UPnP service description (SCPD) as a UTF-8 string. Create writes the scpd root,
 * specVersion 1.0 and the empty actionList and serviceStateTable wrappers, and hands the open
 * writer to two callbacks that fill them. Inside those callbacks, StartAction, WriteArgument and
 * EndAction emit each action, and WriteStateVariable emits each state variable. StartAction leaves
 * both action and argumentList open, so each StartAction needs exactly one EndAction before its
 * callback returns; otherwise later elements end up under the wrong parent.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace Ralvirix.Telnezo.Common.DLNA.UPnP.Xml
{
    /// <summary>
    /// サービス記述(SCPD)の書き込み
    /// </summary>
    internal static class ServiceDescriptionWriter
    {
        private const string NS_SERVICE = "urn:schemas-upnp-org:service-1-0";

        /// <summary>
        /// サービス記述XMLを作成する
        /// </summary>
        /// <param name="writeActionList">actionListの中身を書き込む処理</param>
        /// <param name="writeStateTable">serviceStateTableの中身を書き込む処理</param>
        /// <returns>サービス記述XML</returns>
        public static string Create(Action<XmlWriter> writeActionList, Action<XmlWriter> writeStateTable)
        {
            // UTF8Encoding(false) writes no byte order mark, so the string decoded at the end does
            // not begin with U+FEFF ahead of the XML declaration.
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    // Child elements are written with no namespace argument, so they take this
                    // default namespace, the same one ServiceDescription reads with.
                    writer.WriteStartElement("scpd", NS_SERVICE);

                    writer.WriteStartElement("specVersion");
                    writer.WriteElementString("major", "1");
                    writer.WriteElementString("minor", "0");
                    writer.WriteEndElement();

                    writer.WriteStartElement("actionList");
                    writeActionList(writer);
                    writer.WriteEndElement();

                    writer.WriteStartElement("serviceStateTable");
                    writeStateTable(writer);
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }

                // The inner using has already disposed the writer, which flushes its buffer into
                // the stream; reading ToArray inside that block could return a truncated document.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// action要素を開始する(argumentListまで)
        /// </summary>
        public static void StartAction(XmlWriter writer, string name)
        {
            writer.WriteStartElement("action");
            writer.WriteElementString("name", name);
            writer.WriteStartElement("argumentList");
        }

        /// <summary>
        /// action要素を終了する
        /// </summary>
        public static void EndAction(XmlWriter writer)
        {
            // The first call closes argumentList and the second closes action, both opened by
            // StartAction.
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// argument要素を書き込む
        /// </summary>
        public static void WriteArgument(XmlWriter writer, string name, string direction, string relatedStateVariable)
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
        public static void WriteStateVariable(XmlWriter writer, string name, string dataType, bool sendEvents, params string[] allowedValues)
        {
            writer.WriteStartElement("stateVariable");
            // The attribute has to be written before the name and dataType children, while the
            // element's start tag is still open.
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
