/*
 * Plain holder for a user name, password and two storage flags.
 */
namespace Ralvirix.Telnezo.Common.DLNA.Configuration {
	public class AuthInfo {
		public string UserName { get; set; }
		public string Password { get; set; }
		public bool SaveAuthInfo { get; set; }
		public bool IsStored { get; set; }
	}
}
