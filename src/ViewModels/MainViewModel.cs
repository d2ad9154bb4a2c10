/*
 * Browses RocksDB databases kept as subfolders of a configured base folder, and shows, edits and
 * searches the JSON stored under their keys. Loading scans the base folder on a worker thread and
 * fills the table list on the UI thread. Selecting a table opens its database, lists its leading
 * keys and selects the first. Selecting a key reads its value, parses it into a JsonTreeNode tree
 * and flattens that tree for display. The table opened last is kept in _lastOpen, whose database
 * key lookup, save and value reads all use, while search results feed previous/next navigation
 * through SearchResults and TvSelectedNode.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using RocksDbSharp;
using Avalonia.Threading;
using System;
using TextCopy;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Controls;

namespace LordaBex.ViewModels;

/// <summary>
/// Property setters raise their own change notifications, and several also start work: choosing a
/// table opens it, choosing a key loads its value, and editing the find text reruns the key lookup.
/// </summary>
public class MainViewModel : ViewModelBase
{

    private string _windowTitle = "Obreto RocksDB JSON Viewer";

    public string WindowTitle
    {
        get => _windowTitle;
        set
        {
            _windowTitle = value;
            OnPropertyChanged(nameof(WindowTitle));
        }
    }

    /// <summary>
    /// Get-only, so bindings keep one instance; it is cleared and refilled in place rather than
    /// replaced.
    /// </summary>
    public ObservableCollection<string> lbKeyItems { get; } = new ObservableCollection<string>();
    public ObservableCollection<JsonTreeNode> lbRootNodes { get; set; } = new();


    private bool _isBtnNextEnabled;
    private bool _isBtnLoadEnabled;

    public bool IsBtnPrevEnabled
    {
        get => _isBtnPrevEnabled;
        set
        {
            _isBtnPrevEnabled = value;
            OnPropertyChanged(nameof(IsBtnPrevEnabled));
        }
    }

    public bool IsBtnNextEnabled
    {
        get => _isBtnNextEnabled;
        set
        {
            _isBtnNextEnabled = value;
            OnPropertyChanged(nameof(IsBtnNextEnabled));
        }
    }

    public bool IsBtnLoadEnabled
    {
        get => _isBtnLoadEnabled;
        set
        {
            _isBtnLoadEnabled = value;
            OnPropertyChanged(nameof(IsBtnLoadEnabled));
        }
    }

    private Collection<JsonTreeNode> _searchResults = new();
    public Collection<JsonTreeNode> SearchResults
    {
        get => _searchResults;

        set
        {
            _searchResults = value;
            OnPropertyChanged(nameof(SearchResults));

            // Both buttons are enabled together once there are at least two matches;
            // TvSelectedNode's setter then narrows them by the selected match's position.
            IsBtnPrevEnabled = SearchResults != null && SearchResults.Count > 1;
            IsBtnNextEnabled = SearchResults != null && SearchResults.Count > 1;
            OnPropertyChanged(nameof(IsBtnPrevEnabled));
            OnPropertyChanged(nameof(IsBtnNextEnabled));
        }
    }

    public int lbKeysSelectedIndex { get; set; }

    public ICommand BtnCopyCommand { get; }
    public ICommand BtnSaveCommand { get; }
    private ObretoTable _cbTableSelectedItem;
    public ObretoTable cbTableSelectedItem
    {
        get { return _cbTableSelectedItem; }
        set
        {
            if (value != _cbTableSelectedItem)
            {
                _cbTableSelectedItem = value;
                OnPropertyChanged(nameof(cbTableSelectedItem));
                // Only a real change reaches cbTables_SelectedIndexChanged, so assigning the same
                // table again does not reopen its database.
                cbTables_SelectedIndexChanged();
            }
        }
    }
    public string _lblStatusText;
    public string lblStatusText
    {
        get
        {
            return _lblStatusText;
        }
        set
        {
            if (_lblStatusText != value)
            {
                _lblStatusText = value;
                OnPropertyChanged(nameof(lblStatusText));
            } // otherwise, prevent refresh
        }
    }
    private bool _isBusy;
    private bool _isBtnPrevEnabled;

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (_isBusy != value)
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }
    }
    public string Text;

    /// <summary>
    /// The editor text, filled from the loaded value and written back by Save as it stands; as a
    /// plain auto-property, its changes are announced explicitly where it is assigned.
    /// </summary>
    public string JSONString { get; set; }
    /// <summary>
    /// Uses Newtonsoft's parser as a yes/no check: any exception thrown while parsing yields false.
    /// </summary>
    public bool IsJsonValid(string json)
    {
        try
        {
            JToken.Parse(json);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public ICommand BtnFindCommand { get; }
    public ICommand BtnLoadCommand { get; }

    public string txtFindText
    {
        get { return _txtFindText; }
        set
        {
            if (_txtFindText != value)
            {
                _txtFindText = value;
                OnPropertyChanged(nameof(txtFindText));
                // Each change reruns the key lookup, so the key list follows the text as it is
                // typed.
                FindKeys();
            }
        }
    }

    public string lblSearchSummaryText { get; set; }

    private ObretoTable SelectedNode { get; set; }
    public string LbKeySelectedItem
    {
        get
        {
            return _lbKeySelectedItem;
        }

        set
        {
            if (_lbKeySelectedItem != value)
            {
                _lbKeySelectedItem = value;
                OnPropertyChanged(nameof(LbKeySelectedItem));
                OnPropertyChanged(nameof(SelectedNode));
                lbKeys_SelectedIndexChanged();
            }
        }
    }

    public ObservableCollection<ObretoTable> cbItems { get; set; }
    public int cbSelectedIndex { get; set; }

    public ObservableCollection<TreeNode> tvValuesNodes { get; set; }

    public string FormattedJson { get; set; }
    public TreeNode JsonData { get; set; }

    public JsonTreeNode TvSelectedNode
    {
        get => _tvSelectedNode;
        set
        {
            if (_tvSelectedNode != value)
            {
                _tvSelectedNode = value;
                OnPropertyChanged(nameof(TvSelectedNode));
                // IndexOf gives -1 for a node that is not a match, or for null, which disables
                // Prev and enables Next whenever there is at least one match. Example: with three
                // matches, the second gives index 1 and enables both, and the third gives 2 < 2,
                // disabling Next.
                var index = SearchResults.IndexOf(TvSelectedNode);
                IsBtnPrevEnabled = index > 0;
                IsBtnNextEnabled = index < SearchResults.Count - 1;
            }
        }
    }


    /// <summary>
    /// Commands are always wired; configuration is read only when loadTables is true, so without it
    /// BasePath stays null and Load stays disabled.
    /// </summary>
    public MainViewModel(bool loadTables = false)
    {
        BtnLoadCommand = new RelayCommand(LoadTableWrapper);
        BtnFindCommand = new RelayCommand(RunSearch);
        BtnCopyCommand = new RelayCommand(CopyToClipboard);

        BtnSaveCommand = new RelayCommand(Save);

        BtnPrevCommand = new RelayCommand(Prev);
        BtnNextCommand = new RelayCommand(Next);
        if (loadTables)
        {
            _configuration = App.Configuration;
            // Access configuration value
            BasePath = _configuration?["DbPath"];

            // A changed path has already reset the form through the BasePath setter; this check
            // only writes to the console, and a missing folder is reported when Load runs.
            if (BasePath != null && Directory.Exists(BasePath))
            {
                Console.WriteLine($"Valid path: {BasePath}");
            }
            else
            {
                Console.WriteLine($"Invalid path: {BasePath}");
            }
        }
    }

    private string _basePath;
    private string _txtFindText;
    private string _lbKeySelectedItem;
    private JsonTreeNode _tvSelectedNode;
    private IConfiguration _configuration;
    /// <summary>
    /// Raw string last read for the selected key, kept so that a parse failure can show it
    /// unchanged.
    /// </summary>
    private string _lastValue;
    /// <summary>
    /// Table whose database is open; it is null before the first table opens and while a new one is
    /// opening.
    /// </summary>
    private ObretoTable _lastOpen;
    private int _uniqueNodeId;
    private const int MAX_NESTING_LEVEL = 10;

    public string BasePath
    {
        get => _basePath;
        set
        {
            
            // Only a changed path resets the form, which clears tables, keys and tree, and enables
            // Load when the new path is non-empty.
            if (_basePath != value)
            {
                _basePath = value;
                // BasePathDisplay is computed from BasePath, so its notification is raised here.
                OnPropertyChanged(nameof(BasePathDisplay));
                ResetForm();
            }
        }
    }

    /// <summary>
    /// cbItems and the tree collections are replaced with new instances, while lbKeyItems is
    /// cleared in place because it is get-only.
    /// </summary>
    private void ResetForm()
    {
        cbItems = new ObservableCollection<ObretoTable>();
        OnPropertyChanged(nameof(cbItems));
        lbKeyItems.Clear();
        OnPropertyChanged(nameof(lbKeyItems));
        RootNodes = new ObservableCollection<JsonTreeNode>();
        lbRootNodes = new ObservableCollection<JsonTreeNode>();

        OnPropertyChanged(nameof(lbRootNodes));
        JSONString = "";

        OnPropertyChanged(nameof(JSONString));
        IsBtnLoadEnabled = !string.IsNullOrEmpty(BasePath);
    }

    public string BasePathDisplay
    {
        get => string.IsNullOrEmpty(BasePath)
            ? "No database selected"
            : BasePath;
    }

    public bool cbIsRegex { get; set; }

    // Wrapper method for the Load button click to handle async operations
    #pragma warning disable CS8622
    private async void LoadTableWrapper()
    {
        // Disabled for the duration, so a second click cannot start another scan; after a
        // successful load it stays disabled until a new BasePath resets the form.
        IsBtnLoadEnabled = false;
        try
        {
            // Exceptions from the folder scan surface through this await, because the scan runs
            // inside the awaited Task.Run.
            await LoadTables();
        }
        catch (Exception e)
        {
            // A missing or unreadable base folder is reported, and Load can be tried again.
            IsBusy = false;
            IsBtnLoadEnabled = true;
            UpdateStatus(e.Message, true);
        }
    }
    #pragma warning restore CS8622
    /// <summary>
    /// A subfolder counts as a table when it holds a file ending in .sst (case-sensitive) or one
    /// ending in current (any case); the folder name becomes the table's key. Example: a subfolder
    /// users holding CURRENT becomes a table keyed users.
    /// </summary>
    private async Task LoadTables()
    {
        IsBusy = true;
        await Task.Run(() =>
        {
            ObservableCollection<ObretoTable> items = new ObservableCollection<ObretoTable>();
            // Throws for a missing or unreadable base folder, which LoadTableWrapper turns into an
            // error status.
            var dirs = System.IO.Directory.EnumerateDirectories(BasePath);
            foreach (var dir in dirs)
            {
                bool foundSst = false;
                foreach (var f in Directory.EnumerateFiles(dir))
                {
                    if (f.EndsWith(".sst") || f.ToLower().EndsWith("current"))
                    {
                        foundSst = true;
                        break;
                    }
                }
                if (foundSst)
                {
                    var name = System.IO.Path.GetFileName(dir);
                    items.Add(new ObretoTable(dir, BasePath, name));

                }
            }
            // The list is built off the UI thread and handed over in one assignment on the UI
            // thread, where bound properties change. The posted callback is not awaited, so the
            // task can complete before it runs.
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                cbItems = items;
                if (cbItems.Count > 0)
                {
                    cbSelectedIndex = 0;
                }
                OnPropertyChanged(nameof(cbItems));
                if (cbItems.Count > 0)
                {
                    // Selecting the first table through the property setter opens it at once,
                    // which lists its keys and loads the first value.
                    cbTableSelectedItem = cbItems[0];
                }
                IsBusy = false;
            });
        });
    }
    private async void LoadTables2()
    {
        IsBusy = true;
        await Task.Run(() =>
        {
            ObservableCollection<ObretoTable> items = new ObservableCollection<ObretoTable>();
            var dirs = System.IO.Directory.GetDirectories(BasePath);
            foreach (var dir in dirs)
            {
                bool foundSst = false;
                foreach (var f in Directory.GetFiles(dir))
                {
                    if (f.EndsWith(".sst") || f.ToLower().EndsWith("current"))
                    {
                        foundSst = true;
                        break;
                    }
                }
                if (foundSst)
                {
                    var name = System.IO.Path.GetFileName(dir);
                    items.Add(new ObretoTable(dir, BasePath, name));

                }
            }
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                cbItems = items;
                if (cbItems.Count > 0)
                {
                    cbSelectedIndex = 0;
                }
                OnPropertyChanged(nameof(cbItems));
                IsBusy = false;
            });
        });
    }

    public ObservableCollection<JsonTreeNode> RootNodes { get; set; }

    /// <summary>
    /// The previous tree and text are cleared before the read, so a failed or empty read never
    /// leaves the last key's value on screen.
    /// </summary>
    private void LoadValues(string key)
    {
        JsonData = new TreeNode { Children = new List<TreeNode>() };
        RootNodes = new ObservableCollection<JsonTreeNode>();
        lbRootNodes = new ObservableCollection<JsonTreeNode>();
        OnPropertyChanged(nameof(lbRootNodes));
        JSONString = "";
        OnPropertyChanged(nameof(JSONString));
        // Reads through the string overload on the table opened last; OpenTable sets _lastOpen
        // before it selects a key.
        _lastValue = _lastOpen.Database.Get(key);
        // A missing key and an empty value are treated alike: the view shows an empty tree and
        // text.
        if (string.IsNullOrEmpty(_lastValue)) return;
        try
        {
            _uniqueNodeId = 0;
            var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(_lastValue));
            var node = JsonNode.Parse(stream);

            // The Newtonsoft JToken drives the tree, and its default indented ToString gives the
            // editable text, so a saved value comes back reformatted.
            var record = JToken.Parse(_lastValue);
            RootNodes = new ObservableCollection<JsonTreeNode>();
            RootNodes.Add(new JsonTreeNode("[document root]", record));

            JSONString = record.ToString();
            OnPropertyChanged(nameof(JSONString));

            stream.Close();

            OnPropertyChanged(nameof(RootNodes));
            // The flat list holds the root followed by each descendant in depth-first order.
            lbRootNodes = FlattenTree(RootNodes[0]);
            OnPropertyChanged(nameof(lbRootNodes));

        }
        catch (Exception e)
        {
            
            // On a parse failure, the tree shows a single Error node built from a fixed message,
            // while the text box keeps the raw stored value so it can be corrected and saved.
            RootNodes = new ObservableCollection<JsonTreeNode>();
            RootNodes.Add(new JsonTreeNode("Error", JToken.Parse("{\"message\": \"can't parse JSON\"}")));

            JSONString = _lastValue;
            OnPropertyChanged(nameof(JSONString));
            OnPropertyChanged(nameof(RootNodes));
            lbRootNodes = FlattenTree(RootNodes[0]);
            OnPropertyChanged(nameof(lbRootNodes));
        }
    }

    /// <summary>
    /// Pre-order walk: the node itself, then each child's subtree in turn. Example: a root over
    /// {a:{b:1},c:2} yields the root, a, b, c.
    /// </summary>
    private ObservableCollection<JsonTreeNode> FlattenTree(JsonTreeNode node)
    {
        var list = new ObservableCollection<JsonTreeNode>();
        list.Add(node);
        foreach (var child in node.Children)
        {
            foreach (var item in FlattenTree(child))
                list.Add(item);
        }
        return list;
    }

    private void OpenTable(ObretoTable target)
    {
        lbKeyItems.Clear();

        // The previous table's database is disposed before the new one opens, so at most one
        // RocksDb handle is held at a time, and none when the new one fails to open.
        if (_lastOpen != null) _lastOpen.OnDeselect();
        _lastOpen = null;
        int j = 0;
        // Activate opens a new database handle; the table holds it until OnDeselect disposes it,
        // when another table is chosen.
        var iterator = target.Activate().NewIterator();
        iterator.SeekToFirst();
        // Lists the first 100 keys; keys are decoded as UTF-8.
        for (; iterator != null && iterator.Valid() && j++ < 100; iterator = iterator.Next()) lbKeyItems.Add(System.Text.Encoding.UTF8.GetString(iterator.Key()));
        iterator.Dispose();
        var slash = BasePath != null && BasePath.IndexOf("\\") > -1 ? "\\" : "/";
        WindowTitle = $"{BasePath}{slash}{_cbTableSelectedItem.Key}";
        // Set only after the keys are listed, so a table that fails to open leaves _lastOpen null,
        // which FindKeys and Save both check.
        _lastOpen = target;
        if (lbKeyItems.Count > 0)
        {
            lbKeysSelectedIndex = 0;
            // Setting the selected key loads its value through the property setter.
            LbKeySelectedItem = lbKeyItems[0];
            LoadValues(LbKeySelectedItem);
        }
    }
    public void lbKeys_SelectedIndexChanged()
    {
        // A cleared selection loads nothing and leaves the last value shown.
        if (LbKeySelectedItem != null)
        {
            LoadValues(LbKeySelectedItem);
        }
    }
    public void cbTables_SelectedIndexChanged()
    {
        if (_cbTableSelectedItem != null)
        {
            OpenTable(_cbTableSelectedItem);
            // The TxtFindEnabled setter reruns the key lookup only when its value actually
            // changes.
            IsBtnFindEnabled = true;
            TxtFindEnabled = true;
            OnPropertyChanged(nameof(lbKeyItems));
        }
    }

    private bool _isBtnFindEnabled = true;

    public bool IsBtnFindEnabled
    {
        get => _isBtnFindEnabled;
        set
        {
            if (_isBtnFindEnabled != value)
            {
                _isBtnFindEnabled = value;
                OnPropertyChanged(nameof(IsBtnFindEnabled));
            }
        }
    }
    private bool _txtFindEnabled = true;
    public bool TxtFindEnabled
    {
        get => _txtFindEnabled;
        set
        {
            if (_txtFindEnabled != value)
            {
                _txtFindEnabled = value;
                OnPropertyChanged(nameof(TxtFindEnabled));
                FindKeys();
            }
        }
    }
    /// <summary>
    /// Lists up to 50 keys from the first key at or after txtFindText in the database's sorted
    /// order. It jumps into the sorted keys rather than filtering them: searching b lists the keys
    /// starting with b and whatever follows them. When no key is at or after the text, the current
    /// list stays as it is.
    /// </summary>
    private void FindKeys()
    {
        if (_lastOpen == null) return;
        var iterator = _lastOpen.Database.NewIterator();
        
        iterator = iterator.Seek(txtFindText);
        if (iterator.Valid()) { 
            int j = 0;
            lbKeyItems.Clear();

            // As in OpenTable, the list is capped, here at 50 keys.
            for (; iterator.Valid() && j++ < 50; iterator = iterator.Next())
            {
                lbKeyItems.Add(iterator.StringKey());
            }
            // Only the index is reset; LbKeySelectedItem is not, so the value shown does not
            // change.
            if (lbKeyItems.Count > 0)
                lbKeysSelectedIndex = 0;
        }
        iterator.Dispose();
    }

    public string txtValueFilterText { get; set; }
    public ICommand BtnPrevCommand { get; }

    /// <summary>
    /// Steps back one match; at the first match, or when the selected node is not a match, it only
    /// disables Prev.
    /// </summary>
    private void Prev()
    {
        if (SearchResults == null || SearchResults.Count < 1)
        {
            IsBtnNextEnabled = false;
            return;
        }
        var currIndex = SearchResults.IndexOf(TvSelectedNode);
        if (currIndex < 1)
        {
            IsBtnPrevEnabled = false;
            return;
        }
        TvSelectedNode = SearchResults[currIndex - 1];
        OnPropertyChanged(nameof(TvSelectedNode));
    }

    public ICommand BtnNextCommand { get; }

    /// <summary>
    /// Steps forward one match; with no selected match, or at the last match, the selection stays
    /// as it is.
    /// </summary>
    private void Next()
    {
        if (SearchResults == null || SearchResults.Count < 1)
        {
            IsBtnNextEnabled = false;
            return;
        }
        var currIndex = SearchResults.IndexOf(TvSelectedNode);
        if (currIndex < 0)
        {
            return;
        }
        if (currIndex >= SearchResults.Count - 1)
        {
            return;
        }
        // The TvSelectedNode setter recomputes both button states from the new position.
        TvSelectedNode = SearchResults[currIndex + 1];
        OnPropertyChanged(nameof(TvSelectedNode));
    }

    private void Save()
    {
        // Nothing is written unless a key of an open table is selected.
        if (_lastOpen == null || LbKeySelectedItem == null)
        {
            UpdateStatus("No key selected", true);
            return;
        }

        // Check if the JSON is valid
        if (!IsJsonValid(JSONString))
        {
            // The check uses the same parser as LoadValues, so any text stored here loads back as
            // a tree.
            UpdateStatus("Invalid JSON! Please correct and try again", true);
            return;
        }

        // Save logic
        _lastOpen.Database.Put(LbKeySelectedItem, JSONString);
        // The value is written as a string under the selected key, replacing what was there, and
        // the reload that follows shows its indented form.
        UpdateStatus(" Saved successfully", false);

        // Update displayed data
        LoadValues(LbKeySelectedItem);
    }

    /// <summary>
    /// Prefixes the message with an error or success mark, then clears it after two seconds.
    /// </summary>
    private void UpdateStatus(string message, bool isError = false)
    {
        if (isError) {
            lblStatusText = "❌ " + message;
        }
        else { 
            lblStatusText = "✅ " + message;
        }
        // Captured for the delayed comparison; if the same text is shown twice in a row, the first
        // timer clears it early.
        var shown = lblStatusText;
        // Start a task that lasts 2 seconds
        Task.Delay(2000).ContinueWith(_ =>
        {
            // Reset the message to an empty string after 2 seconds, on the UI thread, unless a
            // newer message replaced it
            if (lblStatusText == shown) lblStatusText = "";
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Copies the editor text, including unsaved edits, not the stored value.
    /// </summary>
    private void CopyToClipboard()
    {
        ClipboardService.SetText(JSONString);
    }

    private void RunSearch()
    {
        lblSearchSummaryText = string.Empty;
        // The root node itself is not tested, only its descendants; with no record loaded or no
        // filter text there is nothing to match.
        Collection<JsonTreeNode> res;
        try
        {
            res = RootNodes?.Count > 0 && txtValueFilterText != null
                ? RootNodes[0].SearchNodes(txtValueFilterText, cbIsRegex) : new Collection<JsonTreeNode>();
        }
        catch (ArgumentException)
        {
            // A malformed pattern matches nothing as a regex, so only the plain text test is left.
            res = RootNodes[0].SearchNodes(txtValueFilterText);
        }
        // Example: three matches select the first, which disables Prev and enables Next; one match
        // disables both.
        SearchResults = res;
        if (res == null || res.Count < 1)
        {
            lblSearchSummaryText = $"'{txtValueFilterText}' not found.";
            TvSelectedNode = null;
        }
        else
        {
            lblSearchSummaryText = $"{res.Count} match(es) found";
            TvSelectedNode = res[0];
        }
        OnPropertyChanged(nameof(lblSearchSummaryText));
        OnPropertyChanged(nameof(TvSelectedNode));
    }

    /// <summary>
    /// Describes one table folder and owns the RocksDb handle opened from it; the handle is null
    /// until Activate and again after OnDeselect.
    /// </summary>
    public class ObretoTable
    {
        private string _fullPathname;
        private string _path;
        private int _count;
        private RocksDb _db;
        private string _key;

        public string Key
        {
            get
            {
                return _key;
            }
        }

        public string FullPathname
        {
            get
            {
                return _fullPathname;
            }
        }

        public RocksDb Database
        {
            get
            {
                return _db;
            }
        }

        /// <summary>
        /// folder is the database directory, rootPath is the base folder, and key is the name shown
        /// in the table list.
        /// </summary>
        public ObretoTable(string folder, string rootPath, string key)
        {
            _fullPathname = folder;
            _path = rootPath;
            _key = key;
        }

        private void Open()
        {
            // Opens existing databases only: with SetCreateIfMissing(false), RocksDB fails on a
            // folder without one instead of creating it. Reads may use memory-mapped files.
            var options = new DbOptions().SetAllowMmapReads(true).SetCreateIfMissing(false);
            _db = RocksDb.Open(options, FullPathname);
        }
        /// <summary>
        /// Disposes the handle and clears the field, so Database returns null afterwards.
        /// </summary>
        private void Close()
        {
            _db.Dispose();
            _db = null;
        }

        /// <summary>
        /// Opens a new handle on each call and replaces the field; OpenTable pairs it with
        /// OnDeselect on the previous table.
        /// </summary>
        public RocksDb Activate()
        {
            Open();
            return _db;
        }

        public void OnDeselect()
        {
            Close();
        }
    }
}

/// <summary>
/// The constructor builds a whole tree from a JToken: objects and arrays become nodes with children
/// and an empty Value, and scalars become leaves holding their text.
/// </summary>
public class JsonTreeNode
{
    public string Name { get; set; }
    public string Value { get; set; }
    public int Level { get; set; }
    /// <summary>
    /// Joined with dots from the root. Example: root [document root], child items and element [0]
    /// give [document root].items.[0].
    /// </summary>
    public string FullPathname
    {
        get
        {
            if (Parent != null)
            {
                return $"{Parent.FullPathname}.{Name}";
            }
            return Name;
        }
    }

    public string FullPathnameWithLabel
    {
        get
        {
            return $"Path: {FullPathname}";
        }
    }
    public bool IsExpanded { get => _isExpanded; set => _isExpanded = value; }

    public ObservableCollection<JsonTreeNode> Children { get; set; }
    public JsonTreeNode Parent { get; set; }

    bool _isExpanded = false;
    public JsonTreeNode(string name, JToken token, JsonTreeNode? parent = null)
    {
        IsExpanded = true;
        Name = name;
        Children = new ObservableCollection<JsonTreeNode>();
        Parent = parent;
        Level = parent == null ? 0 : parent.Level + 1;

        switch (token.Type)
        {
            case JTokenType.Object:
                Value = "";
                foreach (var child in (JObject)token)
                {
                    Children.Add(new JsonTreeNode(child.Key, child.Value, this));
                }
                break;
            // Array elements are named by their position: [0], [1] and so on.
            case JTokenType.Array:
                Value = "";
                var index = 0;
                foreach (var child in (JArray)token)
                {
                    Children.Add(new JsonTreeNode($"[{index++}]", child, this));
                }
                break;
            default:
                // A string value appears here without its quotes.
                Value = token.ToString();
                break;
        }

    }
    /// <summary>
    /// Searches descendants only, depth-first, testing Value and Name case-insensitively as plain
    /// text, and also as a regex when isRegex is true. Each match is listed before the matches in
    /// its own subtree.
    /// </summary>
    public Collection<JsonTreeNode> SearchNodes(string searchArg, bool isRegex = false)
    {
        var res = new Collection<JsonTreeNode>();
        foreach (var child in Children)
        {
            // && binds tighter than ||, so this reads (regex match) or (plain match), and a regex
            // search still finds literal occurrences. Example: pattern a.c finds abc by regex and
            // a.c by text. The regex test is case-sensitive, and an invalid pattern throws
            // ArgumentException, which RunSearch catches.
            var valueMatches = isRegex && Regex.IsMatch(child.Value, searchArg) || child.Value.ToLower().Contains(searchArg.ToLower());
            var nameMatches = isRegex && Regex.IsMatch(child.Name, searchArg) || child.Name.ToLower().Contains(searchArg.ToLower());
            if (valueMatches || nameMatches)
            {
                res.Add(child);
            }
            var list = child.SearchNodes(searchArg, isRegex);
            if (list != null && list.Count > 0)
                foreach (var item in list)
                    res.Add(item);
        }
        return res;
    }

}
