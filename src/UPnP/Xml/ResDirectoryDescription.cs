/*
 * Produces the ContentDirectory service description through ServiceDescriptionWriter's Create. One
 * callback declares the Browse, search-capability, sort-capability and system-update-ID actions,
 * and the other declares their state variables. Argument names here match the keys
 * UPnPActionExecutor reads and returns; for example, Browse returns Result, NumberReturned,
 * TotalMatches and UpdateID in that order.
 */
using static Ralvirix.Telnezo.Common.DLNA.UPnP.Xml.ServiceDescriptionWriter;

namespace Ralvirix.Telnezo.Common.DLNA.UPnP.Xml
{
    /// <summary>
    /// ContentDirectoryサービス記述(応答用)
    /// </summary>
    internal class ResDirectoryDescription
    {
        /// <summary>
        /// XMLを作成する
        /// </summary>
        /// <returns>サービス記述XML</returns>
        public string TransformText()
        {
            return Create(writer =>
            {
                // 閲覧
                StartAction(writer, Constants.UPNP_ACTION_CONTENT_BROWSE);
                WriteArgument(writer, "ObjectID", "in", "A_ARG_TYPE_ObjectID");
                WriteArgument(writer, "BrowseFlag", "in", "A_ARG_TYPE_BrowseFlag");
                WriteArgument(writer, "Filter", "in", "A_ARG_TYPE_Filter");
                // Index and Count are ui4, an unsigned type, which agrees with the executor
                // rejecting negative StartingIndex and RequestedCount.
                WriteArgument(writer, "StartingIndex", "in", "A_ARG_TYPE_Index");
                WriteArgument(writer, "RequestedCount", "in", "A_ARG_TYPE_Count");
                WriteArgument(writer, "SortCriteria", "in", "A_ARG_TYPE_SortCriteria");
                WriteArgument(writer, "Result", "out", "A_ARG_TYPE_Result");
                // NumberReturned and TotalMatches share A_ARG_TYPE_Count with the RequestedCount
                // input.
                WriteArgument(writer, "NumberReturned", "out", "A_ARG_TYPE_Count");
                WriteArgument(writer, "TotalMatches", "out", "A_ARG_TYPE_Count");
                WriteArgument(writer, "UpdateID", "out", "A_ARG_TYPE_UpdateID");
                EndAction(writer);

                // サーチ機能取得
                StartAction(writer, Constants.UPNP_ACTION_CONTENT_SEARCH_CAPS);
                WriteArgument(writer, "SearchCaps", "out", "SearchCapabilities");
                EndAction(writer);

                // ソート機能取得
                StartAction(writer, Constants.UPNP_ACTION_CONTENT_SORT_CAPS);
                WriteArgument(writer, "SortCaps", "out", "SortCapabilities");
                EndAction(writer);

                // システムアップデートID取得
                StartAction(writer, Constants.UPNP_ACTION_CONTENT_SYSTEM_UPDATE_ID);
                WriteArgument(writer, "Id", "out", "SystemUpdateID");
                EndAction(writer);
            },
            writer =>
            {
                WriteStateVariable(writer, "A_ARG_TYPE_ObjectID", "string", false);
                // The listed values are the same two constants that Browse accepts for BrowseFlag;
                // any other value is rejected there as invalid arguments.
                WriteStateVariable(writer, "A_ARG_TYPE_BrowseFlag", "string", false,
                    Constants.BROWSE_FLAG_METADATA, Constants.BROWSE_FLAG_DIRECT_CHILDREN);
                WriteStateVariable(writer, "A_ARG_TYPE_Filter", "string", false);
                WriteStateVariable(writer, "A_ARG_TYPE_Index", "ui4", false);
                WriteStateVariable(writer, "A_ARG_TYPE_Count", "ui4", false);
                WriteStateVariable(writer, "A_ARG_TYPE_SortCriteria", "string", false);
                WriteStateVariable(writer, "A_ARG_TYPE_Result", "string", false);
                WriteStateVariable(writer, "A_ARG_TYPE_UpdateID", "ui4", false);
                WriteStateVariable(writer, "SearchCapabilities", "string", false);
                WriteStateVariable(writer, "SortCapabilities", "string", false);
                // SystemUpdateID backs the Id output, whose value the executor reads from
                // RDLNAContext at request time.
                WriteStateVariable(writer, "SystemUpdateID", "ui4", true);
            });
        }
    }
}
