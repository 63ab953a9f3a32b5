using System.Collections.Generic;
using System.Xml.Serialization;

namespace Ralvirix.Telnezo.Common.DLNA.UPnP.Xml
{
    /// <summary>
    /// UPnPデバイス記述(受信用)
    /// </summary>
    [XmlRoot("root", Namespace = DeviceDescription.XML_NAMESPACE)]
    public class DeviceDescription
    {
        /// <summary>
        /// デバイス記述の名前空間
        /// </summary>
        internal const string XML_NAMESPACE = "urn:schemas-upnp-org:device-1-0";

        /// <summary>
        /// ベースURL
        /// </summary>
        [XmlElement("URLBase")]
        public string URLBase { get; set; }

        /// <summary>
        /// デバイス情報
        /// </summary>
        [XmlElement("device")]
        public Device DeviceInfo { get; set; }

        /// <summary>
        /// デバイス情報クラス
        /// </summary>
        [XmlType(Namespace = DeviceDescription.XML_NAMESPACE)]
        public class Device
        {
            /// <summary>
            /// デバイスタイプ
            /// </summary>
            [XmlElement("deviceType")]
            public string DeviceType { get; set; }

            /// <summary>
            /// 固有デバイス名(uuid:...)
            /// </summary>
            [XmlElement("UDN")]
            public string UDN { get; set; }

            /// <summary>
            /// サービス一覧
            /// </summary>
            [XmlArray("serviceList")]
            [XmlArrayItem("service")]
            public List<Service> ServiceList { get; set; }
        }

        /// <summary>
        /// サービス情報クラス
        /// </summary>
        [XmlType(Namespace = DeviceDescription.XML_NAMESPACE)]
        public class Service
        {
            /// <summary>
            /// サービスタイプ
            /// </summary>
            [XmlElement("serviceType")]
            public string ServiceType { get; set; }

            /// <summary>
            /// サービスID
            /// </summary>
            [XmlElement("serviceId")]
            public string ServiceId { get; set; }

            /// <summary>
            /// サービス記述URL
            /// </summary>
            [XmlElement("SCPDURL")]
            public string SCPDURL { get; set; }

            /// <summary>
            /// 操作URL
            /// </summary>
            [XmlElement("controlURL")]
            public string ControlURL { get; set; }

            /// <summary>
            /// 変更通知URL
            /// </summary>
            [XmlElement("eventSubURL")]
            public string EventSubURL { get; set; }
        }
    }
}
