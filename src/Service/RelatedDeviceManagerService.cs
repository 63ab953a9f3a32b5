/*
 * Calls the publisher endpoints of a web API to bind a device. Each call builds its URL with
 * GetServiceUrl from the publisher subsystem, API version 1 and an operation name. Arguments
 * become key/value pairs that GetParameterString encodes. GetPublisherId and the update and remove
 * calls send through PostWebRequest, while the QR method only builds a URL and sends nothing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ralvirix.Telnezo.Common.DLNA.Service
{
    /// <summary>関連端末管理サービスクラス
    /// </summary>
    public class RelatedDeviceManagerService : BaseService
    {
        #region Publisher Method

        /// <summary>バインドする端末のIDを取得する
        /// </summary>
        /// <returns>端末ID</returns>
        public string GetPublisherId()
        {
            string url = this.GetServiceUrl(SUBSYSTEM_PUBLISHER, API_VERSION_1, "publisher-id");
            // The body is null because this endpoint needs no arguments, and the identifier comes
            // back under the "id" key.
            var responseParams = this.PostWebRequest(url, null, true);

            return responseParams["id"];
        }

        /// <summary>バインドするためのQR画像URLを取得する
        /// </summary>
        /// <param name="publisherId">端末ID</param>
        /// <returns>QR画像URL</returns>
        public string GetPublisherQrCodeURL(string publisherId)
        {
            string url = this.GetServiceUrl(SUBSYSTEM_PUBLISHER, API_VERSION_1, "qr");

            List<KeyValuePair<string, string>> postParams = new List<KeyValuePair<string, string>>();
            postParams.Add(new KeyValuePair<string, string>("publisherId", publisherId));
            string postString = GetParameterString(postParams);

            // The QR endpoint is not called here: the encoded publisherId is added as a query
            // string, so the caller gets a URL it can load itself.
            url = string.Format("{0}?{1}", url, postString);

            return url;
        }

        /// <summary>バインド端末情報を更新する
        /// </summary>
        /// <param name="publisherId">端末ID</param>
        /// <param name="publisherAddress">端末IPアドレス</param>
        /// <param name="publisherPort">端末ポート情報</param>
        public void UpdatePublisherInfo(string publisherId, string publisherAddress, string publisherPort)
        {
            List<KeyValuePair<string, string>> postParams = new List<KeyValuePair<string, string>>();
            postParams.Add(new KeyValuePair<string, string>("publisherId", publisherId));
            postParams.Add(new KeyValuePair<string, string>("publisherAddress", publisherAddress));
            postParams.Add(new KeyValuePair<string, string>("publisherPort", publisherPort));

            string url = this.GetServiceUrl(SUBSYSTEM_PUBLISHER, API_VERSION_1, "update");
            string postString = GetParameterString(postParams);
            // The reply is read as a RelatedDeviceListResponse, with ResponseCode chosen by the
            // selector. The method discards the result, so it returns nothing to its caller.
            this.PostWebRequest<RelatedDeviceListResponse>(url, (x) => x.ResponseCode, postString, true);
        }

        /// <summary>バインド端末から削除する
        /// </summary>
        /// <param name="publisherId">バインド端末のID</param>
        /// <param name="deviceIdList">端末IDリスト</param>
        public void RemoveDeviceFromPublisher(string publisherId, List<string> deviceIdList)
        {
            List<KeyValuePair<string, string>> postParams = new List<KeyValuePair<string, string>>();
            postParams.Add(new KeyValuePair<string, string>("publisherId", publisherId));

            // A null or empty list sends only publisherId.
            if (deviceIdList != null)
            {
                foreach (string deviceId in deviceIdList)
                {
                    // The "deviceId" key is repeated, giving one pair per entry in list order, and
                    // duplicate IDs are sent as they stand.
                    postParams.Add(new KeyValuePair<string, string>("deviceId", deviceId));
                }
            }

            string url = this.GetServiceUrl(SUBSYSTEM_PUBLISHER, API_VERSION_1, "remove-device");
            string postString = GetParameterString(postParams);
            this.PostWebRequest<RelatedDeviceListResponse>(url, (x) => x.ResponseCode, postString, true);
        }
        #endregion
    }
}
