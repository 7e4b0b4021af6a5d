using PcLink.Desktop;
using Xunit;

namespace PcLink.Tests;

/// <summary>What the desktop program does without a window: its saved settings.</summary>
public class DesktopTests
{
    [Fact]
    public void Settings_are_saved_and_read_back_and_a_broken_file_gives_defaults()
    {
        var data = Path.Combine(Path.GetTempPath(), "pclink-settings-" + Guid.NewGuid().ToString("N"));
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            Assert.StartsWith(data, AppSettings.FilePath);
            var settings = new AppSettings { Theme = "dark", Mode = "sync", OverwriteExisting = true, AllowAllNetworks = true, WorkFolder = "/tmp/w" };
            settings.Destinations["PC-B"] = "案件A/図面";
            settings.SyncPairs["PC-B"] = new SyncPair { Local = "/home/a/案件A", Remote = "" };
            settings.Save();

            var loaded = AppSettings.Load();
            Assert.Equal("dark", loaded.Theme);
            Assert.Equal("sync", loaded.Mode);
            Assert.True(loaded.OverwriteExisting && loaded.AllowAllNetworks);
            Assert.Equal("案件A/図面", loaded.DestinationFor("PC-B"));
            Assert.Equal("", loaded.SyncPairFor("PC-B").Remote);
            Assert.Null(loaded.SyncPairFor("PC-C").Remote);

            File.WriteAllText(AppSettings.FilePath, "{\"Theme\":\"light\",\"Destinations\":null}");
            Assert.Equal("", AppSettings.Load().DestinationFor("PC-B"));
            File.WriteAllText(AppSettings.FilePath, "{ not json");
            Assert.Equal("system", AppSettings.Load().Theme);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }
    }
}
