/*
 * Holds the fixed values that the DLNA/UPnP server code shares: the product and friendly names,
 * the window for latest documents (7 days, at most 20 items), the document date format, and the
 * URL path segments for descriptions, control, events, images, thumbnails, documents and usage
 * reports. It also holds the SSDP search targets, the device and service URNs, the UPnP SOAP fault
 * codes and texts, the standard MediaServer service types and action names, the Browse flags, the
 * folder and file names, and the numeric result and error codes. Every member is a compile-time
 * constant, so the class keeps no state and needs no calls in any order.
 */
using System;

namespace Ralvirix.Telnezo.Common.DLNA
{
    /// <summary>
    /// The class has no access modifier, so it is internal to its assembly, and const values are
    /// copied into the code that uses them at build time, so a changed value only takes effect once
    /// that code is rebuilt. FRIENDLY_NAME holds one format item {0} and has to be formatted with
    /// one argument before it is shown. In DOCUMENT_DATE_FORMAT, "/" and ":" are the culture's date
    /// and time separators, and "HH" is the 24-hour clock. The directory and connection paths share
    /// the values "Control" and "Event", so the value alone cannot tell those two requests apart.
    /// The UPnP fault codes are strings, not numbers.
    /// </summary>
    class Constants
    {
        /// <summary>
        /// 製品名
        /// </summary>
        public const string PRODUCT_NAME = "RALVIRIX-TELNEZO-UPnP/1.0";

        /// <summary>
        /// フレンドリ名
        /// </summary>
        public const string FRIENDLY_NAME = "TELNEZO Handouts ({0})";

        /// <summary>新着情報取得した時の、取得対象日
        /// </summary>
        public const int LATEST_DAYS = 7;

        /// <summary>新着情報取得した時の、取得対象件数。配信日が新しいものが先頭。
        /// </summary>
        public const int LATEST_COUNT = 20;

        /// <summary>日付時刻のフォーマット
        /// </summary>
        public const string DOCUMENT_DATE_FORMAT = "yyyy/MM/dd HH:mm:ss";
        #region Uri Path Constants

        /// <summary>デバイス記述要求パス
        /// </summary>
        public const string REQUEST_PATH_DESCRIPTION = "Description";

        /// <summary>コンテンツディレクトリ要求パス
        /// </summary>
        public const string REQUEST_PATH_CONTENT_DIRECTORY = "Content";

        /// <summary>コネクションマネージャ要求パス
        /// </summary>
        public const string REQUEST_PATH_CONNECTION_MANAGER = "Connection";

        /// <summary>画像要求パス
        /// </summary>
        public const string REQUEST_PATH_IMAGE = "Image";

        /// <summary>サムネイル要求パス
        /// </summary>
        public const string REQUEST_PATH_THUMBNAIL = "Thumbnail";

        /// <summary>配布資料要求パス
        /// </summary>
        public const string REQUEST_PATH_DOC = "Document";

        /// <summary>進捗取得要求パス
        /// </summary>
        public const string REQUEST_PATH_UTILIZE_REPORT = "UtilizeReport";

        /// <summary>デバイス記述パス
        /// </summary>
        public const string REQUEST_PATH_DESC_DEVICE = "Device";

        /// <summary>コンテンツディレクトリ記述パス
        /// </summary>
        public const string REQUEST_PATH_DESC_CONTENT_DIRECTORY = "ContentDirectory";

        /// <summary>コネクションマネージャ記述パス
        /// </summary>
        public const string REQUEST_PATH_DESC_CONNECTION_MANAGER = "ConnectionManager";

        /// <summary>デバイスアイコン要求パス
        /// </summary>
        public const string REQUEST_PATH_IMAGE_DEVICE_ICON = "Handouts-Icon.png";

        /// <summary>コンテンツディレクトリ操作パス
        /// </summary>
        public const string REQUEST_PATH_DIRECTORY_CONTROL = "Control";

        /// <summary>コンテンツディレクトリ変更通知要求パス
        /// </summary>
        public const string REQUEST_PATH_DIRECTORY_EVENT = "Event";

        /// <summary>コネクションマネージャ操作パス
        /// </summary>
        public const string REQUEST_PATH_CONNECTION_CONTROL = "Control";

        /// <summary>コネクションマネージャ変更通知要求パス
        /// </summary>
        public const string REQUEST_PATH_CONNECTION_EVENT = "Event";

