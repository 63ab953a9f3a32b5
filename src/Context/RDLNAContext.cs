/*
 * Holds process-wide settings for the DLNA server in one lazily created shared instance: the
 * advertised server and friendly names, the port the HTTP listener binds to, and a system update
 * ID. Host addresses are not stored; they are resolved through DNS on every read.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;

namespace Ralvirix.Telnezo.Common.DLNA.Context
{
	internal class RDLNAContext
	{
		/// <summary>スレッドロック対象のトークンです。</summary>
		private static volatile object _sync = new object();

		private static RDLNAContext _instance;

		/// <summary>コンテキストのグローバルアクセスポイントです。</summary>
		public static RDLNAContext CurrentContext
		{
			get
			{
				// Creation and initialization both happen under the lock, so concurrent first
				// callers all receive the same fully initialized instance.
				lock(_sync)
				{
					if (_instance == null)
					{
						_instance = new RDLNAContext();
						_instance.InitializeContext();
					}
					return _instance;
				}
			}
		}

		/// <summary>フレンドリ名です。</summary>
		public string FriendlyName { get; private set; }

		/// <summary>サーバー名＝基本は「OS/Version UPNP/Version ProductName/Version」の形式になっています。</summary>
		public string ServerName { get; private set; }

		/// <summary>一意なサーバー名です。</summary>
		public string UniqueServerName { get; set; }

		/// <summary>ホスト端末のIPv4アドレスを取得します。</summary>
		public string HostIPAddress
		{
			get
			{
				IPAddress[] addresses = this.GetHostIPAddressList();
				foreach (IPAddress address in addresses)
				{
					if (address.AddressFamily == AddressFamily.InterNetwork)
					{
						return address.ToString();
					}
				}
				return IPAddress.Loopback.ToString();
			}
		}
		/// <summary>Ipv6用のアドレスです。</summary>
		public string HostIPAddressV6
		{
			get
			{
				IPAddress[] addresses = this.GetHostIPAddressList();
				foreach (IPAddress address in addresses)
				{
					if (address.AddressFamily == AddressFamily.InterNetworkV6)
					{
						return address.ToString();
					}
				}
				return IPAddress.IPv6Loopback.ToString();
			}
		}

		/// <summary>
		/// Set to -1 during initialization. It must hold a valid port before the HTTP server
		/// starts, because the listener endpoint is built from it.
		/// </summary>
		public int PublishedPort { get; set; }

		/// <summary>マシン名を取得します。原則的に端末を識別するのに使う名前を指定します。</summary>
		public string MachineName { get { return Environment.MachineName; } }
		
		private IPAddress[] GetHostIPAddressList()
		{
			return Dns.GetHostAddresses(Dns.GetHostName());
		}

		/// <summary>バックログに変更が生じたときに更新する必要のある数値をコントロールします。</summary>
		public string SystemUpdateId { get; private set; }
		public void RefreshUpdateId()
		{
			// Uses the time of day down to milliseconds; 13:05:09.042 gives "130509042". The same
			// value can recur on another day.
			this.SystemUpdateId = DateTime.Now.ToString("HHmmssfff");
		}

		/// <summary>コンテキストを既定値で初期化します。</summary>
		private void InitializeContext()
		{
			//OS情報の取得
			OperatingSystem osProperties = Environment.OSVersion;

			//OS名の判定
			string osName;
			// Each Windows platform ID maps to "Windows"; any other platform is reported as
			// "Unknown".
			switch (osProperties.Platform)
			{
				case PlatformID.Win32S:
				case PlatformID.Win32Windows:
				case PlatformID.Win32NT:
				case PlatformID.WinCE:
					osName = "Windows";
					break;
				case PlatformID.Unix:
				case PlatformID.MacOSX:
				default:
					osName = "Unknown";
					break;
			}
			// Produces a value such as "Windows/6.1 UPnP/1.0 RALVIRIX-TELNEZO-UPnP/1.0", which is
			// sent in the Server header.
			this.ServerName = string.Format("{0}/{1}.{2} UPnP/1.0 {3}",
				osName, 
				osProperties.Version.Major,
				osProperties.Version.Minor,
				Constants.PRODUCT_NAME
			);

			// Constants.FRIENDLY_NAME is used as a format string, and its {0} receives the machine
			// name.
			this.FriendlyName = string.Format(Constants.FRIENDLY_NAME, this.MachineName);

			//ステートのリセット
			this.RefreshUpdateId();
			this.PublishedPort = -1;
		}
	}
}
