using System.Collections.Generic;

namespace Ralvirix.Telnezo.Common.DLNA.ContentsManager
{
    /// <summary>
    /// ブラウザ応答情報
    /// </summary>
    public class BrowseResponse
    {
        /// <summary>
        /// 取得コネクション情報
        /// </summary>
        public List<UPnPContainer> ResultContainer { get; set; }

        /// <summary>
        /// 取得配信ドキュメント情報
        /// </summary>
        public List<UPnPItem> ResultItem { get; set; }

        /// <summary>
        /// 取得件数
        /// </summary>
        public int NumberReturned { get; set; }

        /// <summary>
        /// 検索されたレコード件数
        /// </summary>
        public int TotalMatches { get; set; }

        /// <summary>
        /// システムアップデートID
        /// </summary>
        public string UpdateId { get; set; }
    }
}
