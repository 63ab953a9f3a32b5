namespace Ralvirix.Telnezo.Common.DLNA.Logging
{
	/// <summary>配信の利用分析ログの集計情報を保持するクラスです。</summary>
	public class LogUtilizeAnalisysDelivered
	{
		/// <summary>配信した年</summary>
		public int DeliveredYear { get; set; }
		/// <summary>配信した月</summary>
		public int DeliveredMonth { get; set; }
		/// <summary>配信した送信先端末のID</summary>
		public string DeliveredDeviceId { get; set; }
		/// <summary>配信したプリント物の部数</summary>
		public int NumberOfJobs { get; set; }
		/// <summary>総配信ページ数</summary>
		public int NumberOfPages { get; set; }
		/// <summary>楽観的排他制御のための更新回数</summary>
		public int Optimist { get; set; }
	}
}
