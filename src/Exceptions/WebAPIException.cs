/*
 * Exception raised while serving a web request. It records the request URL together with either an
 * HTTP status or an API-defined response code.
 */
using System.Net;

namespace Ralvirix.Telnezo.Common.DLNA.Exceptions
{
	/// <summary>Webウェブ要求を契機に発生したHandouts固有の例外です。</summary>
	public class WebAPIException : HandoutsException
	{
		/// <summary>Webウェブ要求を受けた際のパスです。</summary>
		public string Url { get; private set; }
		
		/// <summary>独自の拡張仕様を用いて発生した問題だった場合に設定される応答コードです。</summary>
		///<seealso cref="HandoutsResult"/>
		public int APIResponseCode { get; private set; }

		/// <summary>WebAPIの応答のHTTPステータスです。</summary>
		public HttpStatusCode HttpStatus { get; private set; }

		/// <summary>
		/// True only when the constructor that takes an error message was used.
		/// </summary>
		public bool HasMessage { get; private set; }
		
		/// <summary>
		/// The base error code combines the HTTP base code and the numeric status with a bitwise
		/// OR.
		/// </summary>
		public WebAPIException(string url, HttpStatusCode status) : base(Constants.ERROR_CODE_HTTP_BASE | (int)status)
		{
			this.Url = url;
			this.HttpStatus = status;

			int statusId = (int)status;
			string statusText = string.Format("{0}", statusId);
			this.APIResponseCode = Constants.ERROR_CODE_HTTP_BASE | int.Parse(statusText, System.Globalization.NumberStyles.HexNumber);

			this.HasMessage = false;
		}
		/// <summary>
		/// For API-defined errors the HTTP status is reported as OK, and the given code is used
		/// both here and as the base code.
		/// </summary>
		public WebAPIException(string url, int apiResponseCode) : base(apiResponseCode)
		{
			this.Url = url;
			this.HttpStatus = HttpStatusCode.OK;
			this.APIResponseCode = apiResponseCode;
			this.HasMessage = false;
		}
		public WebAPIException(string url, int apiResponseCode, string errorMessage) : base(apiResponseCode, errorMessage)
		{
			this.Url = url;
			this.HttpStatus = HttpStatusCode.OK;
			this.APIResponseCode = apiResponseCode;
			this.HasMessage = true;
		}
	}
}
