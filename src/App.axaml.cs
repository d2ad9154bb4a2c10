using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.IO;
using LordaBex.ViewModels;
using LordaBex.Views;

namespace LordaBex;

public class App : Application
{
    public static IConfiguration Configuration { get; set; }
    private const string configFileName = "appsettings.json";
    /// <summary>
    /// Resolved once in the per-user application-data folder, and used for both loading and
    /// OverrideConfig.
    /// </summary>
    private static string configFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        configFileName);

    /// <summary>
    /// Overrides the configuration with the specified key and value.
    /// </summary>
    /// <param name="key">The key of the configuration to override.</param>
    /// <param name="value">The value to set for the specified key.</param>
    public static void OverrideConfig(string key, string value)
    {
        // Make sure the file exists
        if (!File.Exists(configFilePath))
        {
            File.Create(configFilePath).Close();
        }

        // Escape existing backslashes and double quotes
        value = JsonConvert.ToString(value);
        // Key and value are written as JSON strings, control characters escaped too: C:\a"b is
        // written as "C:\\a\"b". The whole file is replaced, dropping any other settings.
        File.WriteAllText(configFilePath, "{" + JsonConvert.ToString(key) + ": " + value + "}", System.Text.Encoding.UTF8);
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Remove Avalonia's default DataAnnotations validation plugin
        BindingPlugins.DataValidators.RemoveAt(0);

        // Without a settings file, Configuration is left null.
        if (File.Exists(configFilePath))
        {
            // reloadOnChange lets later rewrites of this file by OverrideConfig update
            // Configuration while running.
            Configuration = new ConfigurationBuilder()
                        .SetBasePath(Directory.GetCurrentDirectory())
                        .AddJsonFile(configFilePath, optional: false, reloadOnChange: true)
                        .Build();
        }

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = new MainViewModel(loadTables: true)
            };
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
        {
            singleViewPlatform.MainView = new MainView
            {
                DataContext = new MainViewModel(loadTables: true)
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
