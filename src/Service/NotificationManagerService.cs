/*
 * Calls the notification subsystem of the web API through BaseService. Each method builds form
 * parameters, posts them to a versioned endpoint, and returns one list from the typed reply.
 * Because the response code check stays enabled, a non-OK reply surfaces as WebAPIException from
 * the base class.
 */
using System.Collections.Generic;
using Ralvirix.Telnezo.Common.DLNA.ContentsManager;
using Newtonsoft.Json;

namespace Ralvirix.Telnezo.Common.DLNA.Service
{
    public class NotificationManagerService : BaseService
    {
        public List<string> NotifyAllDevice(string publisherId,
            string documentId, string title,
            int numberOfPages, string documentInfo, List<string> destination)
        {
            string documentUrl;
            // The contents manager is used only to resolve the document path and is disposed
            // before the network call.
            using (var handoutsContentsManager = new HandoutsContentsManager())
            {
                documentUrl = handoutsContentsManager.GetDocumentPath(documentId);
            }

            var param = new List<KeyValuePair<string, string>>();
            param.Add(new KeyValuePair<string, string>("publisherId", publisherId));
            param.Add(new KeyValuePair<string, string>("documentId", documentId));
            param.Add(new KeyValuePair<string, string>("title", title));
            param.Add(new KeyValuePair<string, string>("numberOfPages", numberOfPages.ToString()));
            param.Add(new KeyValuePair<string, string>("documentUrl", documentUrl));
            param.Add(new KeyValuePair<string, string>("documentInfo", documentInfo));

            // Each destination adds another "destination" pair, so three targets send that key
            // three times in the body.
            if (destination != null)
            {
                destination.ForEach(d =>
                {
                    param.Add(new KeyValuePair<string, string>("destination", d));
                });
            }

            var url = GetServiceUrl(SUBSYSTEM_NOTIFICATION, API_VERSION_1, "notify-device");
            var requestBody = GetParameterString(param);

            var response = PostWebRequest<FailedDeviceIdListResponse>(
                url,
                x => x.ResponseCode,
                requestBody);

            if(response == null)
            {
                return null;
            }

            // Returns the ids of devices the server reports as not notified.
            return response.FailedDeviceIdList;
        }

        public List<RelatedDeviceInfo> GetRelatedDeviceList(string publisherId)
        {
            var param = new List<KeyValuePair<string, string>>();
            param.Add(new KeyValuePair<string, string>("publisherId", publisherId));

            var url = GetServiceUrl(SUBSYSTEM_NOTIFICATION, API_VERSION_1, "related-device");
            var requestBody = GetParameterString(param);

            var response = PostWebRequest<RelatedDeviceListResponse>(
                url,
                x => x.ResponseCode,
                requestBody);

            if (response == null)
            {
                return null;
            }

            return response.DeviceList;
        }
    }
    /// <summary>
    /// Maps one entry of the related-device reply, with JSON keys in lower camel case.
    /// </summary>
    public class RelatedDeviceInfo
    {
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("deviceName")]
        public string DeviceName { get; set; }
    }
}
