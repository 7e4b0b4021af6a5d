/*
 * Pins down the core's pure rules with small worked cases. These cover relative path parsing and
 * resolution under a work folder, unique naming, the sync planner's time tolerance, beacon
 * parsing, matching an address to a local interface, strict version and release parsing, and text
 * formatting. Only the path test touches the disk, in its own temp folder.
 */
using System.Net;
using System.Text;
using PcLink.Core;
using Xunit;

namespace PcLink.Tests;

/// <summary>The rules the jobs rest on: paths, sync decisions, beacons, links, versions and text.</summary>
public class RuleTests
{
    [Theory]
    [InlineData("")]
    [InlineData("..")]
    [InlineData("a:b")]
    public void A_relative_path_that_could_leave_its_folder_is_refused(string path)
    {
        // Every refusal must also carry an error message.
        Assert.False(PathRules.TryParseRelative(path, out _, out var error));
        Assert.NotNull(error);
    }

    [Fact]
    public void Folders_resolve_inside_the_work_folder_and_names_are_made_unique()
    {
        var work = Path.Combine(Path.GetTempPath(), "pclink-rules-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(work, "写真"));
        File.WriteAllText(Path.Combine(work, "見積書.xlsx"), "");
        try
        {
            Assert.True(PathRules.TryParseRelative("案件A/図面", out var segments, out _));
            Assert.Equal(new[] { "案件A", "図面" }, segments);
            Assert.True(PathRules.TryResolveFolder(work, "", out var root, out _));
            Assert.Equal(Path.GetFullPath(work), root);
            Assert.True(PathRules.TryResolveFolder(work, "案件A/図面", out var inner, out _));
            Assert.Equal(Path.Combine(Path.GetFullPath(work), "案件A", "図面"), inner);
            Assert.False(PathRules.TryResolveFolder(work, "../x", out _, out var reason));
            Assert.NotEmpty(reason);

            // 見積書.xlsx already exists, so " (2)" goes before the extension. 新規.txt is free and is
            // kept unchanged.
            Assert.Equal("見積書 (2).xlsx", PathRules.UniqueName(work, "見積書.xlsx", false, null));
            Assert.Equal("新規.txt", PathRules.UniqueName(work, "新規.txt", false, null));
            // For a folder the whole name is the stem. The predicate marks "写真 (2)" as taken
            // although it is not on disk, so numbering moves on to (3).
            Assert.Equal("写真 (2)", PathRules.UniqueName(work, "写真", true, null));
            var reserved = Path.Combine(work, "写真 (2)");
            Assert.Equal("写真 (3)", PathRules.UniqueName(work, "写真", true, p => p == reserved));
        }
        finally { Directory.Delete(work, true); }
    }

    /// <summary>
    /// Cases: 3 s newer is copied. 1 s newer with the same size is skipped. 1 s older with another
    /// size is copied by size. 3 s older is skipped and listed as RemoteNewer.
    /// </summary>
    [Theory]
    [InlineData(3, 10, 10, true)]     // newer here beyond the tolerance
    [InlineData(1, 10, 10, false)]    // within the tolerance, same size
    [InlineData(-1, 10, 11, true)]    // within the tolerance, other size
    [InlineData(-3, 10, 11, false)]   // newer on the receiver: kept there
    public void Sync_compares_time_with_a_tolerance_then_size(int secondsNewer, long localLength, long remoteLength, bool copied)
    {
        var time = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var local = new[] { new TransferEntry(EntryKind.File, "x", "f.txt", localLength, time.AddSeconds(secondsNewer)) };
        // The 1-second, same-size case is skipped, so "F.TXT" must be matched to "f.txt"
        // regardless of case.
        var remote = new[] { new RemoteEntry(EntryKind.File, "F.TXT", remoteLength, time) };
        var plan = SyncPlanner.Plan(local, remote);
        Assert.Equal(copied, plan.Entries.Count == 1);
        // RemoteNewer is filled only when the receiver's copy is more than 2 s newer.
        Assert.Equal(secondsNewer < -2, plan.RemoteNewer.Count == 1);
    }

    [Fact]
    public void Beacons_from_older_peers_read_as_version_0_and_anything_else_is_not_a_beacon()
    {
        var id = Guid.NewGuid();
        // A beacon is "PCLK" followed by JSON. Without a version field it parses as version 0.
        var old = Encoding.UTF8.GetBytes("PCLK{\"Id\":\"" + id + "\",\"Name\":\"PC-A\",\"TcpPort\":47810,\"LinkOnly\":true}");
        Assert.Equal(new Beacon(id, "PC-A", 47810, true, 0), Beacon.TryParse(old));

        Assert.Null(Beacon.TryParse(Encoding.UTF8.GetBytes("PCLK{\"Name\":\"PC-A\"}")));
        Assert.Null(Beacon.TryParse(Encoding.UTF8.GetBytes("PCLK not json")));
        Assert.Null(Beacon.TryParse(Encoding.UTF8.GetBytes("HTTP/1.1 200 OK")));
        Assert.Null(Beacon.TryParse(Array.Empty<byte>()));
    }

    [Fact]
    public void A_remote_address_is_matched_to_the_local_address_on_its_link()
    {
        var cable = new LocalAddress(IPAddress.Parse("169.254.10.12"), LinkKind.DirectCable, 7, IPAddress.Parse("255.255.0.0"));
        var wifi = new LocalAddress(IPAddress.Parse("192.168.1.20"), LinkKind.WiFi, 3, IPAddress.Parse("255.255.255.0"));
        var locals = new[] { wifi, cable };

        Assert.Equal(cable, NetworkInfo.FindLocalFor(IPAddress.Parse("169.254.20.31"), locals, 0));
        Assert.Equal(wifi, NetworkInfo.FindLocalFor(IPAddress.Parse("192.168.1.30"), locals, 0));
        Assert.Null(NetworkInfo.FindLocalFor(IPAddress.Parse("10.0.0.5"), locals, 0));
        Assert.Equal(wifi, NetworkInfo.FindLocalFor(IPAddress.Parse("10.0.0.5"), locals, 3));

        Assert.Equal(LinkKind.DirectCable, NetworkInfo.GuessKind(IPAddress.Parse("169.254.1.2")));
        Assert.Equal(LinkKind.Lan, NetworkInfo.GuessKind(IPAddress.Parse("172.20.0.1")));
        Assert.Equal(LinkKind.Loopback, NetworkInfo.KindOfLocalAddress(IPAddress.Loopback));
    }

    [Fact]
    public void Version_information_is_read_strictly()
    {
        Assert.True(UpdateCheck.TryParseVersion("v2", out var two));
        Assert.Equal(new Version(2, 0, 0, 0), two);
        Assert.False(UpdateCheck.TryParseVersion("beta", out _));
        Assert.False(UpdateCheck.IsNewer(new Version(1, 2), new Version(1, 2, 0, 0)));

        // A leading BOM is accepted, an http URL leaves DownloadUrl null, and 400 characters of
        // notes come back as 301.
        var release = UpdateCheck.Parse("\uFEFF{\"version\":\"1.5.1\",\"url\":\"http://example.invalid\",\"notes\":\"" + new string('あ', 400) + "\"}");
        Assert.Null(release.DownloadUrl);
        Assert.Equal(301, release.Notes!.Length);
        // Non-object JSON, a bad version and truncated JSON all throw FormatException.
        Assert.Throws<FormatException>(() => UpdateCheck.Parse("[1]"));
        Assert.Throws<FormatException>(() => UpdateCheck.Parse("{\"version\":\"x\"}"));
        Assert.Throws<FormatException>(() => UpdateCheck.Parse("{"));
    }

    [Fact]
    public void Sizes_speeds_and_durations_read_as_text()
    {
        Assert.Equal("1.5 KB", ByteFormat.Size(1536));
        Assert.Equal("1 GB", ByteFormat.Size(1L << 30));
        Assert.Equal("", ByteFormat.Speed(double.NaN));
        // 0.2 s shows as 1秒. From an hour up, only hours and minutes are shown: 7500 s is 2時間5分.
        Assert.Equal("1秒", ByteFormat.Duration(0.2));
        Assert.Equal("1分30秒", ByteFormat.Duration(90));
        Assert.Equal("2時間5分", ByteFormat.Duration(7500));
    }
}
