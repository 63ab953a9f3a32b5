/*
 * Holds the stored description of one printed document and can build it from the job data received
 * with a print.
 */
using System;
using System.IO;

namespace Ralvirix.Telnezo.Common.DLNA.ContentsManager
{
	/// <summary>印刷ドキュメントのエンティティ（永続化クラス）です。</summary>
	class PrintDocumentEntity
	{
		/// <summary>ドキュメントのIDを取得または設定します。</summary>
		/// <value>ドキュメントのID</value>
		public string DocumentId { get; set; }

		/// <summary>印刷物の名前を取得または設定します。</summary>
		public string DocumentName { get; set; }

		/// <summary>印刷物のサイズ（Byte）を取得または設定します。</summary>
		public long DocumentSize { get; set; }

		/// <summary>印刷物のページ数を取得または設定します。</summary>
		public int NumberOfPages { get; set; }

		/// <summary>印刷日時を取得または設定します。</summary>
		public DateTime PrintDate { get; set; }

		/// <summary>印刷動作を行ったマシン名を取得または設定します。</summary>
		public string PrintMachineName { get; set; }

		/// <summary>印刷動作を行ったユーザー名を取得または設定します。</summary>
		public string PrintUserName { get; set; }

		/// <summary>印刷に使われたアプリケーションのIDを取得または設定します。</summary>
		public string PrintApplicationId { get; set; }
		
		/// <summary>印刷に使われたアプリケーションの名前を取得または設定します。</summary>
		public string PrintApplicationFileName { get; set; }
		/// <summary>
		/// Version of the printing application, taken from the job data's ApplicationVersion.
		/// </summary>
		public string PrintApplicationVersion { get; set; }

        /// <summary>
        /// 空コンストラクタ
        /// </summary>
        public PrintDocumentEntity()
        {
        }

		/// <summary>エンティティのインスタンスを初期化します。</summary>
		/// <param name="documentId">ドキュメントのID</param>
		/// <param name="contents">Handoutsコントロールが受信した印刷データ</param>
		public PrintDocumentEntity(string documentId, HandoutsContents contents)
		{
			// OtherData must not be null, because the name, machine, user and application fields
			// are read from it.
			this.DocumentId = documentId;
			this.DocumentName = contents.OtherData.JobName;
			// Convert.ToInt32 throws OverflowException for a page count above int.MaxValue.
			this.NumberOfPages = Convert.ToInt32(contents.NumberOfPages);
			this.PrintMachineName = contents.OtherData.HostMachineName;
			this.PrintUserName = contents.OtherData.PrintUserName;
			this.PrintApplicationFileName = contents.OtherData.ApplicationName;
			this.PrintApplicationVersion = contents.OtherData.ApplicationVersion;
			// DocumentSize is read from the file on disk and stays 0 when the file does not exist.
			// This constructor sets neither PrintDate nor PrintApplicationId.
			if (File.Exists(contents.DocumentFilePath))
			{
				FileInfo workFileInfo = new FileInfo(contents.DocumentFilePath);
				this.DocumentSize = workFileInfo.Length;
			}
		}
	}
}
