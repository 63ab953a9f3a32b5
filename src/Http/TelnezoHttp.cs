using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace Ralvirix.Telnezo.Common.DLNA.Http
{
    /// <summary>
    /// HTTP Listener より渡されるデータクラス
    /// </summary>
    public class TelnezoHttpListenerContext
    {
        /// <summary>
        /// HTTP Request を取得する
        /// </summary>
        public TelnezoHttpRequest Request { get; internal set; }

        /// <summary>
        /// HTTP Response を取得する
        /// </summary>
        public TelnezoHttpResponse Response { get; internal set; }

        /// <summary>
        /// constructor
        /// </summary>
        public TelnezoHttpListenerContext()
        {
        }
    }

    /// <summary>
    /// HTTP Request クラス
    /// </summary>
    public class TelnezoHttpRequest
    {
        /// <summary>
        /// HttpMethod を取得する
        /// </summary>
        public string HttpMethod { get; internal set; }

        /// <summary>
        /// HttpVersion を取得する
        /// </summary>
        public string HttpVersion { get; internal set; }

        /// <summary>
        /// Http Header の情報を取得する
        /// </summary>
        public List<KeyValuePair<string, string>> Headers { get; internal set; }

        /// <summary>
        /// Http Body の情報を取得する
        /// </summary>
        public string RequestBody { get; internal set; }

        /// <summary>
        /// http path を取得する
        /// </summary>
        public string Path { get; internal set; }

        /// <summary>
        /// constructor
        /// </summary>
        public TelnezoHttpRequest()
        {
        }
    }

    /// <summary>
    /// HTTP Response クラス
    /// </summary>
    public class TelnezoHttpResponse
    {
        private TcpClient _client = null;

        private Stream _outputBuffer;

        /// <summary>
        /// Status Code を取得/設定する
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// ContentEncoding を取得/設定する
        /// </summary>
        public Encoding ContentEncoding { get; set; }

        /// <summary>
        /// ContentLength を取得/設定する
        /// </summary>
        public long ContentLength { get; set; }

        /// <summary>
        /// ContentType を取得/設定する
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// Headers を取得する
        /// </summary>
        public List<KeyValuePair<string, string>> Headers { get; private set; }

        /// <summary>
        /// KeepAlive を取得する
        /// </summary>
        public bool KeepAlive { get; set; }

        /// <summary>
        /// RemoteEndPoint を取得する
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; set; }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="client">TcpClient</param>
        internal TelnezoHttpResponse(TcpClient client)
        {
            _client = client;
            // This is null if the socket endpoint is not an IPEndPoint.
            RemoteEndPoint = client.Client.RemoteEndPoint as IPEndPoint;
            // The body is buffered in memory so Content-Length and headers can be written before
            // it on Close.
            _outputBuffer = new MemoryStream();

            //
            // デフォルト設定
            //
            StatusCode = HttpStatusCode.OK;
            ContentType = "text/plain";
            ContentEncoding = Encoding.UTF8;
            Headers = new List<KeyValuePair<string, string>>();
            KeepAlive = true;
        }

        /// <summary>
        /// Http Response にヘッダを追加する
        /// </summary>
        /// <param name="headerName">ヘッダ名</param>
        /// <param name="headerValue">ヘッダ値</param>
        public void AddHeader(string headerName, string headerValue)
        {
            Headers.Add(new KeyValuePair<string, string>(headerName, headerValue));
        }

        /// <summary>
        /// Http Body に文字列を書き込む
        /// </summary>
        /// <param name="data">文字列</param>
        public void Write(string data)
        {
            // Text is encoded with ContentEncoding, which may differ from the UTF-8 charset named
            // in the Content-Type header.
            byte[] byteData = ContentEncoding.GetBytes(data);
            Write(byteData);
        }

        /// <summary>
        /// Http Body に 配列を書き込む
        /// </summary>
        /// <param name="data">配列</param>
        public void Write(byte[] data)
        {
            // Writing to the body does not change ContentLength; callers must set it to match the
            // bytes written.
            _outputBuffer.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Http Response を完了させる
        /// </summary>
        public void Close()
        {
            //
            // Response 書き込み
            //
            WriteHttpResponse();

            //
            // Client クライアント閉じる
            //
            _client.Close();
        }

        /// <summary>
        /// Response を書き込む
        /// </summary>
        private void WriteHttpResponse()
        {
            //
            // RFC:2616 に従い Response を組み立てる
            //
            using (BinaryWriter responseWriter = new BinaryWriter(_client.GetStream(), Encoding.UTF8))
            {
                // StatusLine の書き込み
                WriteResponseLine(responseWriter);

                // Http Response ヘッダ書き込み
                WriteResponseHeader(responseWriter);

                // Http Response ボディ書き込み
                WriteResponseBody(responseWriter);

                //
                // ストリーム フラッシュ・クローズ
                //
                responseWriter.Flush();
                // Closing the writer also closes the client network stream, before the client
                // itself is closed.
                responseWriter.Close();
            }
        }

        /// <summary>
        /// Http Response レスポンスラインを書き込む
        /// </summary>
        /// <param name="responseWriter">BinaryWriterC</param>
        private void WriteResponseLine(BinaryWriter responseWriter)
        {
            string httpVersion = "HTTP/1.1";
            int statusCode = (int)StatusCode;
            Regex regex = new Regex("(?<word>[A-Z]+)");
            // The reason phrase comes from the enum name with a space before each run of capitals,
            // so NotFound becomes "Not Found" and OK stays "OK".
            string reasonPhrase = regex.Replace(StatusCode.ToString(), " ${word}").Trim();

            string line = string.Format("{0} {1} {2}\r\n", httpVersion, statusCode, reasonPhrase);
            responseWriter.Write(Encoding.UTF8.GetBytes(line));
        }

        /// <summary>
        /// Http Response ヘッダ情報を書き込む
        /// </summary>
        /// <param name="responseWriter">BinaryWriterC</param>
        private void WriteResponseHeader(BinaryWriter responseWriter)
        {
            string headerLine;

            //
            // Date (ユーザー定義してない場合Date追加)
            //
            if (!Headers.Exists(x => x.Key.ToLower().Equals("date")))
            {
                // The header-name match ignores case, so a caller-supplied Date of any casing
                // replaces this one.
                headerLine = string.Format("Date: {0}\r\n", Ralvirix.Telnezo.Common.DLNA.Utility.DLNAUtility.CurrentUTCString());
                responseWriter.Write(Encoding.UTF8.GetBytes(headerLine));
            }

            //
            // ContentType
            //
            if (Headers.Exists(x => x.Key.ToLower().Equals("content-type")))
            {
                //
                //ユーザー定義している場合ContentType削除
                //
                Headers.Remove(Headers.First(x => x.Key.ToLower().Equals("content-type")));
            }

            //
            // Content type: 書き込み
            //
            if (ContentType.StartsWith("text/"))
            {
                // The charset is always UTF-8, regardless of ContentEncoding.
                headerLine = string.Format("Content-Type: {0}; charset={1}\r\n", ContentType, Encoding.UTF8.HeaderName);
            }
            else
            {
                headerLine = string.Format("Content-Type: {0}\r\n", ContentType);
            }
            responseWriter.Write(Encoding.UTF8.GetBytes(headerLine));

            //
            // ContentLength
            //
            if (Headers.Exists(x => x.Key.ToLower().Equals("content-length")))
            {
                //
                //ユーザー定義している場合ContentLength削除
                //
                Headers.Remove(Headers.First(x => x.Key.ToLower().Equals("content-length")));
            }

            //
            // Content Length: 書き込み
            //
            headerLine = string.Format("Content-Length: {0}\r\n", ContentLength);
            responseWriter.Write(Encoding.UTF8.GetBytes(headerLine));

            //
            // Http Header 書き込み
            //
            foreach (var header in Headers)
            {
                headerLine = string.Format("{0}: {1}\r\n", header.Key, header.Value);
                responseWriter.Write(Encoding.UTF8.GetBytes(headerLine));
            }

            //
            // Http NewHeader LIne 書き込み
            //
            responseWriter.Write(Encoding.UTF8.GetBytes("\r\n"));
        }

        /// <summary>
        /// Http Response ボディを書き込む
        /// </summary>
        /// <param name="responseWriter">BinaryWriter</param>
        private void WriteResponseBody(BinaryWriter responseWriter)
        {
            // The buffer is rewound because writes left its position at the end.
            _outputBuffer.Seek(0, SeekOrigin.Begin);
            // Disposing the reader also disposes the buffer, so the response can be written only
            // once.
            using (var reader = new BinaryReader(_outputBuffer))
            {
                int size = 0;
                byte[] buffer = new byte[1024];

                while (true)
                {
                    size = reader.Read(buffer, 0, buffer.Length);
                    if (size == 0)
                    {
                        break;
                    }

                    responseWriter.Write(buffer, 0, size);
                }
            }
        }
    }
}
