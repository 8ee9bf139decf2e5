using System;
using System.Windows.Forms;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using System.Management;

namespace FileSearch
{
    // CLASS: PathEnumerator
    // PURPOSE: an enumerator for the class Path (see below)
    internal class PathEnumerator : IEnumerator
    {
        private Path path;
        private int currentIndex = -1;

        public PathEnumerator(Path path)
        {
            this.path = path;
        }
        //moves the next element of the path
        public bool MoveNext()
        {
            return ++currentIndex < path.Count;
        }
        public void Reset()
        {
            currentIndex = -1;
        }
        // returns the name of the current entry
        public Object Current {
            get {
                // Current is only valid after a MoveNext that returned true, and not after the end
                // has been passed.
                if (currentIndex >= 0 && currentIndex < path.Count)
                    return path[currentIndex];
                else
                    throw new InvalidOperationException();
            }
        }
    }
    // ================================================= 
    
    // CLASS: Path
    // PURPOSE: a class to store the path to a file whithout the file name
    // i.e something like c:\Program Files\FileSearch\
    // visit your computer console and type dir /s /b | more
    internal class Path : IEnumerable
    {
        private string[] names; //the array of directory names

        public Path(string[] names)
        {
            this.names = names;
        }
        // Property: Count
        // PURPOSE: returns the number of directory names in the path
        public int Count {
            get { return names.Length; }
        }
        public string At(int index)
        {
            return names[index];
        }
        public string this[int index] {
            get { return At(index); }
        }

        public IEnumerator GetEnumerator()
        {
            return new PathEnumerator(this);
        }

        public override string ToString()
        {
            string str = "";
            foreach (string name in this)
                str += "/" + name;
            return "<" + GetType().Name + " " + str + ">";
        }
        //statics

        // FUNCTION: Path.ParseFilesystem
        // PURPOSE: returns the path from a string
        // c:\foo\bar\baz.txt -> Path["foo","bar"]
        public static Path ParseFilesystem(string pathStr, bool removeLastEntry)
        {
            char[] delimiter = { '\\', '/' };
            string[] names = pathStr.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
            if (removeLastEntry) {
                string[] _names = new string[names.Length-1];
                Array.Copy(names, _names, names.Length-1);
                return new Path(_names);
            }
            return new Path(names);
        }
        // FUNCTION: Path.ParseFilesystem
        // PURPOSE: same as above but also returns the last entry (usually the filename)
        public static Path ParseFilesystem(string pathStr, out string lastElement)
        {
            char[] delimiter = { '\\', '/' };
            string[] names = pathStr.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
            int len = names.Length;
            if (len < 1)
                throw new Exception("ParseFilesystem: names.Length < 1");
            lastElement = names[len-1];

            string[] _names = new string[len-1];
            Array.Copy(names, _names, len - 1);
            return new Path(_names);
        }
    }
    // ============================================================= 
    
    // CLASS: EntryInfo
    // PURPOSE: to store the properties of an entry on the filesystem
    [Serializable]
    internal class EntryInfo : ISerializable
    {
        public enum Type :int { root, drive, dir, file }
        private byte type;
        private string name;
        private bool excludeWhenSearch;

        public Type EntryType {
            get { return (Type)type; }
        }
        public string Name {
            get { return name; }
            set { this.name = value; }
        }
        public bool ExcludeWhenSearch {
            get { return excludeWhenSearch; }
        }

        public EntryInfo(Type type, string name, bool excludeWhenSearch)
        {
            this.type = (byte)type;
            this.Name = name;
            this.excludeWhenSearch = excludeWhenSearch;
        }

