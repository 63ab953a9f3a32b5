namespace Ralvirix.Telnezo.Common.DLNA.Notification
{
    using System.Collections.Generic;

    /// <summary>
    /// Internal notify handler interface
    /// </summary>
    internal interface INotificator
    {
        /// <summary>
        /// Gets Notificator Name
        /// </summary>
        string NotificatorName { get; }

        /// <summary>
        /// Initialize
        /// </summary>
        void Initialize();

        /// <summary>
        /// Notify print document to destination(s).
        /// </summary>
        /// <param name="documentId">The identifier of the print document</param>
        /// <param name="destinationList">The list of destination device identifier</param>
        /// <returns>The list of destination device identifier that notified failed</returns>
        List<string> Notify(string documentId, List<string> destinationList);
    }
}
