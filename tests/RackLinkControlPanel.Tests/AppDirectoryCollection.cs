using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace RackLinkControlPanel.Tests;

// ConfigStore and LocalizationService keep their files beside the exe (here: beside the test
// assembly) and the panel's launch value lives in the registry: tests that touch them run one at a time.
[CollectionDefinition(Name)]
public sealed class AppDirectoryCollection
{
    public const string Name = "app directory";

    public static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;

    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static object ReadRunValue()
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
            return key?.GetValue("RackLinkControlPanel");
    }

    public static void RestoreRunValue(object value)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
        {
            if (value == null) key.DeleteValue("RackLinkControlPanel", false);
            else key.SetValue("RackLinkControlPanel", value);
        }
    }

    public static void DeleteConfigFiles()
    {
        File.Delete(Path.Combine(BaseDir, "config.ini"));
        File.Delete(Path.Combine(BaseDir, "presets.ini"));
        string configDir = Path.Combine(BaseDir, "config");
        if (Directory.Exists(configDir)) Directory.Delete(configDir, true);
    }
}
