/*
 * Builds the search window and connects it to a SearchEngine made from config.xml in the user's
 * application data folder. When the window loads it starts reading the index file, and when it
 * closes it writes the index back before the window goes. The Search button compiles the pattern
 * into a regex and calls SearchAsync, and the menu items load, save, reindex or clear. Engine
 * callbacks build their text on the calling thread and hand a small delegate to Post, which queues
 * it for the window's thread.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace FileSearch
{
    // CLASS: MainForm
    // PURPOSE: the main window: a search box, a progress bar, the matches and a status bar.
    // The engine's events come on worker threads, so controls are only touched through BeginInvoke.
    internal class MainForm : Form
    {
        private TextBox patternBox = new TextBox();
        private Button searchButton = new Button();
        private ProgressBar progressBar = new ProgressBar();
        private ListBox resultList = new ListBox();
        private StatusBar statusBar = new StatusBar();

        private SearchEngine engine;
        private string indexFileName;   //the index file beside config.xml

        public MainForm()
        {
            // the settings and the index live in FileSearch under the user's application data
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileSearch");
            // Directory.CreateDirectory does nothing when the folder already exists. It runs first
            // so that the config and index files can later be created inside it. Config.Load gives
            // the defaults when config.xml is missing.
            Directory.CreateDirectory(dir);
            indexFileName = System.IO.Path.Combine(dir, "index.dat");
            engine = new SearchEngine(Config.Load(System.IO.Path.Combine(dir, "config.xml")));
            // The handlers are attached before any load or reindex call is made, because those
            // calls come only later, from HandleLoad or the menu.
            engine.NotifyIndexProgress += new SearchEngine.IndexProgressHandler(HandleIndexProgress);
            engine.NotifySearchProgress += new EntryIndexer.SearchProgressHandler(HandleSearchProgress);
            engine.NotifyLoadDone += new SearchEngine.LoadDoneHandler(HandleLoadDone);
            engine.NotifySaveDone += new SearchEngine.SaveDoneHandler(HandleSaveDone);

            Text = "FileSearch";
            ClientSize = new System.Drawing.Size(640, 480);
            searchButton.Text = "Search";
            searchButton.Dock = DockStyle.Right;
            searchButton.Click += new EventHandler(HandleSearchClick);
            patternBox.Dock = DockStyle.Fill;
            Panel searchPanel = new Panel();
            // Giving the panel the button's height keeps the strip only as tall as the button.
            // Inside the panel the button is added second, so it is docked first on the right and
            // the box fills the rest.
            searchPanel.Height = searchButton.Height;
            searchPanel.Dock = DockStyle.Top;
            searchPanel.Controls.Add(patternBox);
            searchPanel.Controls.Add(searchButton);
            progressBar.Dock = DockStyle.Top;
            resultList.Dock = DockStyle.Fill;
            // the controls added last are docked first
            Controls.Add(resultList);
            // With this order the status bar takes the bottom edge, the search panel the top, the
            // progress bar the strip just under it, and the list the remaining space.
            Controls.Add(progressBar);
            Controls.Add(searchPanel);
            Controls.Add(statusBar);
            // Pressing Enter in the pattern box clicks Search.
            AcceptButton = searchButton;
            // The & before a letter marks its Alt access key. The two reindex items differ only in
            // the flag they pass to ReindexAsync: false or true.
            Menu = new MainMenu(new MenuItem[] {
                new MenuItem("&File", new MenuItem[] {
                    new MenuItem("&Load index...", new EventHandler(HandleLoadIndexClick)),
                    new MenuItem("&Save index...", new EventHandler(HandleSaveIndexClick)),
                    new MenuItem("E&xit", delegate { Close(); }) }),
                new MenuItem("&Index", new MenuItem[] {
                    new MenuItem("&Reindex", delegate { engine.ReindexAsync(false); }),
                    new MenuItem("Refresh &drives and reindex", delegate { engine.ReindexAsync(true); }),
                    new MenuItem("&Update drive list", new EventHandler(HandleUpdateDriveListClick)),
                    new MenuItem("&Clear index", new EventHandler(HandleClearIndexClick)) }) });

            // Loading waits for the Load event, when the window handle exists, so Post can deliver
            // the engine's first events.
            Load += new EventHandler(HandleLoad);
            FormClosing += new FormClosingEventHandler(HandleClosing);
        }

        // runs {action} on the window's thread, unless the window is already gone
        private void Post(MethodInvoker action)
        {
            // BeginInvoke needs a window handle, so an event that arrives before the handle exists
            // or after it is destroyed is dropped.
            if (IsHandleCreated)
                BeginInvoke(action);
        }

        private void HandleLoad(object sender, EventArgs e)
        {
            statusBar.Text = "Loading the index...";
            engine.LoadIndexAsync(indexFileName);
        }

        private void HandleClosing(object sender, FormClosingEventArgs e)
        {
            // The save is synchronous, so the index file is fully written before the window, and
            // with it Application.Run, finishes.
            engine.SaveIndexSync(indexFileName);
        }

        private void HandleSearchClick(object sender, EventArgs e)
        {
            Regex regex;
            try {
                // IgnoreCase lets a pattern like TXT$ match a.txt. An invalid pattern such as (
                // throws ArgumentException; its message goes to the status bar and no search
                // starts.
                regex = new Regex(patternBox.Text, RegexOptions.IgnoreCase);
            } catch (ArgumentException ex) {
                statusBar.Text = ex.Message;
                return;
            }
            engine.SetSearchOptions(regex);
            engine.SearchAsync();
        }

        //handle menu commands
        private void HandleLoadIndexClick(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            if (dialog.ShowDialog(this) == DialogResult.OK)
                engine.LoadIndexAsync(dialog.FileName);
        }

        private void HandleSaveIndexClick(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            if (dialog.ShowDialog(this) == DialogResult.OK)
                engine.SaveIndexAsync(dialog.FileName);
        }

        private void HandleUpdateDriveListClick(object sender, EventArgs e)
        {
            // This runs on the window's thread, and the status text is set once the call returns.
            engine.UpdateDriveList();
            statusBar.Text = "Drive list saved";
        }

        private void HandleClearIndexClick(object sender, EventArgs e)
        {
            engine.ClearIndex();
            // The shown matches are cleared together with the index, so none of them stay on
            // screen.
            resultList.Items.Clear();
        }

        //handle engine events (on worker threads)
        private void HandleLoadDone(bool wasError)
        {
            if (!wasError) {
                Post(delegate { statusBar.Text = "Index loaded"; });
                return;
            }
            Post(delegate { statusBar.Text = "No index could be loaded, reindexing"; });
            // ReindexAsync is called straight from this worker thread; only the status text goes
            // through Post.
            engine.ReindexAsync(false);
        }

        private void HandleSaveDone()
        {
            Post(delegate { statusBar.Text = "Index saved"; });
        }

        private void HandleIndexProgress(string rootDir, int entriesCount, bool done)
        {
            // The text, including the GetDrives call, is built on the engine's thread, and only
            // the finished string is captured. For example, done with 1200 entries where GetDrives
            // gives C: and D: shows "1200 entries indexed on C: D:".
            string text = done ? entriesCount + " entries indexed on " + string.Join(" ", engine.GetDrives())
                               : "Indexing " + rootDir + ": " + entriesCount + " entries";
            Post(delegate { statusBar.Text = text; });
        }

        private void HandleSearchProgress(int progress, bool done, StringCollection matches)
        {
            // the engine reuses the collection, so the matches are copied here on the search thread
            string[] found = new string[done ? matches.Count : 0];
            // Only the final call copies the matches. Progress calls post an empty array that the
            // delegate never reads.
            if (done)
                matches.CopyTo(found, 0);
            Post(delegate {
                // progress is assigned as it comes, so it must lie within the bar's
                // Minimum..Maximum range, 0 to 100 by default, or the setter throws.
                progressBar.Value = progress;
                if (done) {
                    resultList.Items.Clear();
                    resultList.Items.AddRange(found);
                    statusBar.Text = found.Length + " matches";
                }
            });
        }
    }
}
