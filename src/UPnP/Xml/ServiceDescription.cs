using System.Collections.Generic;
using System.Xml.Serialization;

namespace Ralvirix.Telnezo.Common.DLNA.UPnP.Xml
{
    /// <summary>
    /// UPnPサービス記述(受信用)
    /// </summary>
    [XmlRoot("scpd", Namespace = ServiceDescription.XML_NAMESPACE)]
    public class ServiceDescription
    {
        /// <summary>
        /// サービス記述の名前空間
        /// </summary>
        internal const string XML_NAMESPACE = "urn:schemas-upnp-org:service-1-0";

        /// <summary>
        /// アクション一覧
        /// </summary>
        [XmlArray("actionList")]
        [XmlArrayItem("action")]
        public List<Action> ActionList { get; set; }

        /// <summary>
        /// アクション情報クラス
        /// </summary>
        [XmlType(Namespace = ServiceDescription.XML_NAMESPACE)]
        public class Action
        {
            /// <summary>
            /// アクション名
            /// </summary>
            [XmlElement("name")]
            public string ActionName { get; set; }
        }
    }
}
