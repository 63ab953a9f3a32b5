/*
 * Holds the state shared with the listener loop: the listener, its thread, the alive flag and the
 * request event.
 */
using System;
using System.Drawing.Imaging;
using System.Threading;
using Ralvirix.Telnezo.Common.DLNA.Context;
using Ralvirix.Telnezo.Common.DLNA.Exceptions;
using Ralvirix.Telnezo.Common.DLNA.Logging;

namespace Ralvirix.Telnezo.Common.DLNA.Http
{
	/// <summary>httpリスナです。受信したリクエストをイベントで通知し、処理されなかったリクエストには404を返します。</summary>
	internal partial class HttpServer
	{
		private const string CONTENT_TYPE = "text/plain; charset=\"utf-8\" ";

		/// <summary>httpリスナの待受プレフィックスのフォーマット文字列です。</summary>
		private const string LISTENER_PREFIX = "http://*:{0}/";

		/// <summary>httpリスナです。</summary>
		private TelnezoHttpListener _listener;

		/// <summary>http受信待受スレッドです。</summary>
		private Thread _serverThread;
		
		/// <summary>サーバの寿命ステートです。</summary>
		private bool _isAlive;

		/// <summary>
		/// Raised on the listener thread for each accepted request; a handler must set Handled on
		/// the event data to prevent the 404 reply.
		/// </summary>
		public event EventHandler<HttpRequestEventArgs> RequestReceived;
	}
}
