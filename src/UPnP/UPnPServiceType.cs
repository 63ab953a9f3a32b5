#region Using Directives


#endregion

namespace Ralvirix.Telnezo.Common.DLNA.UPnP {
    #region UPnP 服务类型枚举

    /// <summary>UPnP 服务类型枚举</summary>
    public enum UPnPServiceType {
        /// <summary>ContentDirectory 服务类型,版本1.0</summary>
        ContentDirectoryV1,
        /// <summary>ConnectionManager 服务类型,版本1.0</summary>
        ConnectionManagerV1,
        /// <summary>未知</summary>
        Unknown
    }

    #endregion
}
