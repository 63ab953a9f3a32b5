using System;
using System.Text;

namespace Ralvirix.Telnezo.Common.DLNA.Exceptions
{
    /// <summary>
    /// Handoutsプラグイン用例外
    /// </summary>
    public class HandoutsException : Exception
    {
        /// <summary>
        /// エラーコードを取得する
        /// </summary>
        public int HandoutsErrorCode { get; private set; }


        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="errorCode">Error Code</param>
        public HandoutsException(int errorCode)
        {
            // Message and inner exception are left at the base Exception defaults.
            HandoutsErrorCode = errorCode;
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="errorCode">Error Code</param>
        /// <param name="message">message</param>
        public HandoutsException(int errorCode, string message) : base(message)
        {
            HandoutsErrorCode = errorCode;
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="errorCode">Error Code</param>
        /// <param name="message">message</param>
        /// <param name="innerException">inner exception</param>
        public HandoutsException(int errorCode, string message, Exception innerException) : base(message, innerException)
        {
            HandoutsErrorCode = errorCode;
        }

        /// <summary>
        /// 文字列化する
        /// </summary>
        /// <returns>文字列</returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            // The code prints in hexadecimal, so 553621913 shows as 20FF9999.
            builder.AppendFormat("[HandoutsPlugin] ErrorCode: {0:X}", HandoutsErrorCode).AppendLine().AppendLine(base.ToString());
            return builder.ToString();
        }
    }

    /// <summary>
    /// HTTP Listener 用例外
    /// </summary>
    public class TelnezoHttpListenerException : HandoutsException
    {
        /// <summary>
        /// constructor
        /// </summary>
        public TelnezoHttpListenerException() 
            : base(Constants.ERROR_CODE_UNKNOWN)
        {
        }
    }
}
