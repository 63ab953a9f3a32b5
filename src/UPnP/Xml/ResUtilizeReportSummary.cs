/*
 * Writes usage statistics as an indented UTF-8 XML document with a printed section and a delivered
 * section, holding one entry per record in PrintedLog and DeliveredLog. Each record becomes an
 * empty element whose year, month and counts are attributes, and delivered records also carry the
 * device ID.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Ralvirix.Telnezo.Common.DLNA.Logging;

namespace Ralvirix.Telnezo.Common.DLNA.UPnP.Xml
{
    /// <summary>
    /// 利用分析サマリー(応答用)
    /// </summary>
    internal class ResUtilizeReportSummary
    {
        /// <summary>
        /// 印刷の月別集計
        /// </summary>
        public List<LogUtilizeAnalisysPrinted> PrintedLog { get; set; }

        /// <summary>
        /// 配信の月別・送信先別集計
        /// </summary>
        public List<LogUtilizeAnalisysDelivered> DeliveredLog { get; set; }

        /// <summary>
        /// XMLを作成する
        /// </summary>
        /// <returns>利用分析サマリーXML</returns>
        public string TransformText()
        {
            // No BOM is written, so the decoded string starts with the XML declaration rather than
            // a U+FEFF character.
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartElement("UtilizeReportSummary");

                    // 印刷
                    writer.WriteStartElement("PrintedLog");
                    // A null list still yields an empty PrintedLog element; the same holds for
                    // DeliveredLog below, so the document always has both sections.
                    if (PrintedLog != null)
                    {
                        foreach (var printed in PrintedLog)
                        {
                            writer.WriteStartElement("Printed");
                            // XmlConvert keeps numbers independent of the current culture; for
                            // example, month 3 is written as "3" and job counts carry no group
                            // separators.
                            writer.WriteAttributeString("Year", XmlConvert.ToString(printed.PrintedYear));
                            writer.WriteAttributeString("Month", XmlConvert.ToString(printed.PrintedMonth));
                            writer.WriteAttributeString("NumberOfJobs", XmlConvert.ToString(printed.NumberOfJobs));
                            writer.WriteAttributeString("NumberOfPages", XmlConvert.ToString(printed.NumberOfPages));
                            writer.WriteEndElement();
                        }
                    }
                    writer.WriteEndElement();

                    // 配信
                    writer.WriteStartElement("DeliveredLog");
                    if (DeliveredLog != null)
                    {
                        foreach (var delivered in DeliveredLog)
                        {
                            writer.WriteStartElement("Delivered");
                            writer.WriteAttributeString("Year", XmlConvert.ToString(delivered.DeliveredYear));
                            writer.WriteAttributeString("Month", XmlConvert.ToString(delivered.DeliveredMonth));
                            // A null device ID becomes an empty attribute instead of being left
                            // out.
                            writer.WriteAttributeString("DeviceId", delivered.DeliveredDeviceId ?? string.Empty);
                            writer.WriteAttributeString("NumberOfJobs", XmlConvert.ToString(delivered.NumberOfJobs));
                            writer.WriteAttributeString("NumberOfPages", XmlConvert.ToString(delivered.NumberOfPages));
                            writer.WriteEndElement();
                        }
                    }
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }

                // Decoded after the writer is disposed, so the stream holds the flushed output.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
