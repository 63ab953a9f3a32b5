/*
 * Writes log lines shaped as "[level] category: message" through one shared instance. Levels below
 * Info go to Trace, while Info, Warn and Error go to the Windows event log under a fixed source,
 * falling back to Trace if that write throws. The two Write overloads only build the message text,
 * one through string.Format and one by appending an exception, and both then pass it to
 * WriteEntry.
 */
namespace Ralvirix.Telnezo.Common.DLNA.Logging
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Handouts共通ロガー。Info以上はイベントログへ、それ未満はトレースへ出力する。
    /// </summary>
    internal class HandoutsLogger
    {
        /// <summary>
        /// イベントログのソース名
        /// </summary>
        private const string EventSource = "RALVIRIX TELNEZO Handouts";

        /// <summary>
        /// Signleton
        /// </summary>
        private static readonly HandoutsLogger _instance = new HandoutsLogger();

        /// <summary>
        /// ロガーのインスタンスを取得する
        /// </summary>
        public static HandoutsLogger Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The private constructor leaves Instance as the only way to get a logger.
        /// </summary>
        private HandoutsLogger()
        {
        }

        /// <summary>
        /// 書式付きメッセージを出力する
        /// </summary>
        /// <param name="level">ログレベル</param>
        /// <param name="category">カテゴリ</param>
        /// <param name="format">書式</param>
        /// <param name="args">引数</param>
        public void Write(LogLevel level, string category, string format, params object[] args)
        {
            // Without arguments the text is used as it is, so braces in a plain message cannot
            // make string.Format throw.
            string message = (args == null || args.Length == 0) ? format : string.Format(format, args);
            WriteEntry(level, category, message);
        }

        /// <summary>
        /// 例外付きメッセージを出力する
        /// </summary>
        /// <param name="level">ログレベル</param>
        /// <param name="category">カテゴリ</param>
        /// <param name="message">メッセージ</param>
        /// <param name="exception">例外</param>
        /// <param name="stackTrace">スタックトレースを出力する場合はtrue</param>
        public void Write(LogLevel level, string category, string message, Exception exception, bool stackTrace)
        {
            if (exception != null)
            {
                // When stackTrace is true, Exception.ToString adds the type and stack trace;
                // otherwise only the exception message is appended on a new line.
                message += Environment.NewLine + (stackTrace ? exception.ToString() : exception.Message);
            }
            WriteEntry(level, category, message);
        }

        /// <summary>
        /// ログを書き込む
        /// </summary>
        private void WriteEntry(LogLevel level, string category, string message)
        {
            string entry = string.Format("[{0}] {1}: {2}", level, category, message);

            // LogLevel is declared in the order Trace, Debug, Info, Warn, Error, so only Trace and
            // Debug take this branch.
            if (level < LogLevel.Info)
            {
                Trace.WriteLine(entry);
                return;
            }

            // Info stays Information, while Warn and Error map to their matching entry types.
            EventLogEntryType type = EventLogEntryType.Information;
            if (level == LogLevel.Warn)
            {
                type = EventLogEntryType.Warning;
            }
            else if (level == LogLevel.Error)
            {
                type = EventLogEntryType.Error;
            }

            // ログ出力の失敗で呼び出し元の処理を止めない
            try
            {
                EventLog.WriteEntry(EventSource, entry, type);
            }
            catch (Exception)
            {
                Trace.WriteLine(entry);
            }
        }
    }
}
