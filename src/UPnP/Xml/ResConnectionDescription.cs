/*
 * Produces the ConnectionManager service description through ServiceDescriptionWriter's Create,
 * passing one callback that writes the actions and their arguments and one that writes the state
 * variables. Each related state variable named in the first callback is declared in the second.
 * The argument names match the output keys that UPnPActionExecutor returns for these actions.
 */
using static Ralvirix.Telnezo.Common.DLNA.UPnP.Xml.ServiceDescriptionWriter;

namespace Ralvirix.Telnezo.Common.DLNA.UPnP.Xml
{
    /// <summary>
    /// ConnectionManagerサービス記述(応答用)
    /// </summary>
    internal class ResConnectionDescription
    {
        /// <summary>
        /// XMLを作成する
        /// </summary>
        /// <returns>サービス記述XML</returns>
        public string TransformText()
        {
            return Create(writer =>
            {
                // プロトコル情報取得
                StartAction(writer, Constants.UPNP_ACTION_CONNECTION_PROTOCOL_INFO);
                WriteArgument(writer, "Source", "out", "SourceProtocolInfo");
                WriteArgument(writer, "Sink", "out", "SinkProtocolInfo");
                EndAction(writer);

                // コネクションID取得
                StartAction(writer, Constants.UPNP_ACTION_CONNECTION_CURRENT_CONNECTION_IDS);
                WriteArgument(writer, "ConnectionIDs", "out", "CurrentConnectionIDs");
                EndAction(writer);

                // コネクション情報取得
                StartAction(writer, Constants.UPNP_ACTION_CONNECTION_CURRENT_CONNECTION_INFO);
                // ConnectionID is the only input; PeerConnectionID below reuses the same
                // A_ARG_TYPE_ConnectionID variable.
                WriteArgument(writer, "ConnectionID", "in", "A_ARG_TYPE_ConnectionID");
                WriteArgument(writer, "RcsID", "out", "A_ARG_TYPE_RcsID");
                WriteArgument(writer, "AVTransportID", "out", "A_ARG_TYPE_AVTransportID");
                WriteArgument(writer, "ProtocolInfo", "out", "A_ARG_TYPE_ProtocolInfo");
                WriteArgument(writer, "PeerConnectionManager", "out", "A_ARG_TYPE_ConnectionManager");
                WriteArgument(writer, "PeerConnectionID", "out", "A_ARG_TYPE_ConnectionID");
                WriteArgument(writer, "Direction", "out", "A_ARG_TYPE_Direction");
                WriteArgument(writer, "Status", "out", "A_ARG_TYPE_ConnectionStatus");
                EndAction(writer);
            },
            writer =>
            {
                WriteStateVariable(writer, "SourceProtocolInfo", "string", true);
                WriteStateVariable(writer, "SinkProtocolInfo", "string", true);
                WriteStateVariable(writer, "CurrentConnectionIDs", "string", true);
                // The trailing strings are the listed values for the variable; OK here, and Output
                // below, are the Status and Direction that the executor returns for connection 0.
                WriteStateVariable(writer, "A_ARG_TYPE_ConnectionStatus", "string", false,
                    "OK", "ContentFormatMismatch", "InsufficientBandwidth", "UnreliableChannel", "Unknown");
                WriteStateVariable(writer, "A_ARG_TYPE_ConnectionManager", "string", false);
                WriteStateVariable(writer, "A_ARG_TYPE_Direction", "string", false, "Input", "Output");
                WriteStateVariable(writer, "A_ARG_TYPE_ProtocolInfo", "string", false);
                // The connection, transport and RCS IDs are declared as i4, a signed type, so the
                // executor's -1 values fit.
                WriteStateVariable(writer, "A_ARG_TYPE_ConnectionID", "i4", false);
                WriteStateVariable(writer, "A_ARG_TYPE_AVTransportID", "i4", false);
                WriteStateVariable(writer, "A_ARG_TYPE_RcsID", "i4", false);
            });
        }
    }
}
