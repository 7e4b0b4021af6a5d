using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;

namespace PcLink.Core;

/// <summary>見つかった新しい版の情報</summary>
public sealed record LatestRelease(Version Version, string? DownloadUrl, string? Notes);

/// <summary>
/// IsNewer is true only when the fetched version is strictly greater than the current one.
/// </summary>
public sealed record UpdateResult(bool IsNewer, LatestRelease Latest);

/// <summary>最新版の情報ファイルを見て、 新しい版が出ているか確かめるもの</summary>
public static class UpdateCheck
{
    /// <summary>確かめに出て帰ってくるまで。 長く待たせない。</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    const int MaxBytes = 64 * 1024;
    const int MaxNotesLength = 300;

    public static async Task<UpdateResult> CheckAsync(HttpClient http, Uri infoUrl, Version current, CancellationToken ct)
    {
        // 向こうが返事をしないときに、 戻れなくさせない。取り消しも、期限も、どちらでも止められる。
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token also covers the body reads below, so the whole fetch is bounded by
        // Timeout even if the caller never cancels.
        cts.CancelAfter(Timeout);
        try
        {
            // Returning at the headers lets the loop below stop reading a body that grows too
            // large.
            using var response = await http.GetAsync(infoUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            response.EnsureSuccessStatusCode();

            // 長さを言わない答えも来る。書いた量を決めて読む。
            using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
            using var buffer = new MemoryStream();
            var chunk = new byte[8 * 1024];
            int read;
            while ((read = await stream.ReadAsync(chunk, cts.Token)) > 0)
            {
                // Checked before each write, so the buffer never passes MaxBytes, and a body of
                // exactly 65536 bytes still passes.
                if (buffer.Length + read > MaxBytes) throw new FormatException("最新版の情報が大きすぎます。");
                buffer.Write(chunk, 0, read);
            }

            // GetBuffer avoids a copy, but only the first Length bytes are valid, hence the
            // explicit count.
            var latest = Parse(System.Text.Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length));
            return new UpdateResult(IsNewer(latest.Version, current), latest);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the linked token fired and the caller's did not, which means the
            // Timeout elapsed.
            throw new TimeoutException("最新版の確認先から応答がありません。");
        }
    }

    /// <summary>中身の形を確かめる。 取ってきたものを信じない。 版と、 内容を書くページと、 説明。 それ以外は無いものとして扱う。</summary>
    public static LatestRelease Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json.TrimStart('\uFEFF'));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new FormatException("最新版の情報の形が正しくありません。");

            var version = TryParseVersion(Text(root, "version"), out var v)
                ? v : throw new FormatException("最新版の情報に、正しい版の番号がありません。");

            // 開く先は https のものに限る。 それ以外は無いものとして扱う。
            var url = Text(root, "url") is { } address && Uri.TryCreate(address.Trim(), UriKind.Absolute, out var parsed)
                      && parsed.Scheme == Uri.UriSchemeHttps ? parsed.AbsoluteUri : null;

            // Whitespace-only notes become null, and notes longer than 300 characters are cut to
            // 300 plus an ellipsis.
            var notes = Text(root, "notes")?.Trim();
            if (string.IsNullOrEmpty(notes)) notes = null;
            else if (notes.Length > MaxNotesLength) notes = notes[..MaxNotesLength] + "…";

            return new LatestRelease(version, url, notes);
        }
        catch (JsonException ex) { throw new FormatException("最新版の情報の形が正しくありません。", ex); }
    }

    /// <summary>「1.2.2」や「v1.2」のような版の文字を読み、 足りないところを 0 にそろえる。</summary>
    public static bool TryParseVersion(string? text, [NotNullWhen(true)] out Version? version)
    {
        version = null;
        // Every leading v or V is removed, so " vV1.2 " reads as 1.2.
        var trimmed = (text ?? "").Trim().TrimStart('v', 'V');
        if (trimmed.Length == 0) return false;

        // 数が1つだけでも読めるようにする。
        if (!trimmed.Contains('.')) trimmed += ".0";
        // A lone number such as "3" became "3.0" above, because Version.TryParse needs at least
        // two parts.
        if (!Version.TryParse(trimmed, out var parsed)) return false;
        version = Normalize(parsed);
        return true;
    }

    public static bool IsNewer(Version latest, Version current) => Normalize(latest) > Normalize(current);

    public static string Show(Version version)
    {
        var v = Normalize(version);
        return v.Revision > 0 ? $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>足りないところを 0 にそろえる。1.2.2 と 1.2.2.0 を同じにする。</summary>
    static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>
    /// Non-string values, such as a numeric version, count as absent.
    /// </summary>
    static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;
}
