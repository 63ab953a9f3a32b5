/*
 * Exposes the media-server lifecycle and document intake to the connector. Start prepares the
 * per-user settings folder and database, starts a MediaServer and queues a sync of the database
 * with the documents folder, and Stop releases the server. AddDocument checks the print metadata
 * and PDF, copies the PDF and thumbnails through HandoutsFileManager under a new GUID, and stores
 * a PrintDocumentEntity. It then logs the print, refreshes the context update ID and passes the
 * document to Deliver, which notifies the chosen destinations through NotificationManager and
 * builds a message listing the ones that failed. Every failure before delivery goes through
 * CreateFailedResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ralvirix.Telnezo.Common.DLNA.Configuration;
using Ralvirix.Telnezo.Common.DLNA.ContentsManager;
using Ralvirix.Telnezo.Common.DLNA.Context;
using Ralvirix.Telnezo.Common.DLNA.Logging;
using Ralvirix.Telnezo.Common.DLNA.Notification;
using Ralvirix.Telnezo.Common.DLNA.UPnP;

namespace Ralvirix.Telnezo.Common.DLNA
{
    /// <summary>
    /// TELNEZO connectorから呼び出されるHandoutsの制御クラス
    /// </summary>
    public class HandoutsController
    {
        private const string LogCategory = "HandoutsController";

        /// <summary>
        /// Null until Start runs and null again after Stop, so calling Stop twice or before Start
        /// does nothing.
        /// </summary>
        private MediaServer _mediaServer;

        private HandoutsLogger logger = HandoutsLogger.Instance;

        /// <summary>
        /// メディアサーバーを開始する（初回はデータベースを作成する）
        /// </summary>
        public void Start()
        {
            // Settings live under the per-user local application data folder, and a missing
            // database file there is what triggers creation.
            var settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Constants.PATH_VENDOR_NAME, Constants.PATH_PRODUCT_NAME, Constants.PATH_SETTINGS_NAME);
            if (!Directory.Exists(settingsPath))
            {
                Directory.CreateDirectory(settingsPath);
            }
            // The database is created only when its file is missing, so an existing one is kept on
            // later starts.
            if (!File.Exists(Path.Combine(settingsPath, Constants.PATH_DATABASE_NAME)))
            {
                using (var manager = new HandoutsContentsManager())
                {
                    manager.CreateDatabase();
                }
            }

            _mediaServer = new MediaServer();
            _mediaServer.Start();

            // 起動時にDBとドキュメントフォルダの整合性を取る
            HandoutsFileSystemWatcher.Instance.Enqueue();

            logger.Write(LogLevel.Info, LogCategory, HandoutsResource.MessageMediaServiceStarted);
        }

        /// <summary>
        /// メディアサーバーを停止する
        /// </summary>
        public void Stop()
        {
            if (_mediaServer != null)
            {
                _mediaServer.Stop();
                _mediaServer = null;
            }
        }

        /// <summary>
        /// 送信先の一覧を取得する
        /// </summary>
        /// <returns>送信先の一覧。パブリッシャIDがない場合はnull</returns>
        public List<DestinationInfo> GetDestinationList()
        {
            // Returns null when no publisher ID is stored or the device service returns no list;
            // Deliver treats null as an empty list.
            return NotificationManager.Instance.GetDestinationList();
        }

        /// <summary>
        /// ドキュメントを追加して、指定された送信先へ配信する
        /// </summary>
        /// <param name="contents">印刷データ</param>
        /// <returns>追加結果</returns>
        public HandoutsAddDocumentResult AddDocument(HandoutsContents contents)
        {
            DateTime printDate;
            // The print date and time are joined with a space and parsed exactly with the
            // invariant culture. Missing OtherData, or text that does not match
            // DOCUMENT_DATE_FORMAT, is rejected before any file is touched.
            if (contents.OtherData == null || !DateTime.TryParseExact(contents.OtherData.PrintDate + " " + contents.OtherData.PrintTime,
                Constants.DOCUMENT_DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out printDate))
            {
                return CreateFailedResult(Constants.ERROR_CODE_ADD_DOC_INVALID_METADATA, null);
            }
            // A missing PDF is also rejected before a document ID exists, so neither early return
            // leaves anything to clean up.
            if (!File.Exists(contents.DocumentFilePath))
            {
                return CreateFailedResult(Constants.ERROR_CODE_ADD_DOC_PDF_NOT_FOUND, null);
            }

            // The "D" format gives the hyphenated 36-character GUID, which is passed to both file
            // copies and to the entity.
            var documentId = Guid.NewGuid().ToString("D");
            var fileManager = new HandoutsFileManager();
            // errorCode is advanced before each step, so an exception reports the step that was
            // running: folder during the PDF copy, thumbnail during the thumbnail copy, and
            // invalid metadata while the entity is built or stored.
            var errorCode = Constants.ERROR_CODE_ADD_DOC_FOLDER;
            try
            {
                fileManager.CopyPdfDocument(documentId, contents.DocumentFilePath, contents.OtherData.JobName, printDate);
                errorCode = Constants.ERROR_CODE_ADD_DOC_THUMBNAIL;
                // A null thumbnail array is replaced by an empty one.
                fileManager.CopyThumbnails(documentId, contents.Thumbnails ?? new string[0]);

                errorCode = Constants.ERROR_CODE_ADD_DOC_INVALID_METADATA;
                var entity = new PrintDocumentEntity(documentId, contents);
                // The parsed date is set after construction, so the entity carries the value that
                // passed validation.
                entity.PrintDate = printDate;
                using (var manager = new HandoutsContentsManager())
                {
                    manager.AddDocument(entity);
                }
            }
            catch (Exception ex)
            {
                // 途中までコピーしたファイルは残さない
                fileManager.DeleteDocumentAndThumbnails(documentId);
                return CreateFailedResult(errorCode, ex);
            }

            // Printing is logged only after the document is stored, and then the update ID is
            // refreshed. An exception here is outside the try, so it reaches the caller.
            using (var logManager = new LogManager())
            {
                logManager.LogPrinted(printDate, contents.NumberOfPages);
            }
            RDLNAContext.CurrentContext.RefreshUpdateId();

            // With no destinations the add counts as a success: the failed list is empty and no
            // Message is set.
            if (contents.Destinations == null || contents.Destinations.Length == 0)
            {
                return new HandoutsAddDocumentResult() { FailedDestinationInfo = new List<DestinationInfo>() };
            }
            return Deliver(documentId, contents);
        }

        /// <summary>
        /// 設定画面を表示する
        /// </summary>
        public void ShowConfigurationWindow()
        {
            // ShowDialog blocks until the window closes, and the using block then disposes the
            // window.
            using (var window = new ConfigurationWindow())
            {
                window.ShowDialog();
            }
        }

        /// <summary>
        /// 追加したドキュメントを送信先へ配信し、配信できた送信先を利用分析に記録する
        /// </summary>
        private HandoutsAddDocumentResult Deliver(string documentId, HandoutsContents contents)
        {
            // 通知できるまでは、指定された送信先をすべて失敗として扱う
            var failed = contents.Destinations.Select(id => new DestinationInfo() { DestinationId = id }).ToList();
            // Any exception during lookup, notification or logging is caught and logged as a
            // warning, and failed keeps whatever it held. If the throw came before failed was
            // reassigned, every requested destination is reported as failed.
            try
            {
                // DestinationIdは送信先一覧での1から始まる位置
                var destinationList = NotificationManager.Instance.GetDestinationList() ?? new List<DestinationInfo>();
                // Requested IDs that are not in the list are left out of targets. For example,
                // requesting {1,3} against a two-entry list targets only 1, and 3 stays in failed.
                var targets = destinationList.Where(d => contents.Destinations.Contains(d.DestinationId)).ToList();
                var failedDeviceIds = NotificationManager.Instance.Notify(documentId, targets.Select(t => t.DestinationDeviceId).ToList());

                // 一覧にない送信先と、通知できなかった送信先が失敗
                failed = failed.Where(f => !targets.Exists(t => t.DestinationId == f.DestinationId))
                    .Concat(targets.Where(t => failedDeviceIds.Contains(t.DestinationDeviceId))).ToList();
                // Only targets whose device IDs were not returned as failed are logged as
                // delivered, each with the current time and the page count.
                using (var logManager = new LogManager())
                {
                    foreach (var target in targets.Where(t => !failedDeviceIds.Contains(t.DestinationDeviceId)))
                    {
                        logManager.LogDelivered(DateTime.Now, target.DestinationDeviceId, contents.NumberOfPages);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Write(LogLevel.Warn, LogCategory, "Failed to notify the document", ex, true);
            }

            var result = new HandoutsAddDocumentResult() { FailedDestinationInfo = failed };
            if (failed.Count == 0)
            {
                result.Message = HandoutsResource.MessageSucceededToNotify;
            }
            else
            {
                // Destinations never found in the list have no name, so their numeric ID is shown
                // instead.
                var names = failed.Select(f => f.DestinationName ?? f.DestinationId.ToString());
                result.Message = HandoutsResource.MessageFailedToNotifyHead + Environment.NewLine
                    + string.Join(Environment.NewLine, names) + Environment.NewLine + HandoutsResource.MessageFailedToNotifyFoot;
            }
            return result;
        }

        /// <summary>
        /// ドキュメント追加失敗の結果を作成する
        /// </summary>
        private HandoutsAddDocumentResult CreateFailedResult(int errorCode, Exception ex)
        {
            // {0:X} writes the error code in hexadecimal in the log, and the user message formats
            // the same code through the resource string.
            logger.Write(LogLevel.Error, LogCategory, string.Format("Failed to add the document. ErrorCode: {0:X}", errorCode), ex, true);
            // On failure FailedDestinationInfo is an empty list, not null.
            return new HandoutsAddDocumentResult()
            {
                Message = string.Format(HandoutsResource.MessageFailedToAddDocument, errorCode),
                FailedDestinationInfo = new List<DestinationInfo>()
            };
        }
    }
}
