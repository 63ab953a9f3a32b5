/*
 * Response model that Json.NET fills from the "deviceList" JSON property, on top of what
 * ServiceResponse carries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ralvirix.Telnezo.Common.DLNA.Service
{
    /// <summary>関連端末リストレスポンス
    /// </summary>
    public class RelatedDeviceListResponse : ServiceResponse
    {
        /// <summary>関連端末リスト
        /// </summary>
        [JsonProperty("deviceList")]
        public List<RelatedDeviceInfo> DeviceList
        {
            get;
            set;
        }
    }
}