        public override string ToString()
        {
            return "<" + GetType().Name + " type=" + EntryType + 
                " name=" + Name + " excludeWhenSearch=" + excludeWhenSearch + ">";
        }
        // -------------------
        // serializable interface stuff
        // -------------------
        protected EntryInfo(SerializationInfo info, StreamingContext ctx)
        {
            // The keys "f1".."f3" must match GetObjectData, or streams written earlier will no
            // longer read.
            type = info.GetByte("f1");
            Name = info.GetString("f2");
            excludeWhenSearch = info.GetBoolean("f3");
        }
        public void GetObjectData(SerializationInfo info, StreamingContext ctx)
        {
            info.AddValue("f1", type);
            info.AddValue("f2", Name);
            info.AddValue("f3", excludeWhenSearch);
        }
        // -------------------
        // END serializable interface stuff
        // -------------------

        public void WriteToStream(BinaryWriter writer)
        {
            // The field order is type byte, name, bool. ReadFromStream has to read them in this
            // same order.
            writer.Write(type);
            writer.Write(Name);
            writer.Write(excludeWhenSearch);
        }
        public static EntryInfo ReadFromStream(BinaryReader reader)
        {
            // The byte is cast without a check, so a value outside 0..3 yields an undefined Type.
            Type type = (Type)reader.ReadByte();
            string name = reader.ReadString();
            bool excludeWhenSearch = reader.ReadBoolean();
            return new EntryInfo(type, name, excludeWhenSearch);
        }
    }
    // ============================================================= 
    
    // CLASS: EntryNode
    // PURPOSE: to store an entry in a tree-type data structure
    [Serializable]
    internal class EntryNode : ISerializable
    {
        // structure of the tree
        // EntryNode entry1 = new EntryNode(null, info1);
        //  |
        //  ---EntryNode entry2 = new EntryNode(entry1, info2);
        //      |
        //      -----EntryNode entry3 = new EntryNode(entry2, info3);
        //     . 
        //     .
        //     .
    	//
    	
        private EntryNode parent;
        private EntryInfo info;
        private SortedList<string, EntryNode> children = new SortedList<string, EntryNode>();

        public EntryNode(EntryNode parent, EntryInfo info)
        {
            this.parent = parent;
            this.info = info;
        }
        // -------------------
        // serializable interface stuff
        // -------------------
        protected EntryNode(SerializationInfo info, StreamingContext ctx)
        {
            this.info = (EntryInfo)info.GetValue("info", typeof(EntryInfo));
            int count = info.GetInt32("count");
            for (int i = 0; i < count; i++) {
                EntryNode node = (EntryNode)info.GetValue("n" + i, typeof(EntryNode));
                node.parent = this;
                children.Add(node.info.Name, node);
            }
        }
        public void GetObjectData(SerializationInfo info, StreamingContext ctx)
        {
            info.AddValue("info", this.info);
            info.AddValue("count", children.Count);
            int j = 0;
            foreach (EntryNode node in children.Values) {
                info.AddValue("n" + j, node);
                ++j;
            }
        }
        // -------------------
        // END serializable interface stuff
        // -------------------

        public void WriteToStream(BinaryWriter writer)
        {
            info.WriteToStream(writer);
            writer.Write(children.Count);
            foreach (EntryNode node in children.Values)
                node.WriteToStream(writer);
        }
        public static EntryNode ReadFromStream(BinaryReader reader)
        {
            // The node is built with a null parent. Only the outermost call keeps it, which makes
            // the loaded root have a null parent as FullPath expects. Every child gets its parent
            // set right after.
            EntryNode node = new EntryNode(null, EntryInfo.ReadFromStream(reader));
            // The stream layout is the EntryInfo record (a type byte, a length-prefixed name, a
            // bool), then an Int32 child count, then that many child records, depth first.
            // WriteToStream writes this same order, and changing either side breaks older files.
            int childCount = reader.ReadInt32();
            for (int i = 0; i < childCount; ++i) {
                EntryNode childNode = ReadFromStream(reader);
                childNode.parent = node;
                // If two children in the stream share a name, SortedList.Add throws and the load
                // fails.
                node.children.Add(childNode.info.Name, childNode);
            }
            return node;
        }

