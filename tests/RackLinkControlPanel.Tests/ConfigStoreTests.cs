using System;
using System.IO;
using System.Linq;
using RackLinkControlPanel.Services;
using Xunit;

namespace RackLinkControlPanel.Tests;

[Collection(AppDirectoryCollection.Name)]
public sealed class ConfigStoreTests : IDisposable
{
    private readonly object savedRunValue = AppDirectoryCollection.ReadRunValue();

    public ConfigStoreTests()
    {
        AppDirectoryCollection.DeleteConfigFiles();
    }

    public void Dispose()
    {
        AppDirectoryCollection.DeleteConfigFiles();
        AppDirectoryCollection.RestoreRunValue(savedRunValue);
    }

    [Fact]
    public void SettingsStartWithDefaultsAndSurviveASaveAndLoad()
    {
        var store = new ConfigStore();
        Assert.False(store.HasSettingsFile);
        AppSettings defaults = store.LoadSettings();
        Assert.True(defaults.AutoDiscovery);
        Assert.Equal("127.0.0.1", defaults.ServerAddress);
        Assert.Equal(28010, defaults.ServerPort);
        Assert.True(defaults.StartMinimizedToTray);
        Assert.Equal(1040, defaults.WindowWidth);
        Assert.Equal(720, defaults.WindowHeight);
        Assert.Equal("en", defaults.LanguageCode);

        store.SaveSettings(new AppSettings(4321, false, "127.0.0.2", 29000, true, false, 900, 600, " DE "));
        Assert.True(store.HasSettingsFile);
        AppSettings loaded = store.LoadSettings();
        Assert.Equal(4321, loaded.ClientPrefix);
        Assert.False(loaded.AutoDiscovery);
        Assert.Equal("127.0.0.2", loaded.ServerAddress);
        Assert.Equal(29000, loaded.ServerPort);
        Assert.True(loaded.LaunchWithWindows);
        Assert.False(loaded.StartMinimizedToTray);
        Assert.Equal(900, loaded.WindowWidth);
        Assert.Equal(600, loaded.WindowHeight);
        Assert.Equal("de", loaded.LanguageCode);

        store.SaveSettings(new AppSettings(4321, true, "127.0.0.2", 29000, false, false, 900, 600, "en"));
        Assert.Contains("server_ip=auto", File.ReadAllLines(store.ConfigPath));
        AppSettings auto = store.LoadSettings();
        Assert.True(auto.AutoDiscovery);
        Assert.Equal("127.0.0.1", auto.ServerAddress);
        Assert.False(auto.LaunchWithWindows);
    }

    [Fact]
    public void PresetsListDefaultFirstThenNamedAndFolderPresets()
    {
        var store = new ConfigStore();
        File.WriteAllLines(store.PresetsPath, new[] { "[ui]", "active_preset=missing", "", "[preset.live]", "name=Live Show" });
        Directory.CreateDirectory(Path.Combine(store.ConfigRootDir, "studio"));

        var presets = store.LoadPresets();

        Assert.Equal(new[] { "default", "live", "studio" }, presets.Select(p => p.PresetId));
        Assert.Equal(new[] { "Default", "Live Show", "studio" }, presets.Select(p => p.FriendlyName));
        Assert.Equal("default", store.ActivePresetId);
    }

    [Fact]
    public void SetActivePresetSanitizesTheIdAndIsReadBack()
    {
        var store = new ConfigStore();
        var presets = store.LoadPresets();
        presets.Add(new Models.PresetProfile { PresetId = "studio-b", FriendlyName = "Studio B" });

        store.SetActivePreset("  Studio B! ", presets);

        Assert.Equal("studio-b", store.ActivePresetId);
        Assert.True(Directory.Exists(store.ClientConfigDir));
        var reloaded = new ConfigStore();
        Assert.Contains(reloaded.LoadPresets(), p => p.PresetId == "studio-b");
        Assert.Equal("studio-b", reloaded.ActivePresetId);
    }
}
