/*
 * Holds the outcome of adding a handouts document: a message to show when it fails, and the
 * destination devices that could not be connected to.
 */
using System;
using System.Collections.Generic;

namespace Ralvirix.Telnezo.Common.DLNA
{
    /// <summary>
    /// Handoutsドキュメント追加結果クラス
    /// </summary>
    public class HandoutsAddDocumentResult
    {
        /// <summary>
        /// エラー時なら表示用のメッセージ
        /// </summary>
        public String Message
        {
            get;
            set;
        }

        /// <summary>
        /// 接続に失敗した機種の情報
        /// </summary>
        public List<DestinationInfo> FailedDestinationInfo
        {
            get;
            set;
        }
    }
}
