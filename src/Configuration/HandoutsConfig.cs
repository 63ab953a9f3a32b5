/*
 * Stores named Handouts settings as key/value rows in the HandoutsSettings table of a local SQL
 * Server Compact database, using the connection handling inherited from the database manager. The
 * constructor points the connection string at a file under the local application data folder. Each
 * property get or set becomes one lookup or one upsert keyed by a fixed setting ID, and each
 * upsert runs a count query before choosing insert or update.
 */
using System.Collections.Generic;
using System.IO;
using Ralvirix.Telnezo.Common.DLNA.DataAccess;
using System;

namespace Ralvirix.Telnezo.Common.DLNA.Configuration {
	/// <summary>
	/// Handouts 設定を扱うクラス
	/// （デバイスから通知され、ストレージに保存されるデータ）
	/// </summary>
	internal class HandoutsConfig : SqlCeDbManager {

		#region constructors
		public HandoutsConfig() {
			// The path is LocalApplicationData, then the vendor, product and settings folders,
			// then the database file name; nothing here creates those folders or the file.
			var dbpath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			dbpath = Path.Combine(dbpath, Constants.PATH_VENDOR_NAME, Constants.PATH_PRODUCT_NAME, Constants.PATH_SETTINGS_NAME);
			dbpath = Path.Combine(dbpath, Constants.PATH_DATABASE_NAME);

			this.ConnectionString = string.Format("Data Source={0};", dbpath);
		}
		#endregion

		#region private methods
		/// <summary>
		/// query で返される件数を取得する（query は select count(*) as ～ から始まる物である必要がある）
		/// </summary>
		/// <param name="query">件数計算用クエリ</param>
		private int GetCount(string query, Dictionary<string, object> prms = null) {
			if (prms == null) prms = new Dictionary<string, object>();
			// Relies on the query returning a single integer count; the unboxing cast throws if
			// the scalar is null or of another type.
			return (int)this.ExecuteScalar(query, prms);
		}


		/// <summary>
		/// 設定の取得処理
		/// </summary>
		protected string GetHandoutsSettings(string settingKey) {
			var query = @"select SettingValue from HandoutsSettings where SettingId = @SettingId";
			var prms = new Dictionary<string, object> { 
				{ "@SettingId" , settingKey } 
			};

			// Yields null both when no row matches and when the stored value is not a string.
			return this.ExecuteScalar(query, prms) as string;
		}

		/// <summary>
		/// 設定の記録処理
		/// </summary>
		protected void SetHandoutsSettings(string settingKey, string settingValue) {
			var existQuery = @"select count(*) as cnt from ( select SettingId from HandoutsSettings where SettingId = @SettingId ) as tbl";
			var prms = new Dictionary<string, object> { 
				{ "@SettingId"  , settingKey } 
			};

			var existFlag = this.GetCount(existQuery, prms);

			var insvalprms = new Dictionary<string, object> {
				{ "@key" , settingKey },
				{ "@val" , settingValue } 
			};

			string query = string.Empty;
			// Zero matching rows means the key is new; the insert names no columns, so the table
			// must hold the key column first and the value column second.
			if (existFlag == 0) {
				query = @"insert into HandoutsSettings values ( @key, @val )";
			}
			else {
				query = @"update HandoutsSettings set SettingValue = @val where SettingId = @key";
			}

			this.ExecuteNonQuery(query , insvalprms);
		}
		#endregion

		#region public methods
		/// <summary>
		/// パブリッシャ ID
		/// </summary>
		public string PublisherId { get { return GetHandoutsSettings("Handouts.PublisherId"); } set { SetHandoutsSettings("Handouts.PublisherId", value); } }
		public string UniqueServerGuid { get { return GetHandoutsSettings("Handouts.ServerGuid"); } set { SetHandoutsSettings("Handouts.ServerGuid", value); } }
		#endregion
	}
}
