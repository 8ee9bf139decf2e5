using System;
using System.IO;
using System.Collections.Generic;

namespace FileSearch
{
    // CLASS: FilesystemMonitor
    // PURPOSE: watches directories (and their subdirectories) and reports
    // created, removed and renamed entries with their full paths
    internal class FilesystemMonitor
    {
        public delegate void EntryCreationHandler(string name);
        public event EntryCreationHandler NotifyEntryCreation;
        public delegate void EntryRemovalHandler(string name);
        public event EntryRemovalHandler NotifyEntryRemoval;
        public delegate void EntryRenameHandler(string newName, string oldName);
        public event EntryRenameHandler NotifyEntryRename;

        private List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();

        /// <summary>
        /// Watches {dirs} instead of the directories of the last call.
        /// Directories that do not exist are skipped.
        /// </summary>
        /// <param name="dirs">The root directories to be watched</param>
        public void SetDirsToWatch(string[] dirs)
        {
            foreach (FileSystemWatcher watcher in watchers)
                watcher.Dispose();
            watchers.Clear();
            foreach (string dir in dirs) {
                if (!Directory.Exists(dir))
                    continue;
                FileSystemWatcher watcher = new FileSystemWatcher(dir);
                watcher.IncludeSubdirectories = true;
                watcher.Created += new FileSystemEventHandler(HandleCreated);
                watcher.Deleted += new FileSystemEventHandler(HandleDeleted);
                watcher.Renamed += new RenamedEventHandler(HandleRenamed);
                watcher.EnableRaisingEvents = true;
                watchers.Add(watcher);
            }
        }

        //event forwarding
        private void HandleCreated(object sender, FileSystemEventArgs e)
        {
            if (NotifyEntryCreation != null)
                NotifyEntryCreation(e.FullPath);
        }
        private void HandleDeleted(object sender, FileSystemEventArgs e)
        {
            if (NotifyEntryRemoval != null)
                NotifyEntryRemoval(e.FullPath);
        }
        private void HandleRenamed(object sender, RenamedEventArgs e)
        {
            if (NotifyEntryRename != null)
                NotifyEntryRename(e.FullPath, e.OldFullPath);
        }
    }
}
