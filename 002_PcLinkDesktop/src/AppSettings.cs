/*
 * Keeps user preferences as indented JSON in a per-user local application data file. Load returns
 * defaults for a missing, unreadable or malformed file and never throws for those cases. Save
 * creates the folder and rewrites the whole file, and unlike Load lets its failures propagate.
 * Per-peer lookups return an empty string or a new SyncPair when the peer has no entry.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PcLink.Desktop;

/// <summary>ユーザー設定。%LocalAppData%\PcLink\settings.json に書き出す。規定の作業フォルダは
/// 本人のダウンロード\PC通信。</summary>
public sealed class AppSettings
{
    public string WorkFolder { get; set; } = "";
    public string Mode { get; set; } = "copy";
    public bool OverwriteExisting { get; set; }
    public bool AllowAllNetworks { get; set; }
    public string Theme { get; set; } = "system";
    public Dictionary<string, string> Destinations { get; set; } = new();
    public Dictionary<string, SyncPair> SyncPairs { get; set; } = new();

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcLink", "settings.json");

    public static string DefaultWorkFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "PC通信");

    /// <summary>
    /// A blank or whitespace-only WorkFolder means the default folder under the user's Downloads.
    /// </summary>
    public string WorkFolderOrDefault => string.IsNullOrWhiteSpace(WorkFolder) ? DefaultWorkFolder : WorkFolder;

    public string DestinationFor(string peer) => Destinations.TryGetValue(peer, out var d) ? d : "";
    /// <summary>
    /// The new SyncPair is not stored, so changes to it are saved only if the caller puts it into
    /// SyncPairs.
    /// </summary>
    public SyncPair SyncPairFor(string peer) => SyncPairs.TryGetValue(peer, out var p) ? p : new SyncPair();

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding only JSON null deserializes to null, which also gives defaults.
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
                // An explicit null in the file would override the property initializers and leave
                // these dictionaries null, so they are replaced here.
                loaded.Destinations ??= new();
                loaded.SyncPairs ??= new();
                return loaded;
            }
        }
        catch (IOException) { }
        catch (JsonException) { }
        catch (UnauthorizedAccessException) { }
        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

public sealed class SyncPair
{
    public string Local { get; set; } = "";
    public string? Remote { get; set; }
}
