/*
 * Serializes lists of containers and items into a DIDL-Lite XML string that uses the dc and upnp
 * namespace prefixes. Create writes containers first and then items, each in list order, and
 * WriteDesc appends each object's desc entries after its other children. The result serves as the
 * Browse Result argument and as the Elements text of the CreateObject request.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Ralvirix.Telnezo.Common.DLNA.ContentsManager;

namespace Ralvirix.Telnezo.Common.DLNA.UPnP.Xml
{
    /// <summary>
    /// DIDL-Lite文書作成
    /// </summary>
    internal static class DidlLite
    {
        /// <summary>
        /// The dc and upnp namespaces are declared once on the root, so title and class elements
        /// written with these URIs reuse those prefixes instead of declaring the namespace on each
        /// element.
        /// </summary>
        private const string NS_DIDL_LITE = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
        private const string NS_DC = "http://purl.org/dc/elements/1.1/";
        private const string NS_UPNP = "urn:schemas-upnp-org:metadata-1-0/upnp/";

        /// <summary>
        /// DIDL-Lite文書を作成する
        /// </summary>
        /// <param name="containers">コンテナ一覧(null可)</param>
        /// <param name="items">アイテム一覧(null可)</param>
        /// <returns>DIDL-Lite文書(XML宣言なし)</returns>
        public static string Create(List<UPnPContainer> containers, List<UPnPItem> items)
        {
            // No XML declaration: the document is embedded, escaped, in SOAP Result and Elements
            // arguments.
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true };
            var builder = new StringBuilder();
            // The writer must be disposed before builder.ToString(), because disposal flushes any
            // buffered output into the StringBuilder.
            using (var writer = XmlWriter.Create(builder, settings))
            {
                writer.WriteStartElement("DIDL-Lite", NS_DIDL_LITE);
                writer.WriteAttributeString("xmlns", "dc", null, NS_DC);
                writer.WriteAttributeString("xmlns", "upnp", null, NS_UPNP);

                if (containers != null)
                {
                    foreach (var container in containers)
                    {
                        writer.WriteStartElement("container");
                        // Null IDs are written as empty attributes, so every container and item
                        // carries both id and parentID.
                        writer.WriteAttributeString("id", container.ContainerId ?? string.Empty);
                        writer.WriteAttributeString("parentID", container.ParentId ?? string.Empty);
                        // XmlConvert formats numbers independently of the current culture; for
                        // example, childCount 3 becomes "3".
                        writer.WriteAttributeString("childCount", XmlConvert.ToString(container.ChildCount));
                        // Booleans are written as "1" or "0", not true or false.
                        writer.WriteAttributeString("restricted", container.IsRestricted ? "1" : "0");
                        writer.WriteAttributeString("searchable", container.IsSearchable ? "1" : "0");
                        writer.WriteElementString("title", NS_DC, container.ContainerName);
                        writer.WriteElementString("class", NS_UPNP, container.ContainerClass);
                        WriteDesc(writer, container.Desc);
                        writer.WriteEndElement();
                    }
                }

                if (items != null)
                {
                    foreach (var item in items)
                    {
                        writer.WriteStartElement("item");
                        writer.WriteAttributeString("id", item.ItemId ?? string.Empty);
                        writer.WriteAttributeString("parentID", item.ParentId ?? string.Empty);
                        writer.WriteAttributeString("restricted", item.IsRestricted ? "1" : "0");
                        writer.WriteElementString("title", NS_DC, item.ItemName);
                        writer.WriteElementString("class", NS_UPNP, item.ItemClass);
                        if (item.Res != null)
                        {
                            foreach (var res in item.Res)
                            {
                                writer.WriteStartElement("res");
                                writer.WriteAttributeString("protocolInfo", res.ProtocolInfo ?? string.Empty);
                                // A size of 0 or below writes no size attribute.
                                if (res.ResourceSize > 0)
                                {
                                    writer.WriteAttributeString("size", XmlConvert.ToString(res.ResourceSize));
                                }
                                // importUri is written only when it is non-empty.
                                if (!string.IsNullOrEmpty(res.ImportUri))
                                {
                                    writer.WriteAttributeString("importUri", res.ImportUri);
                                }
                                // The content URL becomes the element's text and is escaped by the
                                // writer; for example, an & in a query string becomes &amp;.
                                writer.WriteString(res.ContentUrl);
                                writer.WriteEndElement();
                            }
                        }
                        WriteDesc(writer, item.Desc);
                        writer.WriteEndElement();
                    }
                }

                writer.WriteEndElement();
            }

            return builder.ToString();
        }

        /// <summary>
        /// desc要素を書き込む
        /// </summary>
        /// <param name="writer">XMLライター</param>
        /// <param name="descList">説明一覧(null可)</param>
        private static void WriteDesc(XmlWriter writer, List<UPnPDesc> descList)
        {
            if (descList == null)
            {
                return;
            }

            foreach (var desc in descList)
            {
                writer.WriteStartElement("desc");
                // Null id and nameSpace values are written as empty attributes.
                writer.WriteAttributeString("id", desc.DescId ?? string.Empty);
                writer.WriteAttributeString("nameSpace", desc.Namespace ?? string.Empty);
                // A prefix is declared only with its namespace; xmlns:p="" is not allowed in XML 1.0.
                if (!string.IsNullOrEmpty(desc.XmlNamespacePrefix) && !string.IsNullOrEmpty(desc.XmlNamespace))
                {
                    writer.WriteAttributeString("xmlns", desc.XmlNamespacePrefix, null, desc.XmlNamespace);
                }
                // Content is written as escaped text, so any markup in it does not become child
                // elements.
                writer.WriteString(desc.Content);
                writer.WriteEndElement();
            }
        }
    }
}