        /// <summary>
        /// Add a node to the tree
        /// </summary>
        /// <param name="info">The EntryInfo object</param>
        /// <returns>Returns a reference to the added node</returns>
        public EntryNode Add(EntryInfo info)
        {
            // Add replaces a child with the same name instead of throwing. The new node starts
            // without children, so re-adding a directory drops the subtree already under it.
            lock (this)
            {
                EntryNode node = new EntryNode(this, info);
                if (children.ContainsKey(node.info.Name))
                    children.Remove(node.info.Name);
                children.Add(node.info.Name, node);
                return node;
            }
        }
        /// <summary>
        /// Removes a node (with entryname={name}) from the tree
        /// </summary>
        /// <param name="name">The entryname of the node</param>
        public void Remove(string name)
        {
            lock (this)
            {
                children.Remove(name);
            }
        }
        /// <summary>
        /// Adds a node with its children to the tree, replacing a child with the same name
        /// </summary>
        /// <param name="node">The node, already removed from its old parent</param>
        public void Add(EntryNode node)
        {
            lock (this)
            {
                node.parent = this;
                children[node.info.Name] = node;
            }
        }
        public EntryNode Get(string name)
        {
            EntryNode node;
            children.TryGetValue(name, out node);
            return node;
        }
        /// <summary>
        /// Check whether the node {name} is contained or not
        /// </summary>
        /// <param name="name">The entry name of the node</param>
        /// <returns>True/False</returns>
        public bool Contains(string name)
        {
            return children.ContainsKey(name);
        }

        public EntryInfo Info { 
            get { return info; } 
        }
        public IList<EntryNode> Children {
            get { return children.Values; }
        }
        // FUNCTION: EntryNode.FullPath
        // PURPOSE: returns the full path of this node
        // Node(root, "c:") / Node(Node("c:"), "foo") / Node(Node(Node("c:"), "foo"), "bar")
        // -> Output: c:\foo\bar
        public string FullPath()
        {
            // The root has no parent and gives an empty string. Its direct children, the drives,
            // give just their name, so no leading separator appears. Example: root, then "c:",
            // then "foo" gives c:\foo.
            if (parent == null)
                return "";
            else if (parent.parent == null)
                return info.Name;
            else
                return parent.FullPath() + "\\" + info.Name;
        }
    }
    // ============================================================= 
    
    // CLASS: EntryIndexer
    // PURPOSE: indexes and searches among entries
    internal class EntryIndexer
    {
        private EntryNode rootNode;     //the root node of the tree
        private int entryCount;         //the number of entries (for growing the progress bar)
        private int lastSearchProgress; //the last search progress
        //event notifying of search progress
        public delegate void SearchProgressHandler(int progress, bool done, StringCollection matches);
        public event SearchProgressHandler NotifySearchProgress;

        public int EntryCount {
            get { return entryCount; }
        }

        //constructor
        public EntryIndexer()
        {
            EntryInfo info = new EntryInfo(EntryInfo.Type.root, "<Root node>", true);
            rootNode = new EntryNode(null, info);
            entryCount = 1;
        }
        //event forwarding
        private void OnNotifySearchProgress(int progress, bool done, StringCollection matches)
        {
            if(NotifySearchProgress != null)
                NotifySearchProgress(progress, done, matches);
        }

