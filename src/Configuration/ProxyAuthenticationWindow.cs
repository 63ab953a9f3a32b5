using System;
using System.Windows.Forms;

namespace Ralvirix.Telnezo.Common.DLNA.Configuration
{
    /// <summary>
    /// Sign-in dialog for a proxy that answers 407 Proxy Authentication Required.
    /// </summary>
    public partial class ProxyAuthenticationWindow : Form
    {
        private readonly AuthInfo _authInfo;

        /// <summary>
        /// Creates the dialog, prefilled from the given sign-in details when there are any.
        /// </summary>
        /// <param name="authInfo">Details to show first; may be null.</param>
        public ProxyAuthenticationWindow(AuthInfo authInfo)
        {
            InitializeComponent();

            _authInfo = authInfo;
            RealmCaptionLabel.Text = HandoutsResource.ProxyAuthAuthRealm + ":";

            if (authInfo != null)
            {
                UserNameTextBox.Text = authInfo.UserName;
                PasswordTextBox.Text = authInfo.Password;
                SaveAuthInfoCheckBox.Checked = authInfo.SaveAuthInfo;
            }
        }

        /// <summary>
        /// The realm named by the proxy, shown in the dialog.
        /// </summary>
        public string Realm
        {
            get { return RealmLabel.Text; }
            set { RealmLabel.Text = value; }
        }

        /// <summary>
        /// True only when the dialog was closed with the OK button.
        /// </summary>
        public bool IsConfirmed { get; private set; }

        /// <summary>
        /// New sign-in details from the fields; IsStored is carried over from the details given
        /// to the constructor.
        /// </summary>
        public AuthInfo AuthInfo
        {
            get
            {
                return new AuthInfo()
                {
                    UserName = UserNameTextBox.Text,
                    Password = PasswordTextBox.Text,
                    SaveAuthInfo = SaveAuthInfoCheckBox.Checked,
                    IsStored = _authInfo != null && _authInfo.IsStored
                };
            }
        }

        private void ProxyAuthenticationWindow_Load(object sender, EventArgs e)
        {
            // With a user name already filled in, the password is what is usually typed next.
            ActiveControl = string.IsNullOrEmpty(UserNameTextBox.Text) ? UserNameTextBox : PasswordTextBox;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            IsConfirmed = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            IsConfirmed = false;
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
