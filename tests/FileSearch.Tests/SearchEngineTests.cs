/*
 * Runs a SearchEngine over a small temporary tree holding a.txt, sub/b.txt and sub/deep/c.log. The
 * tests cover reindexing, searching, live changes, saving and loading, clearing, load errors and
 * the drive list. The constructor builds the tree and Dispose deletes it recursively. Search and
 * LoadReportsError turn the engine's callbacks into plain results: Search subscribes a handler,
 * searches on the calling thread and unsubscribes, while LoadReportsError blocks until
 * NotifyLoadDone fires or ten seconds pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace FileSearch.Tests
{
    // The engine as the main window joins it: a Config loaded from config.xml, whose drives name
    // a temporary folder, handed to a SearchEngine.
    public class SearchEngineTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the random name gives every test its own
        /// folder and tree.
        /// </summary>
        private string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
        private string root;        //the folder set as the config's drives
        private string configFile;

        public SearchEngineTests()
        {
            root = System.IO.Path.Combine(dir, "root");
            Directory.CreateDirectory(System.IO.Path.Combine(root, "sub", "deep"));
            File.WriteAllText(System.IO.Path.Combine(root, "a.txt"), "");
            File.WriteAllText(System.IO.Path.Combine(root, "sub", "b.txt"), "");
            File.WriteAllText(System.IO.Path.Combine(root, "sub", "deep", "c.log"), "");
            configFile = System.IO.Path.Combine(dir, "config.xml");
            // The config names only the temporary root, so the engine indexes just this tree.
            File.WriteAllText(configFile, "<Config><drives>" + root + ";</drives></Config>");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private SearchEngine NewEngine()
        {
            return new SearchEngine(Config.Load(configFile));
        }

        // the name the index gives an entry under root: its folder names joined by \
        private string Indexed(string relativePath)
        {
            // Example: with root /tmp/x/root and sub/b.txt, splitting on both separators with
            // empty parts removed gives tmp, x, root, sub, b.txt, which join to
            // tmp\x\root\sub\b.txt.
            return string.Join("\\", (root + "/" + relativePath).Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static string[] Search(SearchEngine engine, string pattern)
        {
            string[] found = null;
            // Only the done call's collection is copied. If no done call comes, found stays null
            // and Array.Sort throws.
            EntryIndexer.SearchProgressHandler handler = delegate (int progress, bool done, StringCollection matches) {
                if (done) {
                    found = new string[matches.Count];
                    matches.CopyTo(found, 0);
                }
            };
            engine.NotifySearchProgress += handler;
            engine.SetSearchOptions(new Regex(pattern, RegexOptions.IgnoreCase));
            // found is read straight after this call, so the helper relies on the done callback
            // having run before Search returns.
            engine.Search();
            engine.NotifySearchProgress -= handler;
            // The matches are sorted ordinally because the tests do not fix their order, and the
            // expected arrays are written in ordinal order.
            Array.Sort(found, StringComparer.Ordinal);
            return found;
        }

        private static bool LoadReportsError(SearchEngine engine, string fileName)
        {
            bool wasError = false;
            ManualResetEvent loaded = new ManualResetEvent(false);
            SearchEngine.LoadDoneHandler handler = delegate (bool error) { wasError = error; loaded.Set(); };
            engine.NotifyLoadDone += handler;
            engine.LoadIndexAsync(fileName);
            // The ten-second limit makes a missing callback fail the test instead of hanging it.
            Assert.True(loaded.WaitOne(10000));
            engine.NotifyLoadDone -= handler;
            return wasError;
        }

        [Fact]
        public void ReindexThenSearchFindsTheMatchingPaths()
        {
            SearchEngine engine = NewEngine();
            engine.Reindex();
            string[] expected = { Indexed("a.txt"), Indexed("sub/b.txt"), Indexed("sub/deep/c.log") };
            Assert.Equal(expected, Search(engine, @"\.(txt|log)$"));
            // a second search started while the first still fills the matches leaves them whole
            string[] first = null;
            bool started = false;
            // On the first non-empty callback the handler starts a second search, then waits up to
            // 50 × 10 ms for the shared matches to empty. The first == null check keeps only the
            // first done result, even though this handler also hears the second search.
            engine.NotifySearchProgress += delegate (int progress, bool done, StringCollection matches) {
                if (!started && matches.Count > 0) {
                    started = true;
                    engine.SearchAsync();
                    for (int i = 0; i < 50 && matches.Count > 0; ++i)
                        Thread.Sleep(10);
                }
                if (done && first == null) {
                    first = new string[matches.Count];
                    matches.CopyTo(first, 0);
                }
            };
            engine.Search();
            Array.Sort(first, StringComparer.Ordinal);
            Assert.Equal(expected, first);
        }

        [Fact]
        public void ChangesAfterReindexShowInNextSearch()
        {
            SearchEngine engine = NewEngine();
            engine.Reindex();
            File.WriteAllText(System.IO.Path.Combine(root, "sub", "new.txt"), "");
            Directory.CreateDirectory(System.IO.Path.Combine(root, "newdir"));
            File.Delete(System.IO.Path.Combine(root, "a.txt"));
            Directory.Move(System.IO.Path.Combine(root, "sub", "deep"), System.IO.Path.Combine(root, "sub", "moved"));
            string[] expected = { Indexed("newdir"), Indexed("sub/moved/c.log"), Indexed("sub/new.txt") };
            string[] found = null;
            // The changes reach the index some time after the file operations, so the search is
            // repeated up to 100 times, 100 ms apart (about 10 s), until the result matches.
            for (int i = 0; i < 100; ++i) {
                // The expected list implies that patterns match entry names, since ^new finds
                // newdir. ^a\.txt$ is included so that a deleted a.txt still in the index would
                // break the match.
                found = Search(engine, @"^new|^a\.txt$|\.log$");
                if (found.SequenceEqual(expected))
                    break;
                Thread.Sleep(100);
            }
            Assert.Equal(expected, found);
        }

        [Fact]
        public void SavedIndexLoadsIntoNewEngine()
        {
            SearchEngine engine = NewEngine();
            engine.Reindex();
            string indexFile = System.IO.Path.Combine(dir, "index.dat");
            engine.SaveIndexSync(indexFile);
            // the menu's save: on its own thread, then NotifySaveDone
            string savedFile = System.IO.Path.Combine(dir, "saved.dat");
            ManualResetEvent saved = new ManualResetEvent(false);
            engine.NotifySaveDone += delegate { saved.Set(); };
            engine.SaveIndexAsync(savedFile);
            Assert.True(saved.WaitOne(10000));
            // The save done on its own thread must produce the same bytes as the synchronous save.
            Assert.Equal(File.ReadAllBytes(indexFile), File.ReadAllBytes(savedFile));
            SearchEngine loaded = NewEngine();
            Assert.False(LoadReportsError(loaded, indexFile));
            // The pattern . matches any name of one or more characters, so the two whole indexes
            // are compared.
            Assert.Equal(Search(engine, "."), Search(loaded, "."));
        }

        [Fact]
        public void ClearedIndexFindsNothingUntilReindex()
        {
            SearchEngine engine = NewEngine();
            engine.Reindex();
            engine.ClearIndex();
            // After ClearIndex nothing is found; reindexing brings the tree back.
            Assert.Empty(Search(engine, "."));
            engine.Reindex();
            Assert.Equal(new string[] { Indexed("sub/deep/c.log") }, Search(engine, @"\.log$"));
        }

        [Fact]
        public void MissingOrBrokenIndexFileReportsError()
        {
            SearchEngine engine = NewEngine();
            string brokenFile = System.IO.Path.Combine(dir, "broken.dat");
            // Three arbitrary bytes serve as a file that is not a valid index.
            File.WriteAllBytes(brokenFile, new byte[] { 1, 2, 3 });
            Assert.True(LoadReportsError(engine, System.IO.Path.Combine(dir, "missing.dat")));
            Assert.True(LoadReportsError(engine, brokenFile));
        }

        [Fact]
        public void UpdateDriveListSavesExistingDrives()
        {
            NewEngine().UpdateDriveList();
            // Empty parts are removed because the saved list ends with ;. The test writes only the
            // temporary config file, and it needs at least one fixed drive on the machine that
            // runs it.
            string[] drives = Config.Load(configFile).drives.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.NotEmpty(drives);
            Assert.All(drives, drive => Assert.True(Directory.Exists(drive)));
        }
    }
}
