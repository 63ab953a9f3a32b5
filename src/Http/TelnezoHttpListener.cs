using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ralvirix.Telnezo.Common.DLNA.Exceptions;

namespace Ralvirix.Telnezo.Common.DLNA.Http
{
    /// <summary>
    /// HTTP Listener クラス(TcpListener上でHTTPリクエストを1件ずつ受信する)
    /// </summary>
    internal class TelnezoHttpListener
    {
        /// <summary>
        /// 受信タイムアウト(ミリ秒)
        /// </summary>
        private const int RECEIVE_TIMEOUT = 5000;

        private TcpListener _listener;

        /// <summary>
        /// 待受エンドポイントを取得する
        /// </summary>
        public EndPoint LocalEndPoint
        {
            get { return _listener.LocalEndpoint; }
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="endPoint">待受エンドポイント</param>
        public TelnezoHttpListener(IPEndPoint endPoint)
        {
            _listener = new TcpListener(endPoint);
        }

        /// <summary>
        /// 待受を開始する
        /// </summary>
        public void Start()
        {
            _listener.Start();
        }

        /// <summary>
        /// 待受を停止する
        /// </summary>
        public void Stop()
        {
            _listener.Stop();
        }

        /// <summary>
        /// 接続待ちのクライアントがあるか
        /// </summary>
        /// <returns>接続待ちがあればtrue</returns>
        public bool Pending()
        {
            return _listener.Pending();
        }

        /// <summary>
        /// クライアントを受け付け、HTTPリクエストを1件読み込む
        /// </summary>
        /// <returns>リクエスト・レスポンスのコンテキスト</returns>
        public TelnezoHttpListenerContext AcceptClient()
        {
            TcpClient client = _listener.AcceptTcpClient();
            // A client that stops sending makes Read throw after the timeout instead of blocking
            // the server thread for good.
            client.ReceiveTimeout = RECEIVE_TIMEOUT;

            TelnezoHttpRequest request;
            try
            {
                request = ReadRequest(client.GetStream());
            }
            catch
            {
                client.Close();
                throw;
            }

            var context = new TelnezoHttpListenerContext();
            context.Request = request;
            context.Response = new TelnezoHttpResponse(client);
            return context;
        }

        /// <summary>
        /// HTTPリクエストを読み込む
        /// </summary>
        /// <param name="stream">ネットワークストリーム</param>
        /// <returns>HTTPリクエスト</returns>
        private static TelnezoHttpRequest ReadRequest(NetworkStream stream)
        {
            // Bytes are read in blocks until the blank line; anything after it in the last block
            // is already the start of the body.
            var received = new MemoryStream();
            var block = new byte[4096];
            int headerEnd = -1;
            while (headerEnd < 0)
            {
                int count = stream.Read(block, 0, block.Length);
                if (count <= 0)
                {
                    throw new TelnezoHttpListenerException();
                }
                int searchFrom = (int)Math.Max(0, received.Length - 3);
                received.Write(block, 0, count);
                headerEnd = FindHeaderEnd(received.GetBuffer(), searchFrom, (int)received.Length);
            }

            byte[] data = received.GetBuffer();
            int dataLength = (int)received.Length;
            var lines = Encoding.UTF8.GetString(data, 0, headerEnd).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

            // リクエストライン: METHOD SP request-target SP HTTP-version
            var requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3
                || requestLine[0].Length == 0
                || requestLine[1].Length == 0
                || !requestLine[2].StartsWith("HTTP/", StringComparison.Ordinal))
            {
                throw new TelnezoHttpListenerException();
            }

            var request = new TelnezoHttpRequest();
            request.HttpMethod = requestLine[0];
            var query = requestLine[1].IndexOf('?');
            request.Path = query < 0 ? requestLine[1] : requestLine[1].Substring(0, query);
            request.HttpVersion = requestLine[2];
            request.Headers = new List<KeyValuePair<string, string>>();

            long contentLength = 0;
            for (int i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }
                var name = lines[i].Substring(0, colon).Trim();
                var value = lines[i].Substring(colon + 1).Trim();
                request.Headers.Add(new KeyValuePair<string, string>(name, value));

                if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    if (!long.TryParse(value, out contentLength))
                    {
                        throw new TelnezoHttpListenerException();
                    }
                }
            }

            // ボディ読み込み(Content-Length分)
            var body = new byte[contentLength];
            int filled = Math.Min(dataLength - headerEnd, body.Length);
            Buffer.BlockCopy(data, headerEnd, body, 0, filled);
            while (filled < body.Length)
            {
                int count = stream.Read(body, filled, body.Length - filled);
                if (count <= 0)
                {
                    // The client closed before sending the whole body.
                    throw new TelnezoHttpListenerException();
                }
                filled += count;
            }
            request.RequestBody = Encoding.UTF8.GetString(body);

            return request;
        }

        /// <summary>
        /// ヘッダ終端(空行)の次の位置を探す
        /// </summary>
        /// <param name="data">受信データ</param>
        /// <param name="start">検索開始位置</param>
        /// <param name="length">受信データ長</param>
        /// <returns>ボディ開始位置、見つからなければ -1</returns>
        private static int FindHeaderEnd(byte[] data, int start, int length)
        {
            // A line feed followed by an optional carriage return and another line feed ends the
            // headers, so bare LF line endings are accepted too.
            for (int i = start; i < length; i++)
            {
                if (data[i] != '\n')
                {
                    continue;
                }
                if (i + 1 < length && data[i + 1] == '\n')
                {
                    return i + 2;
                }
                if (i + 2 < length && data[i + 1] == '\r' && data[i + 2] == '\n')
                {
                    return i + 3;
                }
            }
            return -1;
        }
    }
}
