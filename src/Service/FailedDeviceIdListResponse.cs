/*
 * Holds the JSON failedDeviceIdList array of device IDs, plus the inherited responseCode, when
 * Json.NET deserializes a reply.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ralvirix.Telnezo.Common.DLNA.Service
{
    /// <summary>通知失敗端末IDリストレスポンス
    /// </summary>
    public class FailedDeviceIdListResponse : ServiceResponse
    {
        /// <summary>通知に失敗した端末IDリスト
        /// </summary>
        [JsonProperty("failedDeviceIdList")]
        public List<string> FailedDeviceIdList
        {
            get;
            set;
        }
    }
}
