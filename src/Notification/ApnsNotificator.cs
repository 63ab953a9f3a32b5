namespace Ralvirix.Telnezo.Common.DLNA.Notification
{
    using System;
    using System.Collections.Generic;
    using Ralvirix.Telnezo.Common.DLNA.ContentsManager;
    using Ralvirix.Telnezo.Common.DLNA.Service;

    /// <summary>
    /// Internal HandoutsController notify handler class
    /// </summary>
    internal class ApnsNotificator : INotificator
    {
        public string NotificatorName
        {
            get { return "APNS"; }
        }

        /// <summary>
        /// Initialize
        /// </summary>
        public void Initialize()
        {
        }

        /// <summary>
        /// Notify print document to destination(s).
        /// </summary>
        /// <param name="documentId">The identifier of the print document</param>
        /// <param name="destinationList">The list of destination device identifier</param>
        /// <returns>The list of destination device identifier</returns>
        public List<string> Notify(string documentId, List<string> destinationList)
        {
            // The returned list holds the destinations that were not notified, not the ones that
            // succeeded.
            var notifyService = new NotificationManagerService();
            var context = Ralvirix.Telnezo.Common.DLNA.Context.RDLNAContext.CurrentContext;

            string publisherId = null;
            // The config object is disposed as soon as the publisher id has been read.
            using (var config = new Ralvirix.Telnezo.Common.DLNA.Configuration.HandoutsConfig())
            {
                publisherId = config.PublisherId;
            }

            // Without a publisher id nothing is sent, and the whole input list comes back as not
            // notified.
            if (string.IsNullOrEmpty(publisherId))
            {
                return destinationList;
            }

            var deviceManager = new RelatedDeviceManagerService();
            // The publisher's host address and port are recorded before the document lookup. This
            // happens even when no document is found afterwards.
            deviceManager.UpdatePublisherInfo(publisherId, context.HostIPAddress, context.PublishedPort.ToString());

            UPnPContainer container = null;
            string documentInfoContent = null;
            using (var contentManager = new HandoutsContentsManager())
            {
                // get document information
                container = contentManager.GetPrintDocument(documentId, string.Empty);
                if (container != null && container.Desc != null)
                {
                    UPnPDesc documentInfo = container.Desc.Find(delegate(UPnPDesc d) { return string.Equals(d.DescId, "DocumentInfo"); });
                    // A missing DocumentInfo entry gives an empty string. A container with no Desc
                    // at all leaves the value null.
                    documentInfoContent = documentInfo == null ? string.Empty : documentInfo.Content;
                }
            }

            // no print document to notify: every destination failed
            if (container == null)
            {
                return destinationList;
            }

            // notify for publisher ID
            return notifyService.NotifyAllDevice(publisherId, documentId, container.ContainerName, container.ChildCount, documentInfoContent, destinationList);
        }
    }
}
