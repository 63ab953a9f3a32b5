/*
 * Keeps printed PDF copies and their page thumbnails on disk and serves the thumbnails as UPnP
 * items. Thumbnails sit in one folder per document ID under the local application data path. They
 * are named by zero-padded page number, so GetThumbnailFileName gives the same name when
 * CopyThumbnails writes a page and when GetThumbnailFilePath reads it. PDFs are copied into a
 * folder under the user's Personal folder, and the document ID is written into a named NTFS
 * alternate data stream on each copy. GetDocumentFilePath later finds a PDF by opening that stream
 * on each file in the tree, and DeleteDocumentAndThumbnails uses both lookups to remove a
 * document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Ralvirix.Telnezo.Common.DLNA.Platform;
using Ralvirix.Telnezo.Common.DLNA.Context;

namespace Ralvirix.Telnezo.Common.DLNA.ContentsManager
{
	/// <summary>プリントドキュメントとそのサムネイルファイルの管理を行うクラスです。</summary>
	internal class HandoutsFileManager
	{
		/// <summary>ドキュメントファイル名のフォーマット文字列です。</summary>
		private const string FILE_NAME_DOCUMENT = "{1:yyyy-MM-dd HH-mm-ss} - {0}.pdf";

		/// <summary>ドキュメントファイルのメタデータを格納しているファイスストリームの名前です。</summary>
		private const string FILE_NAME_META_DATA = ":Ralvirix.Handouts:$DATA";

		#region サムネイルファイル

		/// <summary>サムネイルファイルを格納するフォルダのパスを取得します。</summary>
		/// <returns>サムネイルファイルを格納するフォルダのパスです。</returns>
		/// <param name="documentId">ドキュメントのID</param>
		private string GetThumbnailFolderPath(string documentId)
		{
			string workPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			string workBasePath = Path.GetFullPath(Path.Combine(workPath, Constants.PATH_VENDOR_NAME, Constants.PATH_PRODUCT_NAME, Constants.PATH_THUMBNAILS_NAME));
			string workFolderPath = Path.GetFullPath(Path.Combine(workBasePath, documentId));
			// A trailing separator is added to the prefix so that a sibling folder whose name
			// merely begins with the base name does not pass the check below.
			string workBasePrefix = workBasePath.EndsWith(Path.DirectorySeparatorChar.ToString())
				? workBasePath
				: workBasePath + Path.DirectorySeparatorChar;
			// The combined path is normalized first, so an ID such as "..\x" that resolves to a
			// folder outside the thumbnail base is rejected with ArgumentException.
			if (!workFolderPath.StartsWith(workBasePrefix, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("Invalid document ID.", "documentId");
			}
			return workFolderPath;
		}

		/// <summary>サムネイルファイル名を作成して取得します。</summary>
		/// <returns>サムネイルファイル名です。</returns>
		/// <param name="pageId">ページID</param>
		/// <param name="numberOfPages">プリントのページ数</param>
		private string GetThumbnailFileName(string pageId, int numberOfPages)
		{
			StringBuilder workBuilder = new StringBuilder(pageId);
			// Separators and dots are removed so the page ID adds no folder levels or extensions
			// to the name; page "7" of a 12-page document gets width 2 and becomes "07.jpg".
			workBuilder.Replace(@"\", string.Empty).Replace("/", string.Empty).Replace(".", string.Empty);
			int width = this.GetWidth(numberOfPages);
			return workBuilder.ToString().PadLeft(width, '0') + ".jpg";
		}

		/// <summary>
		/// Counts the decimal digits of a positive number by repeated division: 12 becomes 1, then
		/// 0, giving 2. Zero or a negative number gives 0, and PadLeft then leaves the name
		/// unchanged.
		/// </summary>
		private int GetWidth(int number)
		{
			int workNumber = number;
			int workDigit = 0;
			while (workNumber > 0)
			{
				workNumber /= 10;
				workDigit++;
			}
			return workDigit;
		}

		/// <summary>サムネイルファイルを取得します。</summary>
		/// <returns>サムネイルファイルの一覧</returns>
		/// <param name="documentId">ドキュメントのID</param>
		/// <param name="containerId">上位コンテナのID</param>
		/// <param name="startIndex">取得を開始するインデックス</param>
		/// <param name="pageSize">取得するサムネイル数</param>
		public List<UPnPItem> GetThumbnails(string documentId, string containerId, int startIndex, int pageSize)
		{
			List<UPnPItem> workList = new List<UPnPItem>();

			string workFolderPath = this.GetThumbnailFolderPath(documentId);
			if (!Directory.Exists(workFolderPath))
			{
				return workList;
			}
			string[] workPaths = Directory.GetFiles(workFolderPath);

			RDLNAContext ctx = RDLNAContext.CurrentContext;
			
			int workIndex = 0;
			foreach (string path in workPaths)
			{
				// Files before startIndex are counted and skipped, so startIndex is a zero-based
				// offset into the folder listing.
				if (workIndex < startIndex)
				{
					workIndex++;
					continue;
				}

				FileInfo fileInfo = new FileInfo(path);

				string thumbnailId = Path.GetFileNameWithoutExtension(path);
				// The item ID joins the container ID and the file name without its extension with
				// a colon; container "5" and file "03.jpg" give "5:03".
				string id = containerId + ":" + thumbnailId;

				// The URL points back to this host's HTTP server on the published port, under
				// /Thumbnail/{documentId}/{thumbnailId}.
				string contentUrl = string.Format(
					"http://{0}:{1}/Thumbnail/{2}/{3}",
					ctx.HostIPAddress, ctx.PublishedPort, documentId, thumbnailId
				);
				UPnPItem item = new UPnPItem()
				{
					ItemId = id,
					ItemName = fileInfo.Name,
					ItemClass = "object.item.imageItem.photo",
					ParentId = containerId,
					Res = new List<UPnPItem.UPnPRes>()
					{
						new UPnPItem.UPnPRes()
						{
							ContentUrl = contentUrl,
							ResourceSize = fileInfo.Length,
							ProtocolInfo = "http-get:*:image/jpeg:*"
						}
					}
				};
				workList.Add(item);

				// A pageSize of zero or less means no limit; otherwise the loop stops as soon as
				// pageSize items have been collected.
				if (0 < pageSize)
				{
					if (workList.Count == pageSize)
					{
						break;
					}
				}
			}
			return workList;			
		}

		/// <summary>サムネイルページ数を取得します。</summary>
		/// <returns>指定されたドキュメントのサムネイルファイル数</returns>
		/// <param name="documentId">ドキュメントのID</param>
		public int GetThumbnailCount(string documentId)
		{
			string workFolderPath = this.GetThumbnailFolderPath(documentId);
			int workCount = 0;
			if (Directory.Exists(workFolderPath))
			{
				// Only .jpg files directly inside the folder are counted; a missing folder counts
				// as 0.
				string[] workPaths = Directory.GetFiles(
					workFolderPath, "*.jpg", SearchOption.TopDirectoryOnly
				);
				workCount = workPaths.Length;
			}
			return workCount;
		}

		/// <summary>指定されたページのファイルパスを取得します。</summary>
		/// <returns>ファイルパス</returns>
		/// <param name="documentId">プリントドキュメントのID</param>
		/// <param name="pageId">ページのID</param>
		public string GetThumbnailFilePath(string documentId, string pageId)
		{
			string workFolderPath = this.GetThumbnailFolderPath(documentId);
			// The pad width comes from the current number of .jpg files, which matches the width
			// CopyThumbnails used when the folder holds exactly the files it copied; page ID "3"
			// with 10 files resolves to "03.jpg".
			string workFileName = this.GetThumbnailFileName(pageId, this.GetThumbnailCount(documentId));
			string workFilePath = Path.Combine(workFolderPath, workFileName);
			// Throws FileNotFoundException instead of returning null when no file has that name.
			if (!File.Exists(workFilePath))
			{
				throw new FileNotFoundException();
			}
			return workFilePath;
		}

		/// <summary>ドキュメントに紐づくサムネイルをコピーします。</summary>
		public void CopyThumbnails(string documentId, string[] thumbnailPaths)
		{
			string workFolderPath = this.GetThumbnailFolderPath(documentId);
			if (!Directory.Exists(workFolderPath))
			{
				Directory.CreateDirectory(workFolderPath);
			}
			for (int i = 0; i < thumbnailPaths.Length; i++)
			{
				string workPath = thumbnailPaths[i];
				// Each source is checked just before it is copied, so a missing file stops the
				// loop after the earlier pages have already been copied.
				if (!File.Exists(workPath))
				{
					throw new FileNotFoundException();
				}
				// Pages are numbered from 1 and padded to the digit count of the array length; ten
				// paths give "01.jpg" through "10.jpg".
				string workFileName = this.GetThumbnailFileName((i + 1).ToString(), thumbnailPaths.Length);
				string workFilePath = Path.Combine(workFolderPath, workFileName);
				// File.Copy without an overwrite flag throws IOException if a thumbnail with that
				// name already exists.
				File.Copy(thumbnailPaths[i], workFilePath);
			}
		}

		#endregion

		#region ドキュメントファイル

		/// <summary>ドキュメントファイルを格納するフォルダのパスを取得します。</summary>
		/// <returns>ドキュメントファイルを格納するフォルダのパスです。</returns>
		internal string GetDocumentFolderPath()
		{
			string workPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			return Path.Combine(workPath, Constants.PATH_DOCUMENT_FOLDER_NAME);
		}

		/// <summary>ドキュメントIdと一致するドキュメントを検索して、そのファイルへのパスを取得します。</summary>
		/// <returns>ドキュメントのパスです。ドキュメントIdと一致するドキュメントがない場合、nullが返ります。</returns>
		/// <param name="documentId">ドキュメントのID</param>
		public string GetDocumentFilePath(string documentId)
		{
			string workFolderPath = this.GetDocumentFolderPath();
			if (!Directory.Exists(workFolderPath))
			{
				return null;
			}
			// Any exception raised during the search, such as a failure to list or open a file, is
			// caught and reported as null.
			try
			{
				DirectoryInfo workFolderInfo = new DirectoryInfo(workFolderPath);
				return this.FindFolder(documentId, workFolderInfo);
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Depth-first search: each file in this folder is checked before the subfolders are
		/// searched, and the first match is returned.
		/// </summary>
		private string FindFolder(string documentId, DirectoryInfo directory)
		{
			if (directory == null)
			{
				return null;
			}
			FileInfo[] workFileInfoArray = directory.GetFiles();
			if (workFileInfoArray != null)
			{
				foreach (FileInfo fileInfo in workFileInfoArray)
				{
					// Opens the named alternate data stream of the file for reading; a file
					// without that stream gives an invalid handle and is skipped.
					using (SafeFileHandle workHandle = Win32API.CreateFile(
						fileInfo.FullName + FILE_NAME_META_DATA,
						DesiredAccess.GenericRead,
						ShareMode.FileShareRead,
						IntPtr.Zero,
						CreationDisposition.OpenExisting,
						FileAttributeFlags.Normal,
						IntPtr.Zero
					))
					{
						if (workHandle.IsInvalid || workHandle.IsClosed)
						{
							continue;
						}
						string workDocumentId = null;
						using (StreamReader workReader = new StreamReader(new FileStream(workHandle, FileAccess.Read)))
						{
							string infoString = workReader.ReadLine();
							while (infoString != null)
							{
								// Only the first line starting with "DocumentId: " is compared.
								// Its 12-character prefix is cut off, and a mismatch ends reading
								// that file.
								if (!string.IsNullOrEmpty(infoString) && infoString.StartsWith("DocumentId: "))
								{
									workDocumentId = infoString.Substring(12);
									if (string.Equals(documentId, workDocumentId))
									{
										return fileInfo.FullName;
									}
									else
									{
										break;
									}
								}
								infoString = workReader.ReadLine();
							}
						}
					}
				}
			}
			DirectoryInfo[] workDirectories = directory.GetDirectories();
			if (workDirectories != null)
			{
				foreach (DirectoryInfo child in workDirectories)
				{
					string workDocumentPath = this.FindFolder(documentId, child);
					if (!string.IsNullOrWhiteSpace(workDocumentPath))
					{
						return workDocumentPath;
					}
				}
			}
			return null;
		}

		/// <summary>ドキュメントの複製を作成します。</summary>
		/// <returns>複製したドキュメントのファイルパス</returns>
		/// <param name="documentId">ドキュメントのID</param>
		/// <param name="temporaryPath">ソースのファイルパス</param>
		/// <param name="title">ドキュメントのタイトル（ファイル名に使用します）</param>
		/// <param name="printDate">印刷日時（ファイル名に使用します）</param>
		public string CopyPdfDocument(string documentId, string temporaryPath, string title, DateTime printDate)
		{
			if (!File.Exists(temporaryPath))
			{
				throw new FileNotFoundException();
			}

			string workFolderPath = this.GetDocumentFolderPath();
			if (!Directory.Exists(workFolderPath))
			{
				Directory.CreateDirectory(workFolderPath);
			}

			// Characters that Windows does not allow in file names are removed from the title;
			// "A/B" becomes "AB".
			char[] workInvalidChars = Path.GetInvalidFileNameChars();
			string workFileName = title;
			if (0 <= workFileName.IndexOfAny(workInvalidChars))
			{
				//FileNameにWindowsファイル名として使用できない文字が入っていたら、除外する
				StringBuilder workNewFileName = new StringBuilder(workFileName);
				foreach (char invalidChar in workInvalidChars)
				{
					workNewFileName.Replace(invalidChar.ToString(), string.Empty);
				}
				workFileName = workNewFileName.ToString();
			}

			// The name is the print date and time in yyyy-MM-dd HH-mm-ss form, then " - ", the
			// cleaned title and ".pdf". The time part uses hyphens because colons are not allowed
			// in Windows file names.
			workFileName = string.Format(FILE_NAME_DOCUMENT, workFileName, printDate);
			string workFilePath = Path.Combine(workFolderPath, workFileName);
			// File.Copy throws if a file with the same date and title already exists, and in that
			// case no metadata is written.
			File.Copy(temporaryPath, workFilePath);

			// The ID stream is written only after the copy succeeds; FindFolder relies on it to
			// locate this file later.
			this.CreateDocumentMetaData(documentId, workFilePath);
			return workFilePath;
		}
		/// <summary>
		/// Writes the single line "DocumentId: {id}" into the file's alternate data stream,
		/// creating the stream if it is absent. This is the format FindFolder parses.
		/// </summary>
		private void CreateDocumentMetaData(string documentId, string filePath)
		{
			using (SafeFileHandle workHandle = Win32API.CreateFile(
				filePath + FILE_NAME_META_DATA,
				DesiredAccess.GenericWrite,
				ShareMode.FileShareRead,
				IntPtr.Zero,
				CreationDisposition.OpenAlways,
				FileAttributeFlags.Normal,
				IntPtr.Zero
			))
			using (StreamWriter workWriter = new StreamWriter(new FileStream(workHandle, FileAccess.Write)))
			{
				workWriter.WriteLine("DocumentId: {0}", documentId);
			}
		}

		#endregion

		/// <summary>ドキュメントとそのサムネイルを削除します。</summary>
		/// <param name="documentId">ドキュメントのID</param>
		public void DeleteDocumentAndThumbnails(string documentId)
		{
			//サムネイルフォルダの削除
			string workFolderPath = this.GetThumbnailFolderPath(documentId);
			// Thumbnails are removed first, together with everything in their folder. The PDF is
			// then located through its metadata stream and deleted only if it is found.
			if (Directory.Exists(workFolderPath))
			{
				Directory.Delete(workFolderPath, recursive:true);
			}
			//PDFファイルの削除
			string workFilePath = this.GetDocumentFilePath(documentId);
			if (!string.IsNullOrWhiteSpace(workFilePath) && File.Exists(workFilePath))
			{
				File.Delete(workFilePath);
			}
		}
	}
}