        /// <summary>
        /// Adds all entries to {path} if exists (path can not be null).
        /// The child entries of a directory
        /// are automatically added as well (but not the files/directorys of the subdirs of the child)
        /// </summary>
        /// <param name="path">The path where the entries are to be added</param>
        /// <param name="infos">Array of EntryInfo to be added</param>
        /// <returns>True if the path exists, otherwise false</returns>
        public bool Add(Path path, EntryInfo[] infos)
        {
            EntryNode node;
            lock (this)
            {
                node = rootNode;
                // Walks one name per level starting at the root. Path["c:","foo"] reaches the
                // "foo" node under drive "c:". Any missing level makes the method return false
                // without adding anything.
                foreach (string name in path)
                {
                    if (node.Contains(name))
                        node = node.Get(name);
                    else
                        return false;
                }
                foreach (EntryInfo info in infos)
                {
                    node.Add(info);
                    // The count goes up for every info, even one that replaced an existing child
                    // of the same name, so the count can be higher than the real number of nodes.
                    ++entryCount;
                }
                return true;
            }
        }
        /// <summary>
        /// Removes {name} if present in path {path}
        /// </summary>
        /// <param name="path">The path in the tree to be searched</param>
        /// <param name="name">The entryname of the entry to be removed</param>
        /// <returns>True if {path} is present in the tree, otherwise false</returns>
        public bool Remove(Path path, string name)
        {
            lock (this)
            {
                EntryNode node = rootNode;
                foreach (string _name in path) {
                    if (node.Contains(_name))
                        node = node.Get(_name);
                    else 
                        return false;
                }
                if (node.Contains(name)) {
                    node.Remove(name);
                    // Only the removed node itself is subtracted. Its descendants leave the tree
                    // but are still counted.
                    --entryCount;
                }
                return true;
            }
        }
        /// <summary>
        /// Moves {oldName} in {oldPath} with its children to {newName} in {newPath}
        /// </summary>
        /// <returns>True if the entry and both paths are present, otherwise false</returns>
        public bool Move(Path oldPath, string oldName, Path newPath, string newName)
        {
            lock (this)
            {
                EntryNode oldParent = Find(oldPath);
                EntryNode newParent = Find(newPath);
                EntryNode node = oldParent == null ? null : oldParent.Get(oldName);
                if (node == null || newParent == null)
                    return false;
                oldParent.Remove(oldName);
                node.Info.Name = newName;
                newParent.Add(node);
                return true;
            }
        }
        // PURPOSE: returns the node at {path}, or null if a level of it is missing
        private EntryNode Find(Path path)
        {
            EntryNode node = rootNode;
            foreach (string name in path) {
                if (!node.Contains(name))
                    return null;
                node = node.Get(name);
            }
            return node;
        }
        // recursive
        // PURPOSE: search for regex matches recursively in the tree
        private void Search(EntryNode node, Regex regex, StringCollection matches, ref int done)
        {
            // The root and drive nodes are created with excludeWhenSearch set to true, so they are
            // walked but never reported as matches.
            if (!node.Info.ExcludeWhenSearch)
                if (regex.IsMatch(node.Info.Name))
                    matches.Add(node.FullPath());
            ++done;
            // entryCount counts the root and every info passed to Add. A replaced duplicate name
            // is counted again, so done can fall short of entryCount and the percent may never
            // reach 100 before the final call with done set to true.
            int progress = entryCount > 0 ? (int)(done * 100.0 / entryCount) : 100;
            if (progress != lastSearchProgress) {
                lastSearchProgress = progress;
                // Handlers run on the search thread while the indexer lock is held. The matches
                // collection passed to them is the same one that keeps growing.
                OnNotifySearchProgress(progress, false, matches);
            }
            foreach (EntryNode n in node.Children)
                Search(n, regex, matches, ref done);
        }

        /// <summary>
        /// Searches all regex matches in the tree
        /// </summary>
        /// <param name="regex">An instance of Regex</param>
        /// <param name="matches">This list will store all search matches in the end</param>
        public void Search(Regex regex, StringCollection matches)
        {
            lock (this)
            {
                int done = 0;
                lastSearchProgress = 0;
                // lastSearchProgress is reset before the walk, so a new search at 0% does not
                // announce a change.
                Search(rootNode, regex, matches, ref done);
                OnNotifySearchProgress(100, true, matches);
            }
        }