        /// <summary>進捗取得要求パス
        /// </summary>
        public const string REQUEST_PATH_UTILIZE_SUMMARY = "Summary";

        #endregion

        #region HTTP Method Constants


        /// <summary>ポスト
        /// </summary>
        public const string HTTP_METHOD_POST = "POST";

        /// <summary>ゲット
        /// </summary>
        public const string HTTP_METHOD_GET = "GET";
        #endregion

        #region SSDP Param Constants

        /// <summary>すべてを検索するためのタイプ
        /// </summary>
        public const string SSDP_SEARCH_TYPE_ALL = "ssdp:all";

        /// <summary>デバイスを検索するためのタイプ
        /// </summary>
        public const string SSDP_SEARCH_TYPE_ROOT_DEVICE = "upnp:rootdevice";

        /// <summary>ルートデバイス
        /// </summary>
        public const string URN_DEVICE_RALVIRIX_TELNEZO_HANDOUTS = "urn:telnezo-ralvirix-co-jp:device:Handouts:1";

        /// <summary>
        /// ルートデバイスサービス
        /// </summary>
        public const string URN_SERVICE_RALVIRIX_TELNEZO_HANDOUTS = "urn:telnezo-ralvirix-co-jp:service:Handouts:1";
        #endregion

        #region SOAP Fault Constants

        /// <summary>コードエラー
        /// </summary>
        public const string UPNP_ERROR_CODE_INVALID_ACTION = "401";

        /// <summary>エラー内容
        /// </summary>
        public const string UPNP_ERROR_DESC_INVALID_ACTION = "Invalid Action - No action by that name at the service.";

        /// <summary>引数エラーコード
        /// </summary>
        public const string UPNP_ERROR_CODE_INVALID_ARGS = "402";

        /// <summary>引数のエラー内容
        /// </summary>
        public const string UPNP_ERROR_DESC_INVALID_ARGS = "Invalid Args - Could be any of the following: " + "not enough in args, no in arg by that name, on or more in args are of the" + " wron data type.";

        /// <summary>実行エラー
        /// </summary>
        public const string UPNP_ERROR_CODE_ACTION_FAILED = "501";

        /// <summary>実行エラー内容
        /// </summary>
        public const string UPNP_ERROR_DESC_ACTION_FAILED = "Action Failed - May be returned in current state of service prevents" + " invoking that action.";
        #endregion

        #region UPnP Argument Constants

        /// <summary>
        /// UPnP メディアサーバー
        /// </summary>
        public const string UPNP_DEVICE_TYPE_MEDIA_SERVER = "urn:schemas-upnp-org:device:MediaServer:1";

        /// <summary>
        /// コンテンツディレクトリービス
        /// </summary>
        public const string UPNP_SERVICE_TYPE_CONTENT_DIRECTORY_VER1 = "urn:schemas-upnp-org:service:ContentDirectory:1";

        /// <summary>
        /// コネクションマネージャーサービス
        /// </summary>
        public const string UPNP_SERVICE_TYPE_CONNECTION_MANAGER_VER1 = "urn:schemas-upnp-org:service:ConnectionManager:1";

        /// <summary>
        /// 閲覧アクション
        /// </summary>
        public const string UPNP_ACTION_CONTENT_BROWSE = "Browse";

        /// <summary>
        /// 取得アクション
        /// </summary>
        public const string UPNP_ACTION_CONTENT_IMPORT_RESOURCE = "CreateObject";

        /// <summary>
        /// サーチ機能取得アクション
        /// </summary>
        public const string UPNP_ACTION_CONTENT_SEARCH_CAPS = "GetSearchCapabilities";

        /// <summary>
        /// ソート機能取得アクション
        /// </summary>
        public const string UPNP_ACTION_CONTENT_SORT_CAPS = "GetSortCapabilities";

        /// <summary>
        /// システムアップデートID
        /// </summary>
        public const string UPNP_ACTION_CONTENT_SYSTEM_UPDATE_ID = "GetSystemUpdateID";

        /// <summary>プロトコル情報取得アクション
        /// </summary>
        public const string UPNP_ACTION_CONNECTION_PROTOCOL_INFO = "GetProtocolInfo";

        /// <summary>コネクション情報取得アクション
        /// </summary>
        public const string UPNP_ACTION_CONNECTION_CURRENT_CONNECTION_IDS = "GetCurrentConnectionIDs";

        /// <summary>コネクションID取得アクション
        /// </summary>
        public const string UPNP_ACTION_CONNECTION_CURRENT_CONNECTION_INFO = "GetCurrentConnectionInfo";

