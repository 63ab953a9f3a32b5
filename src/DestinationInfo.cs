namespace Ralvirix.Telnezo.Common.DLNA
{
	/// <summary>TELNEZO connectorからHandoutsへ送信先情報を渡すときに使うクラスです。</summary>
	public class DestinationInfo
	{
		/// <summary>送信先端末を識別するためのID</summary>
		///<example>204</example>
		public uint DestinationId { get; set; }
		
		/// <summary>アプリから送信先端末を識別するための識別子。</summary>
		public string DestinationDeviceId { get; set; }
		/// <summary>送信先端末の名前です。</summary>
		public string DestinationName { get; set; }
	}
}
