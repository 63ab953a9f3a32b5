/*
 * Exception that carries a UPnP error code and description. In all three constructors the base
 * HandoutsException code is the UPnP error category.
 */
using System;

namespace Ralvirix.Telnezo.Common.DLNA.Exceptions
{
	/// <summary>UPNPスタック、もしくはその上で動作するアプリケーションで発生させたエラー情報を別のスタックに橋渡しする際に例外として使う型です。</summary>
	public class UPnPException : HandoutsException
	{
		/// <summary>UPnPのエラーコードです。</summary>
		public string ErrorCode { get; private set; }

		/// <summary>UPnPのエラー文です。</summary>
		public string ErrorDescription { get; private set; }

		/// <summary>
		/// Defaults to the invalid-action error code and description.
		/// </summary>
		public UPnPException()
			: this(Constants.UPNP_ERROR_CODE_INVALID_ACTION, Constants.UPNP_ERROR_DESC_INVALID_ACTION)
		{
		}
		public UPnPException(string errorCode, string errorDescription)
			: base(Constants.ERROR_CODE_UPNP, errorDescription)
		{
			this.ErrorCode = errorCode;
			this.ErrorDescription = errorDescription;
		}

		public UPnPException(string errorCode, string errorDescription, Exception innerException)
			: base(Constants.ERROR_CODE_UPNP, errorDescription, innerException)
		{
			this.ErrorCode = errorCode;
			this.ErrorDescription = errorDescription;
		}
	}
}
