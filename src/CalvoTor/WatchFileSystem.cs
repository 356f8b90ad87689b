using System;
using System.Linq;
using System.IO;

namespace CalvoTor
{
    /// <summary>
    /// Logs changes to the configuration file in a single directory. A change requests a re-read
    /// through CalvoTor.ForceConfigReRead.
    /// </summary>
    class WatchFileSystem
    {
        private string watchPath = "";
        
        public WatchFileSystem(string path)
        {
            this.watchPath = path;
        }

        /// <summary>
        /// Is waiting for the file or directory changed
        /// </summary>
        public void Run()
        {
            // watchPath must name an existing directory, or the FileSystemWatcher constructor
            // throws.
            FileSystemWatcher watcher = new FileSystemWatcher(watchPath);

            watcher.IncludeSubdirectories = false;
            watcher.EnableRaisingEvents = true;
            watcher.Changed += new FileSystemEventHandler(ChangeFile);
            watcher.Deleted += new FileSystemEventHandler(DeleteFile);
            watcher.Created += new FileSystemEventHandler(CreateFile);
            watcher.Renamed += new RenamedEventHandler(RenameFile);

            try
            {
                // This blocks the calling thread for good. The handlers run on thread-pool
                // threads. The loop ends only through an exception, which is swallowed, or an
                // abort at stop; either way events are then switched off and the watcher released.
                while (true)
                {
                    watcher.WaitForChanged(WatcherChangeTypes.All);
                }
            }
            catch { }
            finally
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
        }


        /// <summary>
        /// If the watched file has been renamed event is fired
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">RenamedEventArgs</param>
        private void RenameFile(object sender, RenamedEventArgs e)
        {
            if (DirSync.DirSyncConfig == null) return;
            if (CalvoTor.DirSyncLogger == null) return;


            // e.FullPath is the new name. Renaming something to the config name is logged and
            // requests a re-read, but renaming the config file away is not. The comparison ignores
            // case and needs Filename as a full path.
            if (e.FullPath.ToLower() == DirSync.DirSyncConfig.Filename.ToLower())
            {
                CalvoTor.DirSyncLogger.LogIt(null,
                    string.Format("Config File renamed: {0}", e.FullPath),
                    Logger.LogLevel.FATAL,
                    Logger.LogType.FILELOG);
                CalvoTor.ForceConfigReRead = true;
            }
        }

        /// <summary>
        /// If the watched file has been deleted event is fired
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">FileSystemEventArgs</param>
        private void DeleteFile(object sender, FileSystemEventArgs e)
        {
            if (DirSync.DirSyncConfig == null) return;
            if (CalvoTor.DirSyncLogger == null) return;

            // The comparison ignores case, so Filename must be the same full path the watcher
            // reports.
            if (e.FullPath.ToLower() == DirSync.DirSyncConfig.Filename.ToLower())
            {
                CalvoTor.DirSyncLogger.LogIt(null,
                    string.Format("Config File deleted: {0}", e.FullPath),
                    Logger.LogLevel.FATAL,
                    Logger.LogType.FILELOG);
            }
        }

        /// <summary>
        /// If the watched file has been created event is fired
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">FileSystemEventArgs</param>
        private void CreateFile(object sender, FileSystemEventArgs e)
        {
            if (DirSync.DirSyncConfig == null) return;
            if (CalvoTor.DirSyncLogger == null) return;

            if (e.FullPath.ToLower() == DirSync.DirSyncConfig.Filename.ToLower())
            {
                CalvoTor.DirSyncLogger.LogIt(null,
                    string.Format("Config File created: {0}", e.FullPath),
                    Logger.LogLevel.INFO,
                    Logger.LogType.FILELOG);
                CalvoTor.ForceConfigReRead = true;
            }
        }



        /// <summary>
        /// If the watched file has been changed event is fired
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">FileSystemEventArgs</param>
        private void ChangeFile(object sender, FileSystemEventArgs e)
        {
            if (DirSync.DirSyncConfig == null) return;
            if (CalvoTor.DirSyncLogger == null) return;
            
            // Writing the log can itself raise Changed when the log file is in the watched
            // directory. This early return keeps that from looping back into the logger.
            if (e.FullPath.ToLower() == CalvoTor.DirSyncLogger.LogFileName.ToLower())
            {
                return;
            }

            if (e.FullPath.ToLower() == DirSync.DirSyncConfig.Filename.ToLower())
            {
                // One save often raises several Changed events. The flag means only one log line
                // and one re-read request are made until the reader resets it.
                if (CalvoTor.ForceConfigReRead == false)
                {
                    CalvoTor.DirSyncLogger.LogIt(null,
                        string.Format("Config File changed: {0}", e.FullPath),
                        Logger.LogLevel.INFO,
                        Logger.LogType.FILELOG);

                    CalvoTor.ForceConfigReRead = true;
                }
            }
        }
    }
}
