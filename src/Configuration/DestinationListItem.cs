/*
 * A list-view row for one destination device: it keeps the device's DestinationInfo, shows its
 * DestinationName as the row text, and tracks two separate states, the handouts selection (which
 * also swaps the row icon) and the list's own check box.
 */
using System.Windows.Forms;

namespace Ralvirix.Telnezo.Common.DLNA.Configuration
{
    /// <summary>
    /// Handouts配送先機器のView部品
    /// </summary>
    class DestinationListItem : ListViewItem
    {
        /// <summary>
        /// Unselectedアイコン識別キー
        /// </summary>
        public const string IconKeyUnselected = "Unselected";

        /// <summary>
        /// Handouts対象アイコン識別キー
        /// </summary>
        public const string IconKeySelected = "Selected";

        /// <summary>
        /// Handouts対象チェック状態
        /// </summary>
        private bool _handoutsSelected { get; set; }

        /// <summary>
        /// 配送先機種の表示設定情報
        /// </summary>
        public DestinationInfo DestinationInfo { get; private set; }

        /// <summary>
        /// Handouts対象チェック状態を取得/設定する
        /// </summary>
        public bool HandoutsSelected
        {
            get { return _handoutsSelected; }
            set
            {
                // ImageKey names an entry in the owning ListView's image list, so that list needs
                // images under both of these keys.
                ImageKey = (value == true) ? IconKeySelected : IconKeyUnselected;
                _handoutsSelected = value;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="destinationInfo">配送先機種の表示設定情報</param>
        public DestinationListItem(DestinationInfo destinationInfo)
        {
            DestinationInfo = destinationInfo;
            Text = destinationInfo.DestinationName;
            // Set through the property, not the field, so the row starts with the Unselected icon
            // instead of an empty ImageKey.
            HandoutsSelected = false;
        }

        /// <summary>
        /// 対象チェック状態を取得する
        /// </summary>
        public bool IsSelectedDevice
        {
            // Checked is the ListViewItem check box and is independent of HandoutsSelected.
            get { return Checked; }
        }
    }
}
