/*
 * Watches entries in the user's Personal folder that match a fixed name filter, and keeps the
 * database's documents in line with the files on disk. Each delete, change or rename event is
 * queued under a lock, and RunWorkerThread then starts a worker thread only if none is running.
 * That worker empties the queue in one step and runs one merge pass, repeating until it finds the
 * queue empty. A merge pass looks up a file path for each stored document id, deletes the ids with
 * no path inside one new transaction, and refreshes the DLNA context's update id when a deletion
 * was attempted. The public Enqueue starts a merge without a file event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Transactions;
using Ralvirix.Telnezo.Common.DLNA.Context;
using Ralvirix.Telnezo.Common.DLNA.Logging;

namespace Ralvirix.Telnezo.Common.DLNA.ContentsManager
{
    /// <summary>
    /// Handouts用ファイルシステム監視
    /// </summary>
    class HandoutsFileSystemWatcher
    {
        /// <summary>
        /// ロギングカテゴリ
        /// </summary>
        private const string LogCategory = "FileSystemWatcher";

        /// <summary>
        /// 処理キュー
        /// </summary>
        private class QueueEntry
        {
            /// <summary>
            /// フルパス
            /// </summary>
            public string FullPath { get; set; }

            /// <summary>
            /// 変更タイプ (フラグ)
            /// </summary>
            public WatcherChangeTypes ChangeTypes { get; set; }
        }

        /// <summary>
        /// Signtonイベントオブジェクト
        /// </summary>
        private static volatile object _sync = new object();

        /// <summary>
        /// Signleton
        /// </summary>
        private static volatile HandoutsFileSystemWatcher _instance = null;

        /// <summary>
        /// この監視オブジェクトのインスタンスを取得する
        /// </summary>
        public static HandoutsFileSystemWatcher Instance
        {
            get
            {
                // The null check and Initialize both run under the lock, so concurrent first
                // callers get one watcher, already subscribed to events.
                lock (_sync)
                {
                    if (_instance == null)
                    {
                        _instance = new HandoutsFileSystemWatcher();
                        _instance.Initialize();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// ファイルシステム監視オブジェクト
        /// </summary>
        private FileSystemWatcher _watcher = null;

        /// <summary>
        /// 処理キュー
        /// </summary>
        private volatile Queue<QueueEntry> _queue = null;

        /// <summary>
        /// 処理キュー操作の排他制御用同期オブジェクト
        /// </summary>
        private volatile object _syncQueue = new object();

        /// <summary>
        /// 監視の後処理を実行するバックグラウンドスレッド
        /// </summary>
        private Thread _workerThread = null;

        /// <summary>
        /// バックグラウンド処理を実行中の場合はtrue
        /// </summary>
        private volatile bool _isThreadAlive = false;

        /// <summary>
        /// ロガー
        /// </summary>
        private HandoutsLogger logger = HandoutsLogger.Instance;

        /// <summary>
        /// バックグラウンドスレッドの制御用同期オブジェクト
        /// </summary>
        private volatile object _syncThreadControl = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        private HandoutsFileSystemWatcher()
        {
        }

        /// <summary>
        /// Singleton同期オブジェクトを初期化する
        /// </summary>
        private void Initialize()
        {
            //
            // Drectoryの監視
            //
            var path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            logger.Write(LogLevel.Debug, LogCategory, "FileSystemWatcher Initialize: {0}", path);

            // The queue is created before events are enabled, so the handlers never meet a null
            // queue.
            _queue = new Queue<QueueEntry>();

            _watcher = new FileSystemWatcher(path, Constants.PATH_DOCUMENT_FOLDER_NAME);
            _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite;
            _watcher.Changed += new FileSystemEventHandler(OnChanged);
            _watcher.Created += new FileSystemEventHandler(OnChanged);
            _watcher.Deleted += new FileSystemEventHandler(OnChanged);
            _watcher.Renamed += new RenamedEventHandler(OnRenamed);
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// ファイルシステム変更イベント
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            // Created events are also routed here but match no case, so they queue nothing.
            switch (e.ChangeType)
            {
                case WatcherChangeTypes.Deleted:
                case WatcherChangeTypes.Changed:
                    {
                        Enqueue(e);
                    }
                    break;
            }
        }

        /// <summary>
        /// ファイルシステム名称変更イベント
        /// </summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">イベント引数</param>
        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            // RenamedEventArgs derives from FileSystemEventArgs, so the shared Enqueue records
            // only the new path.
            Enqueue(e);
        }

        /// <summary>
        /// ダミーの処理を登録して、バックグラウンド処理開始する
        /// </summary>
        public void Enqueue()
        {
            lock (_syncQueue)
            {
                // The entry's contents are never read, because the worker only counts and clears
                // the queue. Any entry therefore triggers a full merge.
                _queue.Enqueue(new QueueEntry()
                {
                    ChangeTypes = WatcherChangeTypes.Changed,
                    FullPath = "DummyPath"
                });
            }

            RunWorkerThread();
        }

        /// <summary>
        /// 監視結果とバックグラウンド処理開始する
        /// </summary>
        /// <param name="e">変更元イベント引数</param>
        private void Enqueue(FileSystemEventArgs e)
        {
            QueueEntry queueEntry = new QueueEntry()
            {
                ChangeTypes = e.ChangeType,
                FullPath = e.FullPath
            };

            logger.Write(LogLevel.Debug, LogCategory, "FileSystemChanged. ChangeType: {0}, FullPath: {1}",
                queueEntry.ChangeTypes.ToString(),
                queueEntry.FullPath);

            lock (_syncQueue)
            {
                _queue.Enqueue(queueEntry);
            }

            RunWorkerThread();
        }

        /// <summary>
        /// スイッチ
        /// </summary>
        private void RunWorkerThread()
        {
            // The flag is tested and set under one lock, so two event threads cannot both start a
            // worker. The entry was queued before this call, so when a worker is already running
            // it will pick the entry up on its next loop.
            lock (_syncThreadControl)
            {
                if (_isThreadAlive)
                {
                    return;
                }
                _isThreadAlive = true;
            }

            //
            // バックグラウンド処理を起動する
            //
            _workerThread = new Thread(WorkerThread);
            _workerThread.Name = "FileSystemWatcherThread";
            _workerThread.Start();
        }

        /// <summary>
        /// 送信先サーバの監視結果処理
        /// ※送信先サーバフォルダの一覧とDBのDocument情報を整合性チェック
        ///   DB側にのみ存在してる、Documentの情報を削除する
        /// </summary>
        private void WorkerThread()
        {
            while (true)
            {
                // The short pause lets a burst of events pile up, so that one merge covers them
                // all.
                Thread.Sleep(10);

                lock (_syncQueue)
                {
                    // The flag is cleared while the queue lock is still held. An event queued
                    // after this check then finds the flag false and starts a new worker, so no
                    // entry is left without a merge.
                    if (_queue.Count == 0)
                    {
                        lock (_syncThreadControl)
                        {
                            _isThreadAlive = false;
                        }
                        break;
                    }

                    logger.Write(LogLevel.Trace, LogCategory, "Queue: {0} evnets.", _queue.Count);
                    // The whole batch collapses into one merge. For example, five queued events
                    // lead to one MergeDocument call.
                    _queue.Clear();
                }

                // The merge runs outside the queue lock so watcher events can keep queuing while
                // it works. A failed merge is only logged, so the worker goes on to clear its flag.
                try
                {
                    MergeDocument();
                }
                catch (Exception ex)
                {
                    logger.Write(LogLevel.Warn, LogCategory, "Merge Document", ex, stackTrace: true);
                }
            }
        }

        /// <summary>
        /// DB上に存在するDocumentIdリストを取得する
        /// </summary>
        /// <returns>DocumentIdリスト</returns>
        private List<string> GetDocumentIdList()
        {
            using (HandoutsContentsManager manager = new HandoutsContentsManager())
            {
                return manager.GetAllDocumentIdList();
            }
        }

        /// <summary>
        /// DB情報と実際のファイルの状況を突き合わせ、DB情報を上書きする
        /// 1. DBで幽霊Documentが実態がないものは削除
        /// Documentは存在するのに、実態がない物が存在する場合
        /// </summary>
        private void MergeDocument()
        {
            bool updated = false;

            // The ids are read in their own manager instance, which is disposed before any
            // deletion starts.
            List<string> documentIdList = GetDocumentIdList();
            HandoutsFileManager fileManager = new HandoutsFileManager();
            List<string> deleteTargetIdList = new List<string>();
 
            logger.Write(LogLevel.Debug, LogCategory, "Begin Merge Target:{0:#,0}", documentIdList.Count);

            //
            // DB格納する対象のDocument実態の存在チェック
            //
            string path;
            foreach (string documentId in documentIdList)
            {
                path = fileManager.GetDocumentFilePath(documentId);
                // A null, empty or whitespace path counts as a missing file, and that id is marked
                // for deletion.
                if (!String.IsNullOrWhiteSpace(path))
                {
                    logger.Write(LogLevel.Debug, LogCategory, "  [Merge] '{0}' exists: {1}", documentId, path);
                }
                else
                {
                    logger.Write(LogLevel.Debug, LogCategory, "  [Merge] '{0}' not exists.", documentId);
                    deleteTargetIdList.Add(documentId);
                }
            }

            int deleted = 0;
            try
            {
                // RequiresNew runs the deletions in a transaction of their own, apart from any
                // ambient one. If any DeleteDocument throws, Complete is skipped and disposing the
                // scope rolls back every deletion in the batch.
                using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew))
                using (HandoutsContentsManager manager = new HandoutsContentsManager())
                {
                    foreach (string documentId in deleteTargetIdList)
                    {
                        //
                        // 対応するファイルが無い場合のみ
                        // DBに消対象のDocumentIDがあるので消す
                        //
                        updated = true;
                        // updated is set before the delete call, so it stays true even when the
                        // transaction later rolls back. The update id is then still refreshed.
                        manager.DeleteDocument(documentId, true);
                        deleted++;
                    }
                    //
                    // コミット完了
                    //
                    scope.Complete();
                }
            }
            catch (Exception ex)
            {
                // ロールバック
                logger.Write(LogLevel.Warn, LogCategory, "Delete Document", ex, stackTrace: true);
                // After a rollback the count is reset so the summary log reports nothing deleted.
                // For example, with 10 ids and a failure on the 2nd delete, it logs 0/10 rather
                // than 1/10.
                deleted = 0;
            }

            // The count is logged against all stored ids, for example "2/10" when 2 of 10
            // documents had no file.
            logger.Write(LogLevel.Debug, LogCategory, "End Merge {0:#,0}/{1:#,0} document(s) deleted.", 
                deleted, documentIdList.Count);

            //
            // コンテンツの更新が発生した場合は、
            // DLNAサーバーの決められたマジックナンバーを変えて再起動を促す（変えるのは仕様が変わったため）
            //
            if (updated)
            {
                //
                // マジックナンバーの変更とコンテンツディレクトリー再生成
                //
                RDLNAContext.CurrentContext.RefreshUpdateId();
            }
        }
    }
}
