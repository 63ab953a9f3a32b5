using System;
using System.Net;
using System.Net.Sockets;

namespace Ralvirix.Telnezo.Common.DLNA.Utility
{
    /// <summary>
    /// DLNA共通ユーティリティ
    /// </summary>
    internal static class DLNAUtility
    {
        /// <summary>
        /// 空きTCPポートを取得する
        /// </summary>
        /// <returns>ポート番号</returns>
        public static int GetRandomPort()
        {
            // Port 0 lets the OS pick a free port; it is released again at once, so another
            // process could take it before the caller binds it.
            var listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
            try
            {
                return ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// 現在日時(UTC)をHTTP日付形式(RFC 1123)で取得する
        /// </summary>
        /// <returns>日付文字列</returns>
        public static string CurrentUTCString()
        {
            return DateTime.UtcNow.ToString("r");
        }
    }
}
