using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LordaBex;
using LordaBex.ViewModels;
using RocksDbSharp;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestSetup))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the program's App headless, with its settings file in a temporary folder, and makes
/// RocksDB tables for the tests.
/// </summary>
public static class TestSetup
{
    [ModuleInitializer]
    internal static void KeepSettingsAway() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);

    public static string SettingsFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "appsettings.json");

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .With(FolderPicker.Create<IStorageProviderFactory>());

    /// <summary>A new base folder with a folder that is not a table.</summary>
    public static string NewBase()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "notatable"));
        File.WriteAllText(Path.Combine(dir, "notatable", "readme.txt"), "not a table");
        return dir;
    }

    /// <summary>Writes a table; keys and values alternate.</summary>
    public static void Table(string baseDir, string name, params string[] keysAndValues)
    {
        using var db = RocksDb.Open(new DbOptions().SetCreateIfMissing(true), Path.Combine(baseDir, name));
        for (var i = 0; i < keysAndValues.Length; i += 2) db.Put(keysAndValues[i], keysAndValues[i + 1]);
    }

    /// <summary>A table of count keys k000, k001, ... each holding {"t": name, "n": i}.</summary>
    public static void NumberedTable(string baseDir, string name, int count)
    {
        var rows = new List<string>();
        for (var i = 0; i < count; i++) rows.AddRange(new[] { $"k{i:000}", $"{{\"t\": \"{name}\", \"n\": {i}}}" });
        Table(baseDir, name, rows.ToArray());
    }

    /// <summary>Clicks Load and waits for the tables to reach the UI thread.</summary>
    public static MainViewModel Loaded(string baseDir)
    {
        var vm = new MainViewModel { BasePath = baseDir };
        vm.BtnLoadCommand.Execute(null);
        Until(() => !vm.IsBusy);
        return vm;
    }

    public static void Until(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(10);
        while (!done() && DateTime.Now < end)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    /// <summary>The folder that the folder picker answers with, as a user would choose it.</summary>
    public static string ChosenFolder;

    /// <summary>A storage provider whose folder picker answers with ChosenFolder.</summary>
    public class FolderPicker : DispatchProxy
    {
        protected override object Invoke(MethodInfo method, object[] args) => method.Name switch
        {
            "CreateProvider" => Create<IStorageProvider>(),
            "get_CanPickFolder" => true,
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(new[] { Create<IStorageFolder>() }),
            "get_Path" => new Uri(ChosenFolder),
            "get_Name" => Path.GetFileName(ChosenFolder),
            _ => throw new NotSupportedException(method.Name),
        };

        public static T Create<T>() => DispatchProxy.Create<T, FolderPicker>();
    }
}
