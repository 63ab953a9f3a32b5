/*
 * Event data for one accepted request. A handler sets Handled to true so the server does not
 * answer the request with 404 once the event returns.
 */
using System;

namespace Ralvirix.Telnezo.Common.DLNA.Http
{
	/// <summary>Httpウェブ要求を受けたときに、イベントハンドラに通知されるイベント情報です。</summary>
	public class HttpRequestEventArgs : EventArgs
	{
		/// <summary>受信したhttpリクエストのコンテキストです。</summary>
		public TelnezoHttpListenerContext ListenerContext { get; private set; }

		/// <summary>REQUEST処理に使ったか、もしくはスルーしたかの状態です。<br />スルーした場合はサーバが404を返し、コネクションを閉じます。</summary>
		public bool Handled { get; set; }

		public HttpRequestEventArgs(TelnezoHttpListenerContext context)
		{
			this.ListenerContext = context;
			this.Handled = false;
		}
	}
}
