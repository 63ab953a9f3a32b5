namespace Ralvirix.Telnezo.Common.DLNA.Logging
{
    /// <summary>
    /// ログレベル
    /// </summary>
    public enum LogLevel
    {
        /// <summary>トレース</summary>
        Trace,
        /// <summary>デバッグ</summary>
        Debug,
        /// <summary>情報</summary>
        Info,
        /// <summary>警告</summary>
        Warn,
        /// <summary>エラー</summary>
        Error
    }
}
