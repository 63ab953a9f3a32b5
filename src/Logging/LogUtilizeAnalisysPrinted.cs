namespace Ralvirix.Telnezo.Common.DLNA.Logging
{
	/// <summary>印刷の利用分析ログの集計情報を保持するクラスです。</summary>
	public class LogUtilizeAnalisysPrinted
	{
		/// <summary>印刷した年</summary>
		public int PrintedYear { get; set; }
		/// <summary>印刷した月</summary>
		public int PrintedMonth { get; set; }
		/// <summary>印刷したプリント物の部数</summary>
		public int NumberOfJobs { get; set; }
		/// <summary>総印刷ページ数</summary>
		public int NumberOfPages { get; set; }
		/// <summary>楽観的排他制御のための更新回数</summary>
		public int Optimist { get; set; }
	}
}
