using System;
using System.Collections.Generic;
using System.Text;

namespace Ralvirix.Telnezo.Common.DLNA.UPnP
{
    /// <summary>
    /// SSDPメッセージ解析・作成
    /// </summary>
    internal static class SSDPHelper
    {
        /// <summary>
        /// コマンド種別のキー
        /// </summary>
        private const string KEY_COMMAND_TYPE = "CommandType";

        /// <summary>
        /// SSDPメッセージを解析する
        /// </summary>
        /// <param name="message">受信メッセージ</param>
        /// <returns>ヘッダ情報(キーは大文字、開始行の先頭語は "CommandType")</returns>
        public static Dictionary<string, string> ParseSSDPMessage(string message)
        {
            var headers = new Dictionary<string, string>();
            var lines = (message ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

            // The key is always present, so callers can index it even for an empty message.
            var startLine = lines[0].Trim();
            var space = startLine.IndexOf(' ');
            headers[KEY_COMMAND_TYPE] = space < 0 ? startLine : startLine.Substring(0, space);

            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                // ヘッダ終端
                if (line.Trim().Length == 0)
                {
                    break;
                }

                var colon = line.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }

                // Split at the first colon only, so values such as "http://host:port/" stay whole.
                var name = line.Substring(0, colon).Trim().ToUpperInvariant();
                headers[name] = line.Substring(colon + 1).Trim();
            }

            return headers;
        }

        /// <summary>
        /// SSDPメッセージを作成する
        /// </summary>
        /// <param name="startLine">開始行</param>
        /// <param name="headers">ヘッダ情報</param>
        /// <returns>SSDPメッセージ</returns>
        public static string CreateSSDPMessage(string startLine, Dictionary<string, string> headers)
        {
            var builder = new StringBuilder();
            builder.Append(startLine).Append("\r\n");
            foreach (var header in headers)
            {
                // An empty value is written as "EXT:" with no trailing space.
                builder.Append(header.Key).Append(':');
                if (!string.IsNullOrEmpty(header.Value))
                {
                    builder.Append(' ').Append(header.Value);
                }
                builder.Append("\r\n");
            }
            builder.Append("\r\n");

            return builder.ToString();
        }
    }
}
