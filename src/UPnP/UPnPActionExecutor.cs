/*
 * Turns one UPnP SOAP control request into a SOAP response string. ExecuteAction reads the service
 * and action from the SOAPACTION header, then the action's input arguments from the body XML, and
 * dispatches to the ContentDirectory or ConnectionManager handler, which builds the reply through
 * SoapMessageHelper. Browse is the only action that reads content, through a
 * HandoutsContentsManager and DidlLite; the other actions answer with fixed values or the
 * context's SystemUpdateId. Handler failures are reported as UPnPException, so the caller gets a
 * UPnP error code instead of a raw exception.
 */
namespace Ralvirix.Telnezo.Common.DLNA.UPnP
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using Ralvirix.Telnezo.Common.DLNA.Commons;
    using Ralvirix.Telnezo.Common.DLNA.Context;
    using Ralvirix.Telnezo.Common.DLNA.ContentsManager;
    using Ralvirix.Telnezo.Common.DLNA.Exceptions;
    using Ralvirix.Telnezo.Common.DLNA.UPnP.Xml;

    /// <summary>
    /// SOAP制御要求のアクションを実行する
    /// </summary>
    internal class UPnPActionExecutor
    {
        /// <summary>提供するプロトコル情報</summary>
        private const string SOURCE_PROTOCOL_INFO = "http-get:*:image/jpeg:*,http-get:*:application/pdf:*";

        /// <summary>
        /// Headers and body are kept as passed and parsed only when ExecuteAction runs; the class
        /// holds no other state.
        /// </summary>
        private List<KeyValuePair<string, string>> _headers;
        private string _body;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="headers">HTTPヘッダ</param>
        /// <param name="body">SOAP要求本文</param>
        public UPnPActionExecutor(List<KeyValuePair<string, string>> headers, string body)
        {
            _headers = headers;
            _body = body;
        }

        /// <summary>
        /// アクションを実行して応答メッセージを返す
        /// </summary>
        /// <returns>SOAP応答メッセージ</returns>
        public string ExecuteAction()
        {
            // Header and body are parsed before the try, so their UPnPExceptions, such as invalid
            // arguments for malformed XML, reach the caller as they are instead of being turned
            // into action-failed errors.
            var action = GetAction();
            var arguments = GetArguments(action.Action);

            try
            {
                switch (action.ServiceType)
                {
                    case UPnPServiceType.ContentDirectoryV1:
                        return ExecuteContentDirectoryAction(action.Action, arguments);
                    case UPnPServiceType.ConnectionManagerV1:
                        return ExecuteConnectionManagerAction(action.Action, arguments);
                }
            }
            catch (UPnPException)
            {
                // Errors that already carry a UPnP code, such as the invalid-argument checks in
                // Browse, pass through unchanged; only unexpected exceptions are wrapped as
                // action-failed below.
                throw;
            }
            catch (Exception ex)
            {
                throw new UPnPException(Constants.UPNP_ERROR_CODE_ACTION_FAILED, Constants.UPNP_ERROR_DESC_ACTION_FAILED, ex);
            }
            // Reached only when the service type is Unknown, meaning the SOAPACTION prefix matched
            // neither supported service.
            throw new UPnPException();
        }

        /// <summary>
        /// SOAPACTIONヘッダからサービスとアクションを取得する（例: "urn:schemas-upnp-org:service:ContentDirectory:1#Browse"）
        /// </summary>
        private UPnPAction GetAction()
        {
            var soapAction = SoapMessageHelper.GetHeaderValue(_headers, "SOAPACTION");
            // Quotes around the header value are stripped before looking for '#'; a value with no
            // '#' has no action name and is rejected.
            if (string.IsNullOrEmpty(soapAction) || soapAction.Trim('"').IndexOf('#') < 0)
            {
                throw new UPnPException();
            }

            // Example: a quoted "urn:schemas-upnp-org:service:ContentDirectory:1#Browse" splits
            // into the service type and "Browse"; text after a second '#' is dropped.
            var parts = soapAction.Trim('"').Split('#');
            var action = new UPnPAction() { Action = parts[1], ServiceType = UPnPServiceType.Unknown };
            // The service match is an exact, case-sensitive string comparison; any other prefix
            // keeps Unknown and makes ExecuteAction throw.
            if (parts[0] == Constants.UPNP_SERVICE_TYPE_CONTENT_DIRECTORY_VER1)
            {
                action.ServiceType = UPnPServiceType.ContentDirectoryV1;
            }
            else if (parts[0] == Constants.UPNP_SERVICE_TYPE_CONNECTION_MANAGER_VER1)
            {
                action.ServiceType = UPnPServiceType.ConnectionManagerV1;
            }
            return action;
        }

        /// <summary>
        /// SOAP本文からアクションの入力引数を取得する
        /// </summary>
        private Dictionary<string, string> GetArguments(string actionName)
        {
            var arguments = new Dictionary<string, string>();
            var document = new XmlDocument();
            try
            {
                document.LoadXml(_body);
            }
            catch (XmlException ex)
            {
                // Malformed body XML is reported as invalid arguments rather than as a generic
                // action failure.
                throw new UPnPException(Constants.UPNP_ERROR_CODE_INVALID_ARGS, Constants.UPNP_ERROR_DESC_INVALID_ARGS, ex);
            }

            // GetElementsByTagName("*") walks every element in document order, and the first whose
            // local name equals the action name is taken as the action element, whatever its
            // namespace prefix.
            foreach (XmlNode node in document.GetElementsByTagName("*"))
            {
                if (node.LocalName != actionName)
                {
                    continue;
                }
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element)
                    {
                        // Only element children count, so text and comments are skipped. A
                        // repeated argument name keeps its last value, and a missing action
                        // element leaves the dictionary empty, so the handlers detect missing
                        // arguments themselves.
                        arguments[child.LocalName] = child.InnerText;
                    }
                }
                // Stops after the first matching element, so later or nested elements with the
                // same name are not merged in.
                break;
            }
            return arguments;
        }

        /// <summary>
        /// ContentDirectoryサービスのアクションを実行する
        /// </summary>
        private string ExecuteContentDirectoryAction(string actionName, Dictionary<string, string> arguments)
        {
            var result = new List<KeyValuePair<string, string>>();
            // Browse builds its own full response; the other supported actions add one output
            // argument and share the response call at the end. An unknown action name throws a
            // UPnPException from its parameterless constructor, which ExecuteAction rethrows
            // unchanged.
            switch (actionName)
            {
                case Constants.UPNP_ACTION_CONTENT_BROWSE:
                    return Browse(arguments);
                case Constants.UPNP_ACTION_CONTENT_SEARCH_CAPS:
                    // Empty capability strings: no search or sort criteria are advertised.
                    result.Add(new KeyValuePair<string, string>("SearchCaps", string.Empty));
                    break;
                case Constants.UPNP_ACTION_CONTENT_SORT_CAPS:
                    result.Add(new KeyValuePair<string, string>("SortCaps", string.Empty));
                    break;
                case Constants.UPNP_ACTION_CONTENT_SYSTEM_UPDATE_ID:
                    // Read at request time from RDLNAContext.CurrentContext.
                    result.Add(new KeyValuePair<string, string>("Id", RDLNAContext.CurrentContext.SystemUpdateId));
                    break;
                default:
                    throw new UPnPException();
            }
            return SoapMessageHelper.CreateSoapResponseMessage(Constants.UPNP_SERVICE_TYPE_CONTENT_DIRECTORY_VER1, actionName, result);
        }

        /// <summary>
        /// Browseアクションを実行する
        /// </summary>
        private string Browse(Dictionary<string, string> arguments)
        {
            string objectId, browseFlag, startingIndex, requestedCount;
            int startIndex, count;
            // All four arguments must be present, and both indexes must parse as non-negative
            // ints. For example, StartingIndex "-1" or "10a" fails, as does a BrowseFlag other
            // than the two accepted constants; every such case is reported as invalid arguments.
            if (!arguments.TryGetValue("ObjectID", out objectId)
                || !arguments.TryGetValue("BrowseFlag", out browseFlag)
                || !arguments.TryGetValue("StartingIndex", out startingIndex)
                || !arguments.TryGetValue("RequestedCount", out requestedCount)
                || !int.TryParse(startingIndex, out startIndex) || startIndex < 0
                || !int.TryParse(requestedCount, out count) || count < 0
                || (browseFlag != Constants.BROWSE_FLAG_METADATA && browseFlag != Constants.BROWSE_FLAG_DIRECT_CHILDREN))
            {
                throw new UPnPException(Constants.UPNP_ERROR_CODE_INVALID_ARGS, Constants.UPNP_ERROR_DESC_INVALID_ARGS);
            }

            BrowseResponse response;
            using (var manager = new HandoutsContentsManager())
            {
                // The flag is reduced to a bool: true for the object's own metadata, false for its
                // direct children. The manager is disposed before the response is built, so only
                // the returned BrowseResponse is used afterward.
                response = manager.Browse(objectId, browseFlag == Constants.BROWSE_FLAG_METADATA, startIndex, count);
            }
            // A null result from the manager is reported as invalid arguments, not as an action
            // failure.
            if (response == null)
            {
                throw new UPnPException(Constants.UPNP_ERROR_CODE_INVALID_ARGS, Constants.UPNP_ERROR_DESC_INVALID_ARGS);
            }

            // Outputs are added in the order Result, NumberReturned, TotalMatches, UpdateID, which
            // matches the Browse outputs declared in ResDirectoryDescription; Result is the
            // DIDL-Lite text.
            var result = new List<KeyValuePair<string, string>>();
            result.Add(new KeyValuePair<string, string>("Result", DidlLite.Create(response.ResultContainer, response.ResultItem)));
            result.Add(new KeyValuePair<string, string>("NumberReturned", response.NumberReturned.ToString()));
            result.Add(new KeyValuePair<string, string>("TotalMatches", response.TotalMatches.ToString()));
            result.Add(new KeyValuePair<string, string>("UpdateID", response.UpdateId));
            return SoapMessageHelper.CreateSoapResponseMessage(Constants.UPNP_SERVICE_TYPE_CONTENT_DIRECTORY_VER1, Constants.UPNP_ACTION_CONTENT_BROWSE, result);
        }

        /// <summary>
        /// ConnectionManagerサービスのアクションを実行する
        /// </summary>
        private string ExecuteConnectionManagerAction(string actionName, Dictionary<string, string> arguments)
        {
            var result = new List<KeyValuePair<string, string>>();
            switch (actionName)
            {
                case Constants.UPNP_ACTION_CONNECTION_PROTOCOL_INFO:
                    // Source advertises the fixed JPEG and PDF protocol list; Sink is empty.
                    result.Add(new KeyValuePair<string, string>("Source", SOURCE_PROTOCOL_INFO));
                    result.Add(new KeyValuePair<string, string>("Sink", string.Empty));
                    break;
                case Constants.UPNP_ACTION_CONNECTION_CURRENT_CONNECTION_IDS:
                    // Only connection 0 is listed, which is why CurrentConnectionInfo accepts only
                    // that ID.
                    result.Add(new KeyValuePair<string, string>("ConnectionIDs", "0"));
                    break;
                case Constants.UPNP_ACTION_CONNECTION_CURRENT_CONNECTION_INFO:
                    // 接続は既定のID 0 のみ
                    string connectionId;
                    // Compared as a string, so "0" is accepted but "00" or " 0" is rejected as
                    // invalid arguments.
                    if (!arguments.TryGetValue("ConnectionID", out connectionId) || connectionId != "0")
                    {
                        throw new UPnPException(Constants.UPNP_ERROR_CODE_INVALID_ARGS, Constants.UPNP_ERROR_DESC_INVALID_ARGS);
                    }
                    // Fixed answer for connection 0: -1 for RcsID, AVTransportID and
                    // PeerConnectionID, empty protocol and peer strings, Direction Output and
                    // Status OK. Both Output and OK are among the values listed in
                    // ResConnectionDescription.
                    result.Add(new KeyValuePair<string, string>("RcsID", "-1"));
                    result.Add(new KeyValuePair<string, string>("AVTransportID", "-1"));
                    result.Add(new KeyValuePair<string, string>("ProtocolInfo", string.Empty));
                    result.Add(new KeyValuePair<string, string>("PeerConnectionManager", string.Empty));
                    result.Add(new KeyValuePair<string, string>("PeerConnectionID", "-1"));
                    result.Add(new KeyValuePair<string, string>("Direction", "Output"));
                    result.Add(new KeyValuePair<string, string>("Status", "OK"));
                    break;
                default:
                    throw new UPnPException();
            }
            return SoapMessageHelper.CreateSoapResponseMessage(Constants.UPNP_SERVICE_TYPE_CONNECTION_MANAGER_VER1, actionName, result);
        }
    }
}
