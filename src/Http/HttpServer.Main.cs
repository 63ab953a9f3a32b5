/*
 * Runs the HTTP listener on a background thread. Start creates a listener on the context's
 * published port and a thread that polls for connections. Each accepted request is raised through
 * RequestReceived, and a request left unhandled gets an empty 404. Stop clears the alive flag,
 * stops the listener and aborts the thread. Start does nothing while a thread exists, and Stop
 * resets the fields so Start can run again.
 */
using System;
using System.Threading;
using Ralvirix.Telnezo.Common.DLNA.Context;
using Ralvirix.Telnezo.Common.DLNA.Exceptions;
using Ralvirix.Telnezo.Common.DLNA.Logging;
using System.Text;
using System.Net;


namespace Ralvirix.Telnezo.Common.DLNA.Http
{
	internal partial class HttpServer
	{
		private const string LogCategory = "HttpServer";
		/// <summary>ロガーのインスタンスです。</summary>
		private HandoutsLogger logger = HandoutsLogger.Instance;

		/// <summary>受信の待受を開始するメソッドです。あとから<see cref="Stop">Stop</see>メソッドを呼び出して、処理を停止します。</summary>
		public void Start()
		{
			this.logger.Write(LogLevel.Trace, LogCategory, "Start Begin");

			try
			{
				if (this._serverThread == null)
				{
					// The flag is set before the thread starts so that the loop does not exit
					// immediately.
					this._isAlive = true;
					this._listener = this.CreateListener();
					this._listener.Start();
					this.logger.Write(LogLevel.Info, LogCategory, "HttpServer is Started. Local end point: {0}", _listener.LocalEndPoint);

					this._serverThread = new Thread(this.RunServerThread);
					this._serverThread.Start();
				}
			}
			catch (Exception ex)
			{
				// Any failure here is wrapped in HandoutsException with the start error code.
				throw new HandoutsException(Constants.ERROR_CODE_HTTPSERVER_START, "HttpServer Start", ex);
			}
			this.logger.Write(LogLevel.Trace, LogCategory, "Start End");
		}

		/// <summary>httpリスナの受信スレッドを終了させるメソッドです。</summary>
		public void Stop()
		{
			this.logger.Write(LogLevel.Trace, LogCategory, "Stop Begin");
			this._isAlive = false;
			try
			{
				if (this._listener != null)
				{
					this._listener.Stop();
					this._listener = null;
				}
				if (this._serverThread != null)
				{
					this._serverThread.Abort();
					this._serverThread = null;
				}
				this.logger.Write(LogLevel.Info, LogCategory, "HttpServer is Stopped.");
			}
			catch (Exception ex)
			{
				throw new HandoutsException(Constants.ERROR_CODE_HTTPSERVER_STOP, "HttpServer Stop", ex);
			}
			this.logger.Write(LogLevel.Trace, LogCategory, "Stop End");
		}

		/// <summary>httpリスナを初期化して作成するメソッドです。</summary>
		private TelnezoHttpListener CreateListener()
		{
			RDLNAContext ctx = RDLNAContext.CurrentContext;
			// Binds on every local address. PublishedPort must hold a valid port at this point, or
			// the IPEndPoint constructor throws.
			return new TelnezoHttpListener(new IPEndPoint(IPAddress.Any, ctx.PublishedPort));
		}

		/// <summary>http受信の待受スレッドのコールバックメソッドです。</summary>
		private void RunServerThread()
		{
			this.logger.Write(LogLevel.Trace, LogCategory, "Server Thread Start");
			while (this._isAlive)
			{
				try
				{
					// Polls every 10 ms instead of blocking, so a cleared alive flag is noticed
					// between connections.
					if (!this._listener.Pending())
					{
						//待受新規コネクションなし
						Thread.Sleep(10);
						continue;
					}
					TelnezoHttpListenerContext lsnrContext = this._listener.AcceptClient();
					//イベント情報の作成
					HttpRequestEventArgs e = new HttpRequestEventArgs(lsnrContext);
					this.logger.Write(LogLevel.Debug, LogCategory, "Request Accepted: {0} {1}, {2}, {3} chars.", new object[]
					{
						lsnrContext.Request.HttpMethod,
						lsnrContext.Request.Path,
						lsnrContext.Request.HttpVersion,
						lsnrContext.Request.RequestBody.Length
					});
					try
					{
						if (this.RequestReceived != null)
						{
							this.RequestReceived(this, e);
						}
					}
					finally
					{
						// The finally block sends the 404 even when a handler throws, as long as
						// the request was not marked handled.
						if (!e.Handled)
						{
							this.WriteUnhandledRequest(lsnrContext);
						}
					}
				}
				catch (ThreadAbortException)
				{
					this.logger.Write(LogLevel.Debug, LogCategory, "Server Thread Aborted.");
					// Rethrown after logging so that the abort ends the thread.
					throw;
				}
				catch (Exception e)
				{
					// Any other exception is logged and the loop keeps serving.
					this.logger.Write(LogLevel.Warn, LogCategory, "Caught exception in HttpServer", e, true);
					continue;
				}
			}
			this.logger.Write(LogLevel.Trace, LogCategory, "Server Thread End");
		}

		/// <summary>サポートしていないhttpリクエストを受けたときに、サーバが404を返すためのハンドラです。</summary>
		private void WriteUnhandledRequest(TelnezoHttpListenerContext context)
		{
			logger.Write(LogLevel.Warn, LogCategory, " -> Request is unhandled in HttpServer: {0}", context.Request.Path);

			TelnezoHttpResponse response = context.Response;

			response.StatusCode = HttpStatusCode.NotFound;
			response.ContentType = "text/plain";
			response.ContentLength = 0L;
			response.ContentEncoding = Encoding.UTF8;
			response.KeepAlive = true;

			RDLNAContext acontext = RDLNAContext.CurrentContext;

			//サーバ情報を付け加える
			var headerCollection = response.Headers;
			// Adds the server description from the shared context as the Server header.
			headerCollection.Add(new System.Collections.Generic.KeyValuePair<string, string>("Server", acontext.ServerName));
			headerCollection.Add(new System.Collections.Generic.KeyValuePair<string, string>("Pragma", "no-cache"));

			response.Close();
		}
	}
}
