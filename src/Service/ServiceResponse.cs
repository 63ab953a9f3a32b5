/*
 * Base service reply: Json.NET maps the JSON responseCode field to a string ResponseCode, and
 * derived responses add their own fields.
 */
using Newtonsoft.Json;

namespace Ralvirix.Telnezo.Common.DLNA.Service
{
    /// <summary>サービスレスポンス
    /// </summary>
    public class ServiceResponse
    {
        /// <summary>応答コード
        /// </summary>
        [JsonProperty("responseCode")]
        public string ResponseCode
        {
            get;
            set;
        }
    }
}
