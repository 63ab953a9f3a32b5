/*
 * Stores printed documents in a SQL CE table and shows them as a UPnP content directory tree,
 * which is rebuilt from queries on every browse. Object ids encode the tree: "0" is the root, "1"
 * to "4" are categories, "3:" plus yyyy-MM-dd is a day folder, and "4:" plus a file name is an
 * application folder. A bare document id is a document container, and an id with ':' is treated as
 * lying under the part before its first ':'. GetParentId works from the id's form alone,
 * GetChildren queries the table for a container's children, and Browse combines the two, then
 * pages the result. Files and thumbnails come from HandoutsFileManager, and document URLs from the
 * current RDLNAContext.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Ralvirix.Telnezo.Common.DLNA.Configuration;
using Ralvirix.Telnezo.Common.DLNA.Context;
using Ralvirix.Telnezo.Common.DLNA.DataAccess;

namespace Ralvirix.Telnezo.Common.DLNA.ContentsManager
{
	/// <summary>プリントドキュメントの格納情報とコンテンツディレクトリの階層を管理するクラスです。</summary>
	internal class HandoutsContentsManager : SqlCeDbManager
	{
		/// <summary>ルートコンテナのIDです。</summary>
		public const string ROOT_ID = "0";

		/// <summary>全ドキュメントのカテゴリIDです。</summary>
		public const string CATEGORY_ALL_ID = "1";

		/// <summary>最近のドキュメントのカテゴリIDです。</summary>
		public const string CATEGORY_RECENT_ID = "2";

		/// <summary>印刷日のカテゴリIDです。</summary>
		public const string CATEGORY_DATE_ID = "3";

		/// <summary>印刷アプリケーションのカテゴリIDです。</summary>
		public const string CATEGORY_APPLICATION_ID = "4";

		/// <summary>印刷日コンテナIDの日付部分のフォーマットです。</summary>
		private const string DATE_ID_FORMAT = "yyyy-MM-dd";

		/// <summary>コンテナのクラス名です。</summary>
		private const string CLASS_CONTAINER = "object.container";

		/// <summary>ドキュメントコンテナのクラス名です。</summary>
		private const string CLASS_DOCUMENT = "object.container.album.photoAlbum";

		/// <summary>ドキュメント一覧取得の列です。</summary>
		private const string SELECT_DOCUMENT = "select DocumentId, DocumentName, DocumentSize, NumberOfPages, PrintDate, PrintMachineName, "
			+ "PrintUserName, PrintApplicationId, PrintApplicationFileName, PrintApplicationVersion from PrintDocument ";

		/// <summary>ファイル管理です。</summary>
		private HandoutsFileManager _fileManager = new HandoutsFileManager();

		/// <summary>インスタンスを初期化します。</summary>
		public HandoutsContentsManager()
		{
			// The database file sits under the user's local application data, inside the vendor,
			// product and settings folders.
			var dbpath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			dbpath = Path.Combine(dbpath, Constants.PATH_VENDOR_NAME, Constants.PATH_PRODUCT_NAME, Constants.PATH_SETTINGS_NAME, Constants.PATH_DATABASE_NAME);
			this.ConnectionString = string.Format("Data Source={0};", dbpath);

			// 設定、利用分析、ドキュメントの各テーブル（insert の列順はこの定義に従う）
			this.DatabaseDefinition = new string[]
			{
				"create table HandoutsSettings ( SettingId nvarchar(100) not null primary key, SettingValue nvarchar(4000) )",
				"create table UtilizeAnalisysPrinted ( PrintedYear int not null, PrintedMonth int not null, "
					+ "NumberOfJobs int not null, NumberOfPages int not null, Optimist int not null )",
				"create table UtilizeAnalisysDelivered ( DeliveredYear int not null, DeliveredMonth int not null, "
					+ "DeliveredDeviceId nvarchar(100) not null, NumberOfJobs int not null, NumberOfPages int not null, Optimist int not null )",
				"create table PrintDocument ( DocumentId nvarchar(100) not null primary key, DocumentName nvarchar(400), "
					+ "DocumentSize bigint not null, NumberOfPages int not null, PrintDate datetime not null, PrintMachineName nvarchar(400), "
					+ "PrintUserName nvarchar(400), PrintApplicationId nvarchar(400), PrintApplicationFileName nvarchar(400), PrintApplicationVersion nvarchar(400) )"
			};
		}

		#region ドキュメント

		/// <summary>ドキュメントを登録します。</summary>
		/// <param name="entity">ドキュメントのエンティティ</param>
		public void AddDocument(PrintDocumentEntity entity)
		{
			// With no column list, the values bind by position, so this order must follow the
			// PrintDocument definition above.
			var query = "insert into PrintDocument values ( @DocumentId, @DocumentName, @DocumentSize, @NumberOfPages, @PrintDate, "
				+ "@PrintMachineName, @PrintUserName, @PrintApplicationId, @PrintApplicationFileName, @PrintApplicationVersion )";
			var prms = new Dictionary<string, object>
			{
				{ "@DocumentId", entity.DocumentId },
				{ "@DocumentName", entity.DocumentName },
				{ "@DocumentSize", entity.DocumentSize },
				{ "@NumberOfPages", entity.NumberOfPages },
				{ "@PrintDate", entity.PrintDate },
				{ "@PrintMachineName", entity.PrintMachineName },
				{ "@PrintUserName", entity.PrintUserName },
				{ "@PrintApplicationId", entity.PrintApplicationId },
				// アプリケーション別の分類のため、未設定は空文字で格納する
				{ "@PrintApplicationFileName", entity.PrintApplicationFileName ?? string.Empty },
				{ "@PrintApplicationVersion", entity.PrintApplicationVersion }
			};
			// A duplicate DocumentId breaks the primary key, so the insert fails and nothing is
			// added.
			this.ExecuteNonQuery(query, prms);
		}

		/// <summary>ドキュメントを削除します。</summary>
		/// <param name="documentId">ドキュメントのID</param>
		/// <param name="deleteFiles">ドキュメントとサムネイルのファイルも削除する場合は、True</param>
		public void DeleteDocument(string documentId, bool deleteFiles)
		{
			var prms = new Dictionary<string, object> { { "@DocumentId", documentId } };
			// The row is deleted first. When deleteFiles is false, the document and thumbnail
			// files stay on disk.
			this.ExecuteNonQuery("delete from PrintDocument where DocumentId = @DocumentId", prms);

			if (deleteFiles)
			{
				_fileManager.DeleteDocumentAndThumbnails(documentId);
			}
		}

		/// <summary>登録されている全ドキュメントのIDを取得します。</summary>
		public List<string> GetAllDocumentIdList()
		{
			return this.SelectSingleValueList<string>("select DocumentId from PrintDocument", null);
		}

		/// <summary>ドキュメントをコンテナとして取得します。</summary>
		/// <returns>ドキュメントのコンテナです。登録されていない場合は、nullが返ります。</returns>
		/// <param name="documentId">ドキュメントのID</param>
		/// <param name="parentId">上位コンテナのID</param>
		public UPnPContainer GetPrintDocument(string documentId, string parentId)
		{
			var prms = new Dictionary<string, object> { { "@DocumentId", documentId } };
			// DocumentId is the primary key, so at most one row matches.
			var entity = this.SelectDocumentList("where DocumentId = @DocumentId", prms).FirstOrDefault();
			if (entity == null)
			{
				return null;
			}
			return this.CreateDocumentContainer(entity, parentId);
		}

		/// <summary>ドキュメントを配信するURLを取得します。</summary>
		/// <param name="documentId">ドキュメントのID</param>
		public string GetDocumentPath(string documentId)
		{
			var ctx = RDLNAContext.CurrentContext;
			// The URL is built from the host address, the published port, the document path
			// segment and the id. It points at this host's own HTTP server, not at a file path.
			return string.Format("http://{0}:{1}/{2}/{3}", ctx.HostIPAddress, ctx.PublishedPort, Constants.REQUEST_PATH_DOC, documentId);
		}

		/// <summary>ドキュメントのファイルパスを取得します。</summary>
		/// <param name="documentId">ドキュメントのID</param>
		public string GetDocumentFilePath(string documentId)
		{
			return _fileManager.GetDocumentFilePath(documentId);
		}

		/// <summary>サムネイルのファイルパスを取得します。</summary>
		/// <param name="documentId">ドキュメントのID</param>
		/// <param name="pageId">ページのID</param>
		public string GetThumbnailFilePath(string documentId, string pageId)
		{
			return _fileManager.GetThumbnailFilePath(documentId, pageId);
		}

		#endregion

		#region ブラウズ

		/// <summary>コンテンツディレクトリを閲覧します。</summary>
		/// <returns>閲覧結果です。オブジェクトが存在しない場合は、nullが返ります。</returns>
		/// <param name="objectId">オブジェクトのID</param>
		/// <param name="browseMetadata">オブジェクト自身を取得する場合は、True。子を取得する場合は、False</param>
		/// <param name="startIndex">取得を開始するインデックス</param>
		/// <param name="requestedCount">取得数（0は全件）</param>
		public BrowseResponse Browse(string objectId, bool browseMetadata, int startIndex, int requestedCount)
		{
			var containers = new List<UPnPContainer>();
			var items = new List<UPnPItem>();
			// A null parent comes only from a null or empty id, and such a request is answered as
			// not found.
			string parentId = this.GetParentId(objectId);
			if (parentId == null)
			{
				return null;
			}

			// For a metadata request, the object is found by listing its parent's children and
			// keeping only the entry with this id.
			if (browseMetadata)
			{
				this.GetChildren(parentId, containers, items);
				containers.RemoveAll(c => c.ContainerId != objectId);
				items.RemoveAll(i => i.ItemId != objectId);
				if (objectId == ROOT_ID)
				{
					// The root has parent "-1", which has no children, so the root is built here.
					// Its child count of 4 matches the four categories that GetChildren adds under
					// it.
					containers.Add(this.CreateContainer(ROOT_ID, "-1", "root", CLASS_CONTAINER, 4));
				}
			}
			else
			{
				this.GetChildren(objectId, containers, items);
			}

			int total = containers.Count + items.Count;
			// An empty child list cannot tell an empty container from a missing one. For example,
			// a day folder with no documents left still exists, so Exists settles the case.
			if (!browseMetadata && containers.Count == 0 && items.Count == 0 && !this.Exists(objectId))
			{
				return null;
			}
			if (browseMetadata && total == 0)
			{
				return null;
			}

			// コンテナ、アイテムの順に並べてページングする
			int take = requestedCount > 0 ? requestedCount : int.MaxValue;
			// Containers come first, then items. With 3 containers, 5 items, startIndex 2 and
			// requestedCount 4, this takes container 2, then items 0 to 2, so 4 are returned out
			// of TotalMatches 8.
			var pagedContainers = containers.Skip(startIndex).Take(take).ToList();
			var pagedItems = items.Skip(Math.Max(0, startIndex - containers.Count)).Take(take - pagedContainers.Count).ToList();

			// UpdateId is the context's system-wide counter, not a per-container value.
			return new BrowseResponse()
			{
				ResultContainer = pagedContainers,
				ResultItem = pagedItems,
				NumberReturned = pagedContainers.Count + pagedItems.Count,
				TotalMatches = total,
				UpdateId = RDLNAContext.CurrentContext.SystemUpdateId
			};
		}

		/// <summary>オブジェクトの上位コンテナのIDを取得します。</summary>
		/// <returns>上位コンテナのIDです。オブジェクトIDの形式が不正な場合は、nullが返ります。</returns>
		private string GetParentId(string objectId)
		{
			if (string.IsNullOrEmpty(objectId))
			{
				return null;
			}
			if (objectId == ROOT_ID)
			{
				return "-1";
			}
			// Only these four ids have the root as parent.
			if (objectId == CATEGORY_ALL_ID || objectId == CATEGORY_RECENT_ID || objectId == CATEGORY_DATE_ID || objectId == CATEGORY_APPLICATION_ID)
			{
				return ROOT_ID;
			}
			if (objectId.StartsWith(CATEGORY_DATE_ID + ":") || objectId.StartsWith(CATEGORY_APPLICATION_ID + ":"))
			{
				// The first character is the category id ("3" or "4"), which works because both
				// ids are one character long.
				return objectId.Substring(0, 1);
			}

			// ドキュメントは全ドキュメントの下、サムネイルはドキュメントの下として扱う
			int index = objectId.IndexOf(':');
			// For example, "abc:5" has parent "abc" and "abc" has parent "1". Every document is
			// treated as lying under the all-documents category.
			return index < 0 ? CATEGORY_ALL_ID : objectId.Substring(0, index);
		}

		/// <summary>オブジェクトが存在するかを確認します。</summary>
		private bool Exists(string objectId)
		{
			// The root and the four categories always exist. Any other id is checked against its
			// parent's listing.
			if (objectId == ROOT_ID || this.GetParentId(objectId) == ROOT_ID)
			{
				return true;
			}
			var containers = new List<UPnPContainer>();
			var items = new List<UPnPItem>();
			// This runs the parent's queries, such as a full document listing, just to answer
			// whether one id exists.
			this.GetChildren(this.GetParentId(objectId), containers, items);
			return containers.Exists(c => c.ContainerId == objectId) || items.Exists(i => i.ItemId == objectId);
		}

		/// <summary>コンテナの子を取得します。</summary>
		private void GetChildren(string containerId, List<UPnPContainer> containers, List<UPnPItem> items)
		{
			switch (containerId)
			{
				// "-1" is the root's parent and has no children.
				case "-1":
					break;

				case ROOT_ID:
					// Each category's child count comes from running the same query used to list
					// it.
					containers.Add(this.CreateContainer(CATEGORY_ALL_ID, ROOT_ID, HandoutsResource.CategoryAllDocument, CLASS_CONTAINER,
						this.SelectDocumentList(string.Empty, null).Count));
					containers.Add(this.CreateContainer(CATEGORY_RECENT_ID, ROOT_ID, HandoutsResource.CategoryRecentDocument, CLASS_CONTAINER,
						this.SelectRecentDocumentList().Count));
					containers.Add(this.CreateContainer(CATEGORY_DATE_ID, ROOT_ID, HandoutsResource.CategoryPrintDate, CLASS_CONTAINER,
						this.GetPrintDays().Count));
					containers.Add(this.CreateContainer(CATEGORY_APPLICATION_ID, ROOT_ID, HandoutsResource.CategoryPrintApplication, CLASS_CONTAINER,
						this.GetApplicationNames().Count));
					break;

				case CATEGORY_ALL_ID:
					this.SelectDocumentList(string.Empty, null).ForEach(d => containers.Add(this.CreateDocumentContainer(d, containerId)));
					break;

				case CATEGORY_RECENT_ID:
					this.SelectRecentDocumentList().ForEach(d => containers.Add(this.CreateDocumentContainer(d, containerId)));
					break;

				case CATEGORY_DATE_ID:
					// The day folder id uses yyyy-MM-dd, while its title uses yyyy/MM/dd. Its
					// child count is that day's document count.
					foreach (DateTime day in this.GetPrintDays())
					{
						containers.Add(this.CreateContainer(CATEGORY_DATE_ID + ":" + day.ToString(DATE_ID_FORMAT), containerId,
							day.ToString("yyyy/MM/dd"), CLASS_CONTAINER, this.SelectDayDocumentList(day).Count));
					}
					break;

				case CATEGORY_APPLICATION_ID:
					foreach (string name in this.GetApplicationNames())
					{
						// Documents with no application file name are stored as "", so that group
						// gets the id "4:" and the UnknownApplicationName title.
						containers.Add(this.CreateContainer(CATEGORY_APPLICATION_ID + ":" + name, containerId,
							string.IsNullOrEmpty(name) ? HandoutsResource.UnknownApplicationName : name, CLASS_CONTAINER,
							this.SelectApplicationDocumentList(name).Count));
					}
					break;

				default:
					if (containerId.StartsWith(CATEGORY_DATE_ID + ":"))
					{
						DateTime day;
						// Substring(2) strips the "3:" prefix. A date that does not parse gives no
						// children.
						if (DateTime.TryParseExact(containerId.Substring(2), DATE_ID_FORMAT, null, System.Globalization.DateTimeStyles.None, out day))
						{
							this.SelectDayDocumentList(day).ForEach(d => containers.Add(this.CreateDocumentContainer(d, containerId)));
						}
					}
					else if (containerId.StartsWith(CATEGORY_APPLICATION_ID + ":"))
					{
						// Substring(2) strips the "4:" prefix, and the rest must equal the stored
						// name exactly.
						this.SelectApplicationDocumentList(containerId.Substring(2)).ForEach(d => containers.Add(this.CreateDocumentContainer(d, containerId)));
					}
					else if (containerId.IndexOf(':') < 0 && this.GetPrintDocument(containerId, CATEGORY_ALL_ID) != null)
					{
						// A document's children are its thumbnails, listed by the file manager.
						items.AddRange(_fileManager.GetThumbnails(containerId, containerId, 0, 0));
					}
					break;
			}
		}

		/// <summary>条件に合うドキュメントを印刷日時の新しい順に取得します。</summary>
		private List<PrintDocumentEntity> SelectDocumentList(string condition, Dictionary<string, object> prms, int pageSize = 0)
		{
			Action<IDataReader, PrintDocumentEntity> mapper = delegate(IDataReader r, PrintDocumentEntity en)
			{
				// Database nulls in text columns become null strings.
				Func<string, string> text = name => r.IsDBNull(r.GetOrdinal(name)) ? null : r.GetString(r.GetOrdinal(name));
				en.DocumentId = text("DocumentId");
				en.DocumentName = text("DocumentName");
				en.DocumentSize = r.GetInt64(r.GetOrdinal("DocumentSize"));
				en.NumberOfPages = r.GetInt32(r.GetOrdinal("NumberOfPages"));
				en.PrintDate = r.GetDateTime(r.GetOrdinal("PrintDate"));
				en.PrintMachineName = text("PrintMachineName");
				en.PrintUserName = text("PrintUserName");
				en.PrintApplicationId = text("PrintApplicationId");
				en.PrintApplicationFileName = text("PrintApplicationFileName");
				en.PrintApplicationVersion = text("PrintApplicationVersion");
			};
			// The condition is pasted between the column list and the ordering, so it must be
			// empty or start with "where".
			return this.SelectEntityList(SELECT_DOCUMENT + condition + " order by PrintDate desc", prms, mapper, 0, pageSize);
		}

		/// <summary>最近印刷されたドキュメントを取得します。</summary>
		private List<PrintDocumentEntity> SelectRecentDocumentList()
		{
			// The window starts at midnight LATEST_DAYS days ago, and LATEST_COUNT is passed as
			// the page size.
			var prms = new Dictionary<string, object> { { "@Since", DateTime.Now.Date.AddDays(-Constants.LATEST_DAYS) } };
			return this.SelectDocumentList("where PrintDate >= @Since", prms, Constants.LATEST_COUNT);
		}

		/// <summary>指定日に印刷されたドキュメントを取得します。</summary>
		private List<PrintDocumentEntity> SelectDayDocumentList(DateTime day)
		{
			// This half-open range [day, next day) covers every time on that day.
			var prms = new Dictionary<string, object> { { "@From", day.Date }, { "@To", day.Date.AddDays(1) } };
			return this.SelectDocumentList("where PrintDate >= @From and PrintDate < @To", prms);
		}

		/// <summary>指定アプリケーションで印刷されたドキュメントを取得します。</summary>
		private List<PrintDocumentEntity> SelectApplicationDocumentList(string applicationName)
		{
			var prms = new Dictionary<string, object> { { "@Name", applicationName } };
			// An empty name matches the documents stored with no application file name.
			return this.SelectDocumentList("where PrintApplicationFileName = @Name", prms);
		}

		/// <summary>印刷日の一覧を新しい順に取得します。</summary>
		private List<DateTime> GetPrintDays()
		{
			// Times are reduced to their day and duplicates are dropped, so two prints on the same
			// day give one entry.
			var dates = this.SelectSingleValueList<DateTime>("select PrintDate from PrintDocument order by PrintDate desc", null);
			return dates.Select(d => d.Date).Distinct().ToList();
		}

		/// <summary>印刷アプリケーション名の一覧を取得します。</summary>
		private List<string> GetApplicationNames()
		{
			// Names are distinct and sorted, so the empty name for unknown applications sorts
			// first.
			return this.SelectSingleValueList<string>("select distinct PrintApplicationFileName from PrintDocument order by PrintApplicationFileName", null);
		}

		/// <summary>コンテナを作成します。</summary>
		private UPnPContainer CreateContainer(string id, string parentId, string name, string containerClass, int childCount)
		{
			// Every container is marked restricted and not searchable.
			return new UPnPContainer()
			{
				ContainerId = id,
				ParentId = parentId,
				ContainerName = name,
				ContainerClass = containerClass,
				ChildCount = childCount,
				IsRestricted = true,
				IsSearchable = false
			};
		}

		/// <summary>ドキュメントのコンテナを作成します。</summary>
		private UPnPContainer CreateDocumentContainer(PrintDocumentEntity entity, string parentId)
		{
			// The child count is the number of thumbnail files, which can differ from the stored
			// NumberOfPages.
			var container = this.CreateContainer(entity.DocumentId, parentId, entity.DocumentName, CLASS_DOCUMENT,
				_fileManager.GetThumbnailCount(entity.DocumentId));

			var info = new StringBuilder();
			info.AppendLine("Print Date: " + entity.PrintDate.ToString(Constants.DOCUMENT_DATE_FORMAT));
			info.AppendLine("Pages: " + entity.NumberOfPages);
			info.AppendLine("Application: " + entity.PrintApplicationFileName);
			info.AppendLine("Machine: " + entity.PrintMachineName);
			info.AppendLine("User: " + entity.PrintUserName);

			// Clients get two desc entries in the Handouts service namespace: a text summary and
			// the download URL.
			container.Desc = new List<UPnPDesc>()
			{
				new UPnPDesc() { DescId = "DocumentInfo", Namespace = Constants.URN_SERVICE_RALVIRIX_TELNEZO_HANDOUTS, Content = info.ToString() },
				new UPnPDesc() { DescId = "DocumentURL", Namespace = Constants.URN_SERVICE_RALVIRIX_TELNEZO_HANDOUTS, Content = this.GetDocumentPath(entity.DocumentId) }
			};
			return container;
		}

		#endregion
	}
}
