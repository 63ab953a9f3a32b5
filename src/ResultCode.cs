namespace Ralvirix.Telnezo.Common.DLNA
{
    /// <summary>
    /// Handoutsの処理結果コード
    /// </summary>
    public enum ResultCode
    {
        /// <summary>設定ネットワークエラー</summary>
        WebAPIConnectionError = Constants.ERROR_CODE_CONFIG_NETWORK,

        /// <summary>設定不明エラー</summary>
        OtherUnknownError = Constants.ERROR_CODE_CONFIG_UNKNOWN
    }
}