        /// <summary>メタデータ取得フラグ
        /// </summary>
        public const string BROWSE_FLAG_METADATA = "BrowseMetadata";

        /// <summary>子階層データ取得フラグ
        /// </summary>
        public const string BROWSE_FLAG_DIRECT_CHILDREN = "BrowseDirectChildren";
        #endregion

        #region Path Information

        /// <summary>ベンターパス名称
        /// </summary>
        public const string PATH_VENDOR_NAME = "Ralvirix";

        /// <summary>製品パス名称
        /// </summary>
        public const string PATH_PRODUCT_NAME = "TELNEZO Handouts";

        /// <summary>設定パス名称
        /// </summary>
        public const string PATH_SETTINGS_NAME = "Settings";

        /// <summary>サムネイルパス名称
        /// </summary>
        public const string PATH_THUMBNAILS_NAME = "Thumbnails";

        /// <summary>ドキュメントフォルダパス名称
        /// </summary>
        public const string PATH_DOCUMENT_FOLDER_NAME = "RALVIRIX TELNEZO Handouts";

        /// <summary>データベースパス名称
        /// </summary>
        public const string PATH_DATABASE_NAME = "HandoutsContent.sdf";
        #endregion

        #region Log Message Constants

        /// <summary>レスポンスOKCODE
        /// </summary>
        public const int API_RESPONSE_OK = 0x30000000;

        /// <summary>レスポンスエラーCODE
        /// </summary>
        public const int API_RESPONSE_UNKNOWN_ERROR = 0x30FF9999;

        /// <summary>
        /// 不明なエラー
        /// </summary>
        public const int ERROR_CODE_UNKNOWN = 0x20FF9999;

        /// <summary>
        /// 設定不明エラー
        /// </summary>
        public const int ERROR_CODE_CONFIG_UNKNOWN = 0x20100001;

        /// <summary>設定ネットワークエラー
        /// </summary>
        public const int ERROR_CODE_CONFIG_NETWORK = 0x20100002;

        /// <summary>ドキュメントフォルダエラー
        /// </summary>
        public const int ERROR_CODE_ADD_DOC_FOLDER = 0x20200001;

        /// <summary>PDFドキュメント未研修エラー
        /// </summary>
        public const int ERROR_CODE_ADD_DOC_PDF_NOT_FOUND = 0x20200002;

        /// <summary>サムネイル生成エラー
        /// </summary>
        public const int ERROR_CODE_ADD_DOC_THUMBNAIL = 0x20200003;

        /// <summary>データ生成エラー
        /// </summary>
        public const int ERROR_CODE_ADD_DOC_INVALID_METADATA = 0x20200004;

        /// <summary>配信SSDPエラー
        /// </summary>
        public const int ERROR_CODE_DELIVERY_SSDP = 0x20A30001;

        /// <summary>配信バリデーションエラー
        /// </summary>
        public const int ERROR_CODE_DELIVERY_VALIDATION = 0x20A30002;

        /// <summary>データ追加エラー
        /// </summary>
        public const int ERROR_CODE_DELIVERY_CREATE_OBJECT = 0x20A30003;

        /// <summary>UPnPエラー
        /// </summary>
        public const int ERROR_CODE_UPNP = 0x20400001;

        /// <summary> HTTPエラー開始 ~ + 999
        /// </summary>
        public const int ERROR_CODE_HTTP_BASE = 0x20500000;

        /// <summary>WEBAPI不正レスポンスエラー
        /// </summary>
        public const int ERROR_CODE_WEBAPI_INVALID_RESPONSE = 0x20A60001;

        /// <summary>サーバー開始エラー
        /// </summary>
        public const int ERROR_CODE_HTTPSERVER_START = 0x20A10001;

        /// <summary>サーバー停止エラー
        /// </summary>
        public const int ERROR_CODE_HTTPSERVER_STOP = 0x20A10002;

        /// <summary>SSDPソケット開始エラー
        /// </summary>
        public const int ERROR_CODE_SSDP_SOCKET_OPEN = 0x20A20001;

        /// <summary>SSDPソケット停止エラー
        /// </summary>
        public const int ERROR_CODE_SSDP_SOCKET_CLOSE = 0x20A20002;

        /// <summary>HTTP接続エラー
        /// </summary>
        public const int ERROR_CODE_HTTP_CONNECTION = 0x20510600;
        #endregion


    }
}
