/*
 * Binds the database manager to SQL Server Compact: connections are SqlCeConnection objects built
 * on ConnectionString, and CreateDatabase makes the database file and then runs each
 * DatabaseDefinition statement in order.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;


namespace Ralvirix.Telnezo.Common.DLNA.DataAccess {
	internal class SqlCeDbManager : DbManager {
		#region Properties
		protected override string ConnectionString { get; set; }
		protected string[] DatabaseDefinition { get; set; }
		#endregion

		#region Public Methods
		/// <summary>
		/// 情報の記録先となるデータベースを初期化する。
		/// </summary>
		public void CreateDatabase() {

			using (var engine = new SqlCeEngine(this.ConnectionString)) {
				engine.CreateDatabase();
			}

			// データベース定義のクエリを実行していく
			foreach (var definition in this.DatabaseDefinition) {
				// Each definition runs without parameters over the shared connection, which is
				// opened here on first use.
				base.ExecuteNonQuery(definition, new List<IDbDataParameter>());
			}
		}
		#endregion
		
		#region private methods
		protected override IDbConnection CreateConnection() {

			return new SqlCeConnection(this.ConnectionString);
		}
		#endregion
	}
}
