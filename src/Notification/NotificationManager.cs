namespace Ralvirix.Telnezo.Common.DLNA.Notification
{
    using System;
    using System.Collections.Generic;
    using Ralvirix.Telnezo.Common.DLNA.Configuration;
    using Ralvirix.Telnezo.Common.DLNA.Logging;
    using Ralvirix.Telnezo.Common.DLNA.Service;

    /// <summary>
    /// Internal notification manager class
    /// </summary>
    internal class NotificationManager
    {
        /// <summary>
        /// Log Category Name
        /// </summary>
        private const string LogCategory = "NotificationManager";

        /// <summary>
        /// Singleton sync
        /// </summary>
        private static volatile object _sync = new object();

        /// <summary>
        /// Singleton
        /// </summary>
        private static NotificationManager _instance;

        /// <summary>
        /// Notificators in the order they are tried
        /// </summary>
        private List<INotificator> _notificators;

        /// <summary>
        /// Internal HandoutsController logger
        /// </summary>
        private HandoutsLogger logger = HandoutsLogger.Instance;

        /// <summary>
        /// Gets the instance of the notification manager
        /// </summary>
        public static NotificationManager Instance
        {
            get
            {
                lock (_sync)
                {
                    if (_instance == null)
                    {
                        _instance = new NotificationManager();
                        _instance.Initialize();
                    }
                    return _instance;
                }
            }
        }

        private NotificationManager()
        {
        }

        /// <summary>
        /// Initialize notificators; the local network is tried before the web service
        /// </summary>
        private void Initialize()
        {
            _notificators = new List<INotificator>() { new LocalNetworkNotificator(), new ApnsNotificator() };
            _notificators.ForEach(n => n.Initialize());
        }

        /// <summary>
        /// Get the devices related to the stored publisher
        /// </summary>
        /// <returns>The list of destination, null if there is no publisher</returns>
        public List<DestinationInfo> GetDestinationList()
        {
            string publisherId;
            using (var config = new HandoutsConfig())
            {
                publisherId = config.PublisherId;
            }

            if (string.IsNullOrEmpty(publisherId))
            {
                return null;
            }

            var service = new NotificationManagerService();
            List<RelatedDeviceInfo> deviceList = service.GetRelatedDeviceList(publisherId);
            if (deviceList == null)
            {
                return null;
            }

            var destinationList = new List<DestinationInfo>();
            foreach (RelatedDeviceInfo device in deviceList)
            {
                destinationList.Add(new DestinationInfo()
                {
                    DestinationId = (uint)(destinationList.Count + 1),
                    DestinationDeviceId = device.DeviceId,
                    DestinationName = device.DeviceName
                });
            }
            return destinationList;
        }

        /// <summary>
        /// Notify print document to destination(s) through each notificator in turn.
        /// </summary>
        /// <param name="documentId">The identifier of the print document</param>
        /// <param name="destinationList">The list of destination device identifier</param>
        /// <returns>The list of destination device identifier that notified failed</returns>
        public List<string> Notify(string documentId, List<string> destinationList)
        {
            List<string> failed = destinationList;
            foreach (INotificator notificator in _notificators)
            {
                if (failed == null || failed.Count == 0)
                {
                    break;
                }

                try
                {
                    failed = notificator.Notify(documentId, failed);
                }
                catch (Exception exp)
                {
                    this.logger.Write(LogLevel.Warn, LogCategory, "Caught exception in " + notificator.NotificatorName + " Notificator", exp, true);
                }
            }
            return failed ?? new List<string>();
        }
    }
}
