/*
 * Headless Avalonia tests that drive the app through `MainViewModel` and, where a job needs the
 * view, through a shown `MainWindow`. Each test builds a temporary folder of RocksDB tables with
 * the `TestSetup` helpers (`NewBase`, `Table`, `NumberedTable`), opens it with `Loaded`, then
 * asserts on view-model properties. Asynchronous work, such as the folder picker, status clearing
 * or external link opening, is awaited by polling with `Until`. Some tests change process-wide
 * state (`App.Configuration`, `ChosenFolder`, the `BROWSER` variable) and leave it set.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LordaBex;
using LordaBex.ViewModels;
using LordaBex.Views;
using Microsoft.Extensions.Configuration;
using RocksDbSharp;
using TextCopy;
using Xunit;
using static TestSetup;

/// <summary>One test a job of ../shared/JOBS.md (J1-J10), with the faults found in them.</summary>
public class JobTests
{
    /// <summary>
    /// Finds the first button in the visual tree whose content is exactly this string. Buttons with
    /// non-string content are never matched, and `First` throws if none fits.
    /// </summary>
    private static Button ButtonOf(Visual root, string text) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text);

    [AvaloniaFact]
    public void J1_StartShowsTheSavedFolderInTheMainWindow()
    {
        // Both a missing configuration and one without a `DbPath` key must fall back to the
        // placeholder text.
        App.Configuration = null;
        Assert.Equal("No database selected", new MainViewModel(loadTables: true).BasePathDisplay);
        App.Configuration = new ConfigurationBuilder().Build();
        Assert.Equal("No database selected", new MainViewModel(loadTables: true).BasePathDisplay);

        var dir = NewBase();
        App.OverrideConfig("DbPath", dir);
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        // Running the framework start-up by hand makes the app build its main window from the
        // saved `DbPath`.
        new App { ApplicationLifetime = desktop }.OnFrameworkInitializationCompleted();

        var window = Assert.IsType<MainWindow>(desktop.MainWindow);
        var vm = Assert.IsType<MainViewModel>(window.DataContext);
        Assert.Equal("Obreto RocksDB JSON Viewer", window.Title);
        Assert.NotNull(window.Icon);
        Assert.IsType<MainView>(window.Content);
        Assert.Equal(dir, vm.BasePathDisplay);
        Assert.True(vm.IsBtnLoadEnabled);
    }

    [AvaloniaFact]
    public void J2_ChosenFolderIsSavedAndResetsTheForm()
    {
        // The folder name holds a quote, a backslash and a tab, so saving it exercises JSON
        // escaping in the settings file.
        var chosen = ChosenFolder = Path.Combine(NewBase(), "say \"hi\" \\ \tthere");
        var loaded = NewBase();
        NumberedTable(loaded, "t", 3);
        var vm = Loaded(loaded);
        var window = new MainWindow { DataContext = vm };
        window.Show();

        ButtonOf(window, "Choose folder...").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The click handler is asynchronous, so the test waits until the chosen folder reaches the
        // view model.
        Until(() => vm.BasePath == chosen);

        var saved = File.ReadAllText(SettingsFile);
        // The raw file must hold the escaped forms, and the next line checks that reading it back
        // through the JSON configuration returns the original name.
        Assert.Contains("\\\"hi\\\" \\\\ \\tthere", saved);
        Assert.Equal(chosen, new ConfigurationBuilder().AddJsonFile(SettingsFile).Build()["DbPath"]);
        Assert.Equal(chosen, vm.BasePathDisplay);
        // Switching folder empties the table list, the key list and the text, and re-enables Load.
        Assert.Empty(vm.cbItems);
        Assert.Empty(vm.lbKeyItems);
        Assert.Equal("", vm.JSONString);
        Assert.True(vm.IsBtnLoadEnabled);
    }

    [AvaloniaFact]
    public void J3_LoadListsTablesAndOpensTheFirst()
    {
        var dir = NewBase();
        // 120 keys per table exceeds the 100-key page, so the list stops at k099.
        NumberedTable(dir, "first", 120);
        NumberedTable(dir, "second", 120);

        var vm = Loaded(dir);

        // Sorted because the order in which tables are listed is not asserted.
        Assert.Equal(new[] { "first", "second" }, vm.cbItems.Select(t => t.Key).Order());
        var open = vm.cbTableSelectedItem;
        Assert.Same(vm.cbItems[0], open);
        Assert.Equal(100, vm.lbKeyItems.Count);
        Assert.Equal("k099", vm.lbKeyItems[99]);
        Assert.Equal("k000", vm.LbKeySelectedItem);
        Assert.Contains($"\"{open.Key}\"", vm.JSONString);
        Assert.Equal($"{dir}/{open.Key}", vm.WindowTitle);
        Assert.False(vm.IsBtnLoadEnabled);

        // A folder that doesn't exist must leave Load enabled so the user can retry.
        vm = Loaded(Path.Combine(dir, "missing"));
        Assert.StartsWith("❌ Could not find", vm.lblStatusText);
        Assert.True(vm.IsBtnLoadEnabled);
    }

    [AvaloniaFact]
    public void J4_SwitchingTableClosesThePreviousOne()
    {
        var dir = NewBase();
        NumberedTable(dir, "first", 2);
        NumberedTable(dir, "second", 2);
        var vm = Loaded(dir);
        var previous = vm.cbTableSelectedItem;
        var next = vm.cbItems.Single(t => t != previous);

        vm.cbTableSelectedItem = next;

        // A null `Database` shows that the previously open table was closed.
        Assert.Null(previous.Database);
        Assert.Equal(new[] { "k000", "k001" }, vm.lbKeyItems);
        Assert.Contains($"\"{next.Key}\"", vm.JSONString);
        Assert.EndsWith(next.Key, vm.WindowTitle);

        // The test holds the previous table open itself, so the view model's attempt to reopen it
        // must throw.
        using (RocksDb.Open(new DbOptions(), previous.FullPathname))
            Assert.ThrowsAny<RocksDbException>(() => vm.cbTableSelectedItem = previous);
        // After the failed switch no key is selected, so Save must refuse.
        vm.BtnSaveCommand.Execute(null);
        Assert.Equal("❌ No key selected", vm.lblStatusText);
        vm.cbTableSelectedItem = next;
        Assert.Equal(new[] { "k000", "k001" }, vm.lbKeyItems);
    }

    [AvaloniaFact]
    public void J5_RecordShowsAsTreeAndText_RawWhenNotJson_EmptyWhenEmpty()
    {
        var dir = NewBase();
        Table(dir, "t", "a", "{\"x\": {\"y\": [1, 2]}}", "b", "not json", "c", "");
        var vm = Loaded(dir);

        // Depth grows by one per nesting: root 0, `x` 1, `y` 2, and both array elements 3.
        Assert.Equal(new[] { "[document root]:0", "x:1", "y:2", "[0]:3", "[1]:3" },
            vm.lbRootNodes.Select(n => $"{n.Name}:{n.Level}"));
        Assert.Equal("2", vm.lbRootNodes[4].Value);
        // Display text is re-indented with two spaces and newline line endings.
        Assert.Equal("{\n  \"x\": {\n    \"y\": [\n      1,\n      2\n    ]\n  }\n}", vm.JSONString);

        vm.LbKeySelectedItem = "b";
        // A value that isn't JSON gives a single `Error` node and is shown raw.
        Assert.Equal("Error", vm.lbRootNodes[0].Name);
        Assert.Equal("not json", vm.JSONString);

        vm.LbKeySelectedItem = "c";
        Assert.Empty(vm.lbRootNodes);
        Assert.Empty(vm.RootNodes);
        Assert.Equal("", vm.JSONString);
    }

    [AvaloniaFact]
    public void J6_FindKeyListsFiftyKeysFromTheText_KeepsTheListPastTheLastKey()
    {
        var dir = NewBase();
        NumberedTable(dir, "t", 120);
        var vm = Loaded(dir);

        vm.txtFindText = "k050";
        // Finding "k050" lists the 50 keys from k050 up to k099.
        Assert.Equal(Enumerable.Range(50, 50).Select(i => $"k{i:000}"), vm.lbKeyItems);

        vm.txtFindText = "zzz";
        // No key sorts after "zzz", so the previous 50-key list is kept.
        Assert.Equal(50, vm.lbKeyItems.Count);
    }

    [AvaloniaFact]
    public void J7_SearchFindsNamesAndValues_WalksMatches_TakesRegex()
    {
        var dir = NewBase();
        Table(dir, "t", "r", "{\"name\": \"Ann\", \"kids\": [{\"name\": \"Bob\"}, {\"name\": \"Cid\"}]}");
        var vm = Loaded(dir);
        // Selecting the root first shows that Next stays disabled before any search.
        vm.TvSelectedNode = vm.lbRootNodes[0];
        Assert.False(vm.IsBtnNextEnabled);

        vm.txtValueFilterText = "name";
        vm.BtnFindCommand.Execute(null);
        // "name" matches the three property names. The first match is selected and Prev is
        // disabled.
        Assert.Equal("3 match(es) found", vm.lblSearchSummaryText);
        Assert.Equal("Path: [document root].name", vm.TvSelectedNode.FullPathnameWithLabel);
        Assert.False(vm.IsBtnPrevEnabled);
        Assert.True(vm.IsBtnNextEnabled);

        vm.BtnNextCommand.Execute(null);
        vm.BtnNextCommand.Execute(null);
        // Two Next steps reach the third match, where Next turns off.
        Assert.Equal("Path: [document root].kids.[1].name", vm.TvSelectedNode.FullPathnameWithLabel);
        Assert.False(vm.IsBtnNextEnabled);
        vm.BtnPrevCommand.Execute(null);
        Assert.Equal("Path: [document root].kids.[0].name", vm.TvSelectedNode.FullPathnameWithLabel);
        Assert.True(vm.IsBtnPrevEnabled);

        vm.cbIsRegex = true;
        vm.txtValueFilterText = "^B.b$";
        vm.BtnFindCommand.Execute(null);
        // In regex mode `^B.b$` matches only the value `Bob`.
        Assert.Equal("Bob", Assert.Single(vm.SearchResults).Value);
        // An invalid pattern must not throw; the search still reports a count.
        vm.txtValueFilterText = "[";
        vm.BtnFindCommand.Execute(null);
        Assert.Equal("2 match(es) found", vm.lblSearchSummaryText);

        vm.txtValueFilterText = "zzz";
        vm.BtnFindCommand.Execute(null);
        Assert.Equal("'zzz' not found.", vm.lblSearchSummaryText);
        // A search with no match clears the tree selection.
        Assert.Null(vm.TvSelectedNode);
    }

    [AvaloniaFact]
    public void J7_SearchWithNoTextOrNoRecordSaysNotFound()
    {
        var dir = NewBase();
        Table(dir, "t", "r", "{\"a\": 1}");
        var vm = Loaded(dir);
        vm.BtnFindCommand.Execute(null);
        // An empty search text reports not found rather than matching everything.
        Assert.Equal("'' not found.", vm.lblSearchSummaryText);

        vm = new MainViewModel { txtValueFilterText = "x" };
        vm.BtnFindCommand.Execute(null);
        Assert.Equal("'x' not found.", vm.lblSearchSummaryText);
        // Setting `BasePath` without loading a table leaves no record to search.
        vm.BasePath = dir;
        vm.BtnFindCommand.Execute(null);
        Assert.Equal("'x' not found.", vm.lblSearchSummaryText);
    }

    [AvaloniaFact]
    public void J8_SaveWritesValidJsonAndRefusesInvalid()
    {
        var dir = NewBase();
        Table(dir, "t", "k", "{\"n\": 1}");
        var vm = Loaded(dir);

        vm.JSONString = "{\"n\": 2}";
        vm.BtnSaveCommand.Execute(null);
        // The stored value is the text as typed, while the editor is then re-indented.
        Assert.Equal("{\"n\": 2}", vm.cbTableSelectedItem.Database.Get("k"));
        Assert.EndsWith("Saved successfully", vm.lblStatusText);
        Assert.Equal("{\n  \"n\": 2\n}", vm.JSONString);

        vm.JSONString = "{\"n\": ";
        vm.BtnSaveCommand.Execute(null);
        Assert.Equal("❌ Invalid JSON! Please correct and try again", vm.lblStatusText);
        // Invalid JSON must leave the stored value unchanged.
        Assert.Equal("{\"n\": 2}", vm.cbTableSelectedItem.Database.Get("k"));
        // The status message clears itself later, so the test waits for it.
        Until(() => vm.lblStatusText == "");

        new MainWindow { DataContext = vm }.Show();
        // With the view bound, a key search resets the key selection, so the following save must
        // be refused.
        vm.txtFindText = "k";
        vm.JSONString = "{\"n\": 3}";
        vm.BtnSaveCommand.Execute(null);
        Assert.Equal("❌ No key selected", vm.lblStatusText);
        Assert.Equal("{\"n\": 2}", vm.cbTableSelectedItem.Database.Get("k"));
    }

    [AvaloniaFact]
    public void J9_CopyPutsTheJsonOnTheClipboard()
    {
        var dir = NewBase();
        Table(dir, "t", "k", "{\"copied\": true}");
        var vm = Loaded(dir);

        vm.BtnCopyCommand.Execute(null);

        // Copy goes through the system clipboard, which the test reads back with `TextCopy`.
        Assert.Equal(vm.JSONString, ClipboardService.GetText());
    }

    [AvaloniaFact]
    public void J10_AboutLinksGoToTheUrlOpener()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var opened = Path.Combine(dir, "opened");
        var browser = Path.Combine(dir, "browser");
        // A shell script that appends its first argument to a file. Pointing `BROWSER` at it
        // records every link the app opens.
        File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
#pragma warning disable CA1416
        // `SetUnixFileMode` is Unix-only, hence the platform-compatibility warning suppression
        // around it.
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
#pragma warning restore CA1416
        Environment.SetEnvironmentVariable("BROWSER", browser);
        var window = new MainWindow { DataContext = new MainViewModel() };
        window.Show();

        ButtonOf(window, "About").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The About dialog must be the main window's only owned window.
        var about = Assert.IsType<AboutWindow>(Assert.Single(window.OwnedWindows));
        foreach (var link in about.GetVisualDescendants().OfType<Button>())
            link.Command.Execute(link.CommandParameter);

        // Opening links is asynchronous, so the test waits for three recorded lines, then sorts
        // them because their order is not fixed.
        Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 3);
        Assert.Equal(new[] { "https://author.example/profile", "https://www.vendor.example", "mailto:support@vendor.example" },
            File.ReadAllLines(opened).Order());
    }
}
