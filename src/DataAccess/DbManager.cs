/*
 * Base for the data access classes: a subclass supplies the connection string and a connection
 * factory, and this class runs parameterized text queries over one connection that it opens on
 * first use and keeps until Dispose. Every query method calls GetConnection, builds a command,
 * attaches parameters made from a name-to-value dictionary or a ready list, and executes it as a
 * reader, a scalar or a non-query. The reader methods can skip rows and cap the result size, and
 * this paging is done while reading rows rather than in the SQL.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Ralvirix.Telnezo.Common.DLNA.DataAccess {

	internal abstract class DbManager : IDisposable {
		#region private members
		/// <summary>
		/// Shared by all queries of one instance; null until the first query opens it.
		/// </summary>
		private IDbConnection _currentConnection = null;
		#endregion
		#region protected methods
		protected abstract string ConnectionString { get; set; }
		protected abstract IDbConnection CreateConnection();

		/// <summary>
		/// データベースに接続してコネクションを返す
		/// </summary>
		private IDbConnection GetConnection() {
			// Opens the connection only once; later calls reuse it, so all statements on one
			// instance run on the same connection.
			if (_currentConnection == null) {
				var connection = this.CreateConnection();
				connection.Open();
				_currentConnection = connection;
			}

			return _currentConnection;
		}

		/// <summary>
		/// コマンドオブジェクトを生成
		/// </summary>
		/// <param name="connection">接続</param>
		/// <param name="commandText">クエリ</param>
		private IDbCommand CreateCommand(IDbConnection connection, string commandText) {
			var cmd = connection.CreateCommand();
			cmd.CommandText = commandText;
			cmd.CommandType = CommandType.Text;

			return cmd;
		}

		/// <summary>
		/// コマンドオブジェクトを生成：パラメータあり
		/// </summary>
		/// <param name="connection">接続</param>
		/// <param name="commandText">クエリ</param>
		/// <param name="parameter">パラメータ</param>
		private IDbCommand CreateCommand(IDbConnection connection, string commandText, List<IDbDataParameter> parameter) {
			var cmd = CreateCommand(connection, commandText);
			if (parameter != null) {
				// A null list leaves the command with no parameters.
				parameter.ForEach(p => cmd.Parameters.Add(p));
			}
			return cmd;
		}

		/// <summary>
		/// パラメータリストオブジェクト生成
		/// </summary>
		/// <param name="command">コマンド</param>
		/// <param name="parameter">パラメータ</param>
		private List<IDbDataParameter> CreateParameterList(IDbCommand command, Dictionary<string, object> parameter) {
			// パラメータリストオブジェクト生成
			var sqlParamList = new List<IDbDataParameter>();
			if (parameter != null) {
				foreach (var key in parameter.Keys) {
					var val = parameter[key];
					var param = command.CreateParameter();
					param.ParameterName = key;
					// A null value is sent as DBNull.Value, so the provider passes SQL NULL
					// instead of treating the value as unset.
					param.Value = val == null ? DBNull.Value : val;
					sqlParamList.Add(param);
				}
			}
			return sqlParamList;
		}
		#endregion
	  
	  #region protected methods : reader access
		/// <summary>
		/// エンティティ一覧を取得
		/// </summary>
		/// <typeparam name="E">エンティティ型</typeparam>
		protected List<E> SelectEntityList<E>(string query, Dictionary<string, object> parameter
			, Action<IDataReader, E> mapper, int startIndex = 0, int pageSize = 0) where E : class, new() {

				var result = new List<E>();
			var conn = this.GetConnection();
			using (var command = CreateCommand(conn, query)) {
				// パラメータリストオブジェクト生成
				var sqlParamList = CreateParameterList(command, parameter);
				// パラメータ設定
				sqlParamList.ForEach(p => command.Parameters.Add(p));

				using (var reader = command.ExecuteReader()) {
					int count = 0;
					// Paging example: with startIndex 2 and pageSize 3 over ten rows, rows 0 and 1
					// are skipped and rows 2, 3 and 4 are returned; a pageSize of 0 or less
					// returns every row after the skipped ones.
					while (reader.Read()) {
						// 読み飛ばし用カウンタを使い切っていなければカウントを進める
						if (count < startIndex) {
							count++;
							continue;
						}
						// エンティティ生成
						var entity = new E();

						// エンティティ設定
						mapper(reader, entity);
						result.Add(entity);

						// 件数が指定の数に達したら終了
						if (0 < pageSize && result.Count == pageSize)
							break;

						// 件数を加算
						count++;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// データ一覧を取得
		/// </summary>
		/// <param name="query">クエリ</param>
		/// <param name="parameter">パラメータ</param>
		/// <param name="startIndex">先頭インデックス</param>
		/// <param name="pageSize">取得件数</param>
		protected List<V> SelectSingleValueList<V>(string query, Dictionary<string, object> parameter
			, int startIndex = 0, int pageSize = 0) {

				// 戻り値
				var result = new List<V>();

			// 取得
			var conn = this.GetConnection();
			using (var command = CreateCommand(conn, query)) {

				// パラメータリストオブジェクト生成
				var sqlParamList = CreateParameterList(command, parameter);
				// パラメータ設定
				sqlParamList.ForEach(p => command.Parameters.Add(p));

				// 実行
				using (var reader = command.ExecuteReader()) {
					// 件数
					var count = 0;

					// 型の選択
					Func<object, object> castMethod = null;
					// For string the value goes through ToString, so a database NULL, read as
					// DBNull, becomes an empty string; any other V is cast straight from the raw
					// object, so it must match the column's runtime type exactly.
					if (string.Equals(typeof(V).FullName, typeof(string).FullName)) {
						castMethod = (x) => { return x == null ? null : x.ToString(); };
					} else {
						castMethod = (x) => { return x; };
					}

					while (reader.Read()) {
						// 読み飛ばし用カウンタを使い切っていなければカウントを進める
						if (count < startIndex) {
							count++;
							continue;
						}

						// 値の取得
						var val = reader[0];

						// 値を変換して追加
						result.Add((V)castMethod(val));

						// 件数が指定の数に達したら終了
						if (0 < pageSize && result.Count == pageSize)
							break;

						// 件数を加算
						count++;
					}
				}
			}

			return result;
		}
		#endregion
		
		#region protected methods : non-reader access
		/// <summary>
		/// クエリ実行
		/// </summary>
		/// <param name="commandText">クエリ</param>
		/// <param name="parameter">パラメータ</param>
		protected int ExecuteNonQuery(string commandText, List<IDbDataParameter> parameter) {
			var count = 0;
			var conn = this.GetConnection();
			using (var cmd = CreateCommand(conn, commandText, parameter)) {
				count = cmd.ExecuteNonQuery();
			}

			return count;
		}

		/// <summary>
		/// クエリ実行
		/// </summary>
		/// <param name="commandText">クエリ</param>
		/// <param name="parameter">パラメータ</param>
		protected object ExecuteScalar(string commandText, List<IDbDataParameter> parameter) {
			object result = null;
			var conn = this.GetConnection();
			// ExecuteScalar gives the first column of the first row, or null when the query
			// returns no rows.
			using (var cmd = CreateCommand(conn, commandText, parameter)) {
				result = cmd.ExecuteScalar();
			}

			return result;
		}
		
		/// <summary>
		/// クエリ実行
		/// </summary>
		/// <param name="commandText">クエリ</param>
		/// <param name="parameter">パラメータ</param>
		protected int ExecuteNonQuery(string commandText, Dictionary<string, object> parameter) {
			var count = 0;
			var conn = this.GetConnection();
			// Parameters are created from this command, so they belong to the same provider as the
			// connection.
			using (var command = CreateCommand(conn, commandText)) {
				// パラメータリストオブジェクト生成
				var sqlParamList = CreateParameterList(command, parameter);
				// パラメータ設定
				sqlParamList.ForEach(p => command.Parameters.Add(p));

				count = command.ExecuteNonQuery();
			}

			return count;
		}

		/// <summary>
		/// クエリ実行
		/// </summary>
		/// <param name="commandText">クエリ</param>
		/// <param name="parameter">パラメータ</param>
		protected object ExecuteScalar(string commandText, Dictionary<string, object> parameter) {
			object result = null;
			var conn = this.GetConnection();
			using (var command = CreateCommand(conn, commandText)) {
				// パラメータリストオブジェクト生成
				var sqlParamList = CreateParameterList(command, parameter);
				// パラメータ設定
				sqlParamList.ForEach(p => command.Parameters.Add(p));

				// 実行
				result = command.ExecuteScalar();
			}

			return result;
		}
		#endregion

		/// <summary>
		/// Closes and disposes the shared connection if one was ever opened; an instance that ran
		/// no query has nothing to release.
		/// </summary>
		public void Dispose() {
			if (_currentConnection != null) {
				_currentConnection.Close();
				_currentConnection.Dispose();
			}
		}
	}
}