        /// <summary>
        /// Writes all nodes to a file
        /// </summary>
        /// <param name="fileName">The filename of the file to be written to</param>
        public void SaveToFile(string fileName)
        {
            lock (this)
            {
                // FileMode.Create truncates an existing file. If writing throws partway, the file
                // is left cut short.
                using (Stream stream = File.Open(fileName, FileMode.Create)) {
                    BinaryWriter writer = new BinaryWriter(stream);
                    // The count comes first so LoadFromFile can read it before the tree.
                    writer.Write(entryCount);
                    rootNode.WriteToStream(writer);
                    writer.Close();
                    stream.Close();
                }
            }
        }
        /// <summary>
        /// Reads all nodes from a file
        /// </summary>
        /// <param name="fileName">The filename of the file to be read from</param>
        public void LoadFromFile(string fileName)
        {
            lock (this)
            {
                using (Stream stream = File.Open(fileName, FileMode.Open)) {
                    BinaryReader reader = new BinaryReader(stream);
                    // The leading Int32 is the entry count written by SaveToFile. It is read back
                    // instead of recounting the tree.
                    int count = reader.ReadInt32();
                    // rootNode and entryCount are replaced only after the whole tree has been read.
                    // If reading throws, the old tree and its count stay in use.
                    rootNode = EntryNode.ReadFromStream(reader);
                    entryCount = count;
                    reader.Close();
                    stream.Close();
                }
                GC.Collect();
            }
        }
        /// <summary>
        /// Recreates the tree by deleting all nodes, 
        /// but the root node will be left in the tree
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                EntryInfo info = new EntryInfo(EntryInfo.Type.root, "<Root node>", true);
                rootNode = new EntryNode(null, info);
                entryCount = 1;
            }
        }
    }
    // ============================================================= 
    // CLASS: SearchEngine
    // PURPOSE: interface class between the GUI and the searching/indexing threads
    internal class SearchEngine
    {
        //event notifying of index progress
        public delegate void IndexProgressHandler(string rootDir, int entriesCount, bool done);
        public event IndexProgressHandler NotifyIndexProgress;
        //event notifying of search progress
        public event EntryIndexer.SearchProgressHandler NotifySearchProgress {
            add { indexer.NotifySearchProgress += value; }
            remove { indexer.NotifySearchProgress -= value; }
        }
        //event notifying that the loading of the index has been done
        public delegate void LoadDoneHandler(bool wasError);
        public event LoadDoneHandler NotifyLoadDone;
        //event notifying that the saving of the index has been done
        public delegate void SaveDoneHandler();
        public event SaveDoneHandler NotifySaveDone;

        //private members
        private EntryIndexer indexer;
        private FilesystemScanner scanner;
        private int entriesCount;
        private Thread scanThread;      //used for indexing
        private Thread searchThread;    //used for searching
        private Regex searchRegex;              //stores the search settings
        private StringCollection searchMatches;//the match list of the individual search

        private FilesystemMonitor monitor;

        private Thread filerThread;     //used for saving, loading, ...the index
        private string indexFileName;

        private StringCollection drives;
        private bool refreshDriveList;
        private Config config;

        //constructor
        public SearchEngine(Config config)
        {
            this.config = config;
            indexer = new EntryIndexer();
            scanner = new FilesystemScanner();
            searchMatches = new StringCollection();
            monitor = new FilesystemMonitor();
            //connect to events of the scanner
            scanner.NotifyBeginScan += new FilesystemScanner.BeginScanHandler(HandleBeginScan);
            scanner.NotifyAddEntries += new FilesystemScanner.AddEntriesHandler(HandleAddEntries);
            scanner.NotifyEndScan += new FilesystemScanner.EndScanHandler(HandleEndScan);
            //connect to events of the monitor
            monitor.NotifyEntryCreation += new FilesystemMonitor.EntryCreationHandler(HandleEntryCreation);
            monitor.NotifyEntryRemoval += new FilesystemMonitor.EntryRemovalHandler(HandleEntryRemoval);
            monitor.NotifyEntryRename += new FilesystemMonitor.EntryRenameHandler(HandleEntryRename);
            //load the logical drives
            LoadDriveList(false);
        }

        public string[] GetDrives() {
            string[] str = new string[drives.Count];
            int i = 0;
            foreach (string drv in drives) {
                str[i++] = drv;
            }
            return str;
        }
        public string DrivesToString(StringCollection driveList) {
            string driveStr = "";
            foreach (string str in driveList)
                driveStr = driveStr + str + ";";
            return driveStr;
        }
        public StringCollection StringToDrives(string str) {
            char[] delimiter = { ';' };
            string[] strDrives = str.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
            StringCollection driveList = new StringCollection();
            foreach (string name in strDrives)
                driveList.Add(name);
            return driveList;
        }

        public void UpdateDriveList() {
            StringCollection drives = FilesystemUtils.GetFixedLogicalDrives();
            config.drives = DrivesToString(drives);
            config.Save();
        }
        /// <summary>
        /// With refresh true the saved list is thrown away, so the drives are queried again and
        /// saved to the config.
        /// </summary>
        private void LoadDriveList(bool refresh) {
            if (refresh)
                drives = new StringCollection();
            else {
                drives = StringToDrives(config.drives);
                if (drives == null)
                    drives = new StringCollection();
            }
            if (drives.Count <= 0) {
                drives = FilesystemUtils.GetFixedLogicalDrives();
                config.drives = DrivesToString(drives);
                config.Save();
            }
            foreach (string drv in drives) {
                EntryInfo info = new EntryInfo(EntryInfo.Type.drive, drv, true);
                EntryInfo[] infos = new EntryInfo[] { info };
                // An empty Path adds each drive node directly under the root. Drives are marked as
                // excluded from search.
                indexer.Add(new Path(new string[0]), infos);
            }
            int i = 0;
            // The watcher gets "c:\"-style roots with a trailing separator, while the tree nodes
            // keep the bare drive name.
            string[] dirs = new string[drives.Count];
            foreach (string drv in drives) {
                dirs[i++] = drv.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            }
            monitor.SetDirsToWatch(dirs);
        }
        //event forwarding
        private void OnNotifyIndexProgress(string rootDir, int entriesCount, bool done)
        {
            if (NotifyIndexProgress != null)
                NotifyIndexProgress(rootDir, entriesCount, done);
        }

        /// <summary>
        /// Indexes all logical drives but runs asynchronous
        /// </summary>
        public void ReindexAsync(bool refreshDriveList)
        {
            // This field is read by Reindex on the new thread, so it has to be set before Start.
            this.refreshDriveList = refreshDriveList;
            scanThread = new Thread(new ThreadStart(Reindex));
            scanThread.Priority = ThreadPriority.BelowNormal;
            scanThread.Start();
        }
        /// <summary>
        /// Indexes all logical drives but runs synchronous
        /// </summary>
        public void Reindex() {
            //clear/recreate the index
            OnNotifyIndexProgress("", 0, false);
            // The progress count is reset here, but indexer.Clear restarts its own count at 1 for
            // the root.
            entriesCount = 0;
            indexer.Clear();
            // The drives are reloaded after Clear because Clear removes the drive nodes that
            // LoadDriveList adds back.
            LoadDriveList(refreshDriveList);
            StringCollection dirs = new StringCollection();
            foreach (string name in drives)
                dirs.Add(name.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar);
            scanner.Scan(dirs);
            OnNotifyIndexProgress("", indexer.EntryCount, true);
        }

        /// <summary>
        /// Sets the search options (i.e takes an instance of the Regex class)
        /// </summary>
        /// <param name="regex">An instance of Regex</param>
        public void SetSearchOptions(Regex regex)
        {
            searchRegex = regex;
        }
        /// <summary>
        /// Runs the search asynchronous (see below)
        /// </summary>
        public void SearchAsync()
        {
            searchThread = new Thread(new ThreadStart(Search));
            searchThread.Priority = ThreadPriority.AboveNormal;
            searchThread.Start();
        }
        /// <summary>
        /// Performs a search on the index with the settings set in SetSearchOptions()
        /// </summary>
        public void Search() {
            // The shared list is cleared under the indexer lock, so an earlier search thread
            // still filling it finishes first.
            lock (indexer) {
                searchMatches.Clear();
                indexer.Search(searchRegex, searchMatches);
            }
        }

        /// <summary>
        /// Saves the index asynchronous
        /// </summary>
        /// <param name="fileName">The filename to be written to</param>
        public void SaveIndexAsync(string fileName)
        {
            indexFileName = fileName;
            filerThread = new Thread(new ThreadStart (SaveIndex));
            filerThread.Priority = ThreadPriority.Normal;
            filerThread.Start();
        }
        /// <summary>
        /// Saves the index synchronous
        /// </summary>
        private void SaveIndex()
        {
            indexer.SaveToFile(indexFileName);
            OnNotifySaveDone();
        }
        /// <summary>
        /// Saves the index synchronous
        /// </summary>
        /// <param name="fileName">The filename to be written to</param>
        public void SaveIndexSync(string fileName)
        {
            indexFileName = fileName;
            indexer.SaveToFile(indexFileName);
        }

        /// <summary>
        /// Loads an index  asynchronous
        /// </summary>
        /// <param name="fileName">The filename of the index</param>
        public void LoadIndexAsync(string fileName)
        {
            indexFileName = fileName;
            filerThread = new Thread(new ThreadStart(LoadIndex));
            filerThread.Priority = ThreadPriority.Normal;
            filerThread.Start();
        }
        /// <summary>
        /// Loads an index  synchronous
        /// </summary>
        public void LoadIndex()
        {
            bool wasError = false;
            try { 
                indexer.LoadFromFile(indexFileName);
            } catch { wasError = true; }
            OnNotifyLoadDone(wasError);
        }

        //handle scanner events
        private void HandleBeginScan() {
            //nothing to do here
        }

        /// <summary>
        /// Runs on the scan thread. NotifyIndexProgress handlers are called from that thread.
        /// </summary>
        private void HandleAddEntries(string rootDir, Path path, EntryInfo[] infos) {
            entriesCount += infos.Length;
            indexer.Add(path, infos);
            OnNotifyIndexProgress(rootDir, entriesCount, false);
        }

        private void HandleEndScan() {
            //nothing to do here
        }

        //handle monitor events
        public void HandleEntryCreation(string name) {
            string lastElement;
            // A monitor path like "c:\foo\new.txt" becomes parent Path["c:","foo"] and leaf
            // "new.txt". If the parent is not indexed, the indexer ignores the entry.
            Path path = Path.ParseFilesystem(name, out lastElement);
            EntryInfo info;
            // The entry may already be gone when the event is handled. In that case nothing is
            // added.
            if (File.Exists(name))
                info = new EntryInfo(EntryInfo.Type.file, lastElement, false);
            else if (Directory.Exists(name))
                info = new EntryInfo(EntryInfo.Type.dir, lastElement, false);
            else
                return;
            EntryInfo[] infos = new EntryInfo[]{info};
            indexer.Add(path, infos);
        }

        public void HandleEntryRemoval(string name) {
            string lastElement;
            Path path = Path.ParseFilesystem(name, out lastElement);
            indexer.Remove(path, lastElement);
        }

        public void HandleEntryRename(string newName, string oldName) {
            // A rename moves the indexed node with its contents. An entry that is not indexed
            // under both paths is removed and added instead.
            string oldLastElement, newLastElement;
            Path oldPath = Path.ParseFilesystem(oldName, out oldLastElement);
            Path newPath = Path.ParseFilesystem(newName, out newLastElement);
            if (!indexer.Move(oldPath, oldLastElement, newPath, newLastElement)) {
                HandleEntryRemoval(oldName);
                HandleEntryCreation(newName);
            }
        }
        
        public void ClearIndex(){
            indexer.Clear();
        }

        //event forwarding
        private void OnNotifyLoadDone(bool wasError)
        {
            if (NotifyLoadDone != null)
                NotifyLoadDone(wasError);
        }
        private void OnNotifySaveDone()
        {
            if (NotifySaveDone != null)
                NotifySaveDone();
        }
    }
    // ============================================================= 
    internal class FilesystemScanner
    {
        //event to notify that a scan will start
        public delegate void BeginScanHandler();
        public event BeginScanHandler NotifyBeginScan;
        
        //event to notify that the scanner found new entries
        // rootDir: the directory in which this scan is started
        // path: the Path object that stores the path to locate 
        //       in our tree (EntryIndexer)
        // infos: This Array contains all entries
        public delegate void AddEntriesHandler(string rootDir,
                                                Path path,
                                                EntryInfo[] infos);
        public event AddEntriesHandler NotifyAddEntries;

        //event to notify that a scan has been done
        public delegate void EndScanHandler();
        public event EndScanHandler NotifyEndScan;

        //event forwarding
        private void OnNotifyAddEntries(string rootDir, Path path, EntryInfo[] infos)
        {
            if(NotifyAddEntries != null)
                NotifyAddEntries(rootDir, path, infos);
        }
        private void OnNotifyBeginScan()
        {
            if (NotifyBeginScan != null)
                NotifyBeginScan();
        }
        private void OnNotifyEndScan()
        {
            if (NotifyEndScan != null)
                NotifyEndScan();
        }

        // PURPOSE: Scans a directory very quickly
        private void Scan(string rootDir)
        {
            OnNotifyBeginScan();
            StringCollection paths = new StringCollection();
            paths.Add(rootDir);

            // first parse the root dir ("c:\foo\bar\...") and add every directory name in this string to our tree ("c:", "foo", "bar", ...)
            EntryInfo[] infos = null;
            // notify some events to the indexer for processing
            char[] delimiter = { '\\', '/' };
            // Adds every part of the root dir as a chain of dir nodes under the root, each under
            // the one before and, like the drive nodes, excluded from search. For "c:\" this adds
            // "c:" at the root level. Since Add replaces a same-named node, this resets any
            // subtree already under that name.
            string[] pathStrings = rootDir.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pathStrings.Length; ++i)
            {
                infos = new EntryInfo[1] { new EntryInfo(EntryInfo.Type.dir, pathStrings[i], true) };
                string[] _pathStrings = new string[i];
                Array.Copy(pathStrings, _pathStrings, i);
                OnNotifyAddEntries(rootDir, new Path(_pathStrings), infos);
            }

            // now process the essential work
            while (paths.Count > 0)
            {
                // The list is used as a queue, so the scan goes breadth first. A parent's
                // directory node is always added before its own contents are listed.
                string currentDir = paths[0];
                paths.RemoveAt(0);
                string[] files = new string[0];
                string[] dirs = new string[0];
                // On an access error the arrays stay empty, but the add event is still raised so
                // the directory exists with no children.
                try { files = Directory.GetFiles(currentDir); }
                catch { }//happens when the application has no read access to the directory
                int len = files.Length;
                infos = new EntryInfo[len];
                for (int i = 0; i < len; ++i)
                {
                    infos[i] = new EntryInfo(EntryInfo.Type.file, System.IO.Path.GetFileName(files[i]), false);
                }
                Path path = Path.ParseFilesystem(currentDir, false);
                // Files are sent before subdirectories. The subdirectory nodes are added after
                // them, and the Add replacement rule does not clash because file and directory
                // names in one folder differ.
                OnNotifyAddEntries(rootDir, path, infos);

                try { dirs = Directory.GetDirectories(currentDir); }
                catch { }//happens when the application has no read access to the directory
                infos = new EntryInfo[dirs.Length];
                for (int i = 0; i < dirs.Length; ++i)
                {
                    pathStrings = dirs[i].Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
                    infos[i] = new EntryInfo(EntryInfo.Type.dir, pathStrings[pathStrings.Length - 1], false);
                }
                path = Path.ParseFilesystem(currentDir, false);
                OnNotifyAddEntries(rootDir, path, infos);
                paths.AddRange(dirs);
            }
            OnNotifyEndScan();
        }
        public void Scan(StringCollection dirs)
        {
            foreach (string dir in dirs)
                Scan(dir);
        }
    }
}
