/*
 * Checks incoming UPnP control requests and builds the SOAP text sent back. A request counts as a
 * control call only when it is a POST with a non-empty SOAPACTION header. A reply is a fixed
 * envelope start and end wrapped around either an action response element or a UPnPError fault.
 * Text values are XML-escaped with SecurityElement.Escape, while element names and the service
 * type are inserted as given. The class holds no state, so the methods can be called in any order.
 */
namespace Ralvirix.Telnezo.Common.DLNA.Commons
{
    using System;
    using System.Collections.Generic;
    using System.Security;
    using System.Text;
    using Ralvirix.Telnezo.Common.DLNA.Http;

    /// <summary>
    /// SOAPメッセージの検証と作成を行うヘルパー
    /// </summary>
    internal static class SoapMessageHelper
    {
        /// <summary>SOAPエンベロープの開始部分</summary>
        private const string ENVELOPE_BEGIN = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
            + "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">"
            + "<s:Body>";

        /// <summary>SOAPエンベロープの終了部分</summary>
        private const string ENVELOPE_END = "</s:Body></s:Envelope>";

        /// <summary>
        /// SOAP制御要求のヘッダが正しいかを確認する（POSTであり、SOAPACTIONヘッダがあること）
        /// </summary>
        /// <param name="request">HTTPリクエスト</param>
        /// <returns>正しければtrue</returns>
        public static bool IsHttpHeaderValid(TelnezoHttpRequest request)
        {
            // The method name is compared ignoring case, so "post" passes as well.
            if (!string.Equals(request.HttpMethod, Constants.HTTP_METHOD_POST, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // A SOAPACTION header that is present but empty is treated like a missing one.
            return !string.IsNullOrEmpty(GetHeaderValue(request.Headers, "SOAPACTION"));
        }

        /// <summary>
        /// ヘッダの値を取得する（名前の大文字小文字は区別しない）
        /// </summary>
        /// <param name="headers">ヘッダ</param>
        /// <param name="name">ヘッダ名</param>
        /// <returns>ヘッダの値。ない場合はnull</returns>
        public static string GetHeaderValue(List<KeyValuePair<string, string>> headers, string name)
        {
            if (headers == null)
            {
                return null;
            }
            // This is a linear scan that returns the first match. If a header appears twice, only
            // its first value is seen.
            foreach (var header in headers)
            {
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return header.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// アクションの応答メッセージを作成する
        /// </summary>
        /// <param name="serviceType">サービスタイプのURN</param>
        /// <param name="actionName">アクション名</param>
        /// <param name="arguments">出力引数</param>
        /// <returns>SOAP応答メッセージ</returns>
        public static string CreateSoapResponseMessage(string serviceType, string actionName, List<KeyValuePair<string, string>> arguments)
        {
            var builder = new StringBuilder(ENVELOPE_BEGIN);
            // For actionName "Browse", the opening element is <u:BrowseResponse xmlns:u="...">
            // with the serviceType string as the namespace.
            builder.AppendFormat("<u:{0}Response xmlns:u=\"{1}\">", actionName, serviceType);
            foreach (var argument in arguments)
            {
                // Each key becomes an element name as given, and only the value is escaped, so
                // "a<b" is written as "a&lt;b". Arguments are written in list order, and an empty
                // list gives an empty response element.
                builder.AppendFormat("<{0}>{1}</{0}>", argument.Key, SecurityElement.Escape(argument.Value));
            }
            builder.AppendFormat("</u:{0}Response>", actionName);
            builder.Append(ENVELOPE_END);
            return builder.ToString();
        }

        /// <summary>
        /// SOAPフォルトメッセージを作成する
        /// </summary>
        /// <param name="errorCode">UPnPエラーコード</param>
        /// <param name="errorDescription">UPnPエラー内容</param>
        /// <returns>SOAPフォルトメッセージ</returns>
        public static string CreateSoapFaultMessage(string errorCode, string errorDescription)
        {
            var builder = new StringBuilder(ENVELOPE_BEGIN);
            // The fault code and fault string are fixed text. Only the code and description inside
            // UPnPError vary.
            builder.Append("<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>");
            builder.Append("<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">");
            // The code is taken as a string and escaped like the description.
            builder.AppendFormat("<errorCode>{0}</errorCode>", SecurityElement.Escape(errorCode));
            builder.AppendFormat("<errorDescription>{0}</errorDescription>", SecurityElement.Escape(errorDescription));
            builder.Append("</UPnPError></detail></s:Fault>");
            builder.Append(ENVELOPE_END);
            return builder.ToString();
        }
    }
}
