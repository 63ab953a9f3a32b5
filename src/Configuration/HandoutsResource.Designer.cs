namespace Ralvirix.Telnezo.Common.DLNA.Configuration {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、型付けされたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder というクラスを ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class HandoutsResource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal HandoutsResource() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Ralvirix.Telnezo.Common.DLNA.Configuration.HandoutsResource", typeof(HandoutsResource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   厳密に型付けされたこのリソース クラスを使用して、すべての検索リソースに対し、
        ///   現在のスレッドの CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   All Document に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string CategoryAllDocument {
            get {
                return ResourceManager.GetString("CategoryAllDocument", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Print Application に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string CategoryPrintApplication {
            get {
                return ResourceManager.GetString("CategoryPrintApplication", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Date に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string CategoryPrintDate {
            get {
                return ResourceManager.GetString("CategoryPrintDate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Recent Documents に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string CategoryRecentDocument {
            get {
                return ResourceManager.GetString("CategoryRecentDocument", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Deleted because the device was unregistered. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string MessageDeleteDevice {
            get {
                return ResourceManager.GetString("MessageDeleteDevice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Failed to add the document.: {0} に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string MessageFailedToAddDocument {
            get {
                return ResourceManager.GetString("MessageFailedToAddDocument", resourceCulture);
            }
        }
        
        internal static string MessageFailedToNotifyFoot {
            get {
                return ResourceManager.GetString("MessageFailedToNotifyFoot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Failed to notify Handouts Web Server. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string MessageFailedToNotifyHead {
            get {
                return ResourceManager.GetString("MessageFailedToNotifyHead", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Failed to receive data from Handouts Web Server.
        ///See event log for details. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string MessageHandoutsNetworkError {
            get {
                return ResourceManager.GetString("MessageHandoutsNetworkError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   An error occurred in the communication with Handouts Web Server.
        ///See event log for details. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string MessageHandoutsUnknownError {
            get {
                return ResourceManager.GetString("MessageHandoutsUnknownError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Start Handouts media service. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string MessageMediaServiceStarted {
            get {
                return ResourceManager.GetString("MessageMediaServiceStarted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Succeeded to notify Handouts Web Server. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string MessageSucceededToNotify {
            get {
                return ResourceManager.GetString("MessageSucceededToNotify", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Authentication に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string ProxyAuthAuthRealm {
            get {
                return ResourceManager.GetString("ProxyAuthAuthRealm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Application に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string UnknownApplicationName {
            get {
                return ResourceManager.GetString("UnknownApplicationName", resourceCulture);
            }
        }
    }
}
