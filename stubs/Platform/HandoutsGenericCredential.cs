// Stand-in for a Windows generic credential: the user name and password kept for a target.
namespace Ralvirix.Telnezo.Common.DLNA.Platform
{
    /// <summary>
    /// User name and password stored by CredentialManager.
    /// </summary>
    public class HandoutsGenericCredential
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
