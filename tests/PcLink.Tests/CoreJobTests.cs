using System.Net;
using System.Net.Sockets;
using System.Text;
using PcLink.Core;
using Xunit;

namespace PcLink.Tests;

/// <summary>One test per core job, through FileReceiver and the sending half as the desktop joins them.</summary>
public class CoreJobTests
{
    [Fact]
    public async Task Send_files_and_a_folder_tree_lands_in_the_work_folder_with_unique_names()
    {
        using var h = new ReceiverHarness();
        h.Write("a.txt", "first");
        h.Write("docs/x.txt", "x");
        h.Write("docs/sub/y.txt", "y");
        Directory.CreateDirectory(Path.Combine(h.Source, "docs", "empty"));

        var result = await h.SendAsync("a.txt", "docs");
        Assert.True(result.AllSaved);
        Assert.Equal(3, result.SavedFiles);
        var end = h.WaitForEnd();
        Assert.Equal(ReceiveState.Completed, end.State);
        Assert.Equal("tester", end.SenderName);
        Assert.Equal("first", File.ReadAllText(Path.Combine(h.Work, "a.txt")));
        Assert.Equal("y", File.ReadAllText(Path.Combine(h.Work, "docs", "sub", "y.txt")));
        Assert.True(Directory.Exists(Path.Combine(h.Work, "docs", "empty")));

        h.Write("a.txt", "second");
        result = await h.SendAsync("a.txt", "docs");
        Assert.True(result.AllSaved);
        Assert.Contains("a (2).txt", result.ReceiverMessage);
        Assert.Equal("second", File.ReadAllText(Path.Combine(h.Work, "a (2).txt")));
        Assert.Equal("first", File.ReadAllText(Path.Combine(h.Work, "a.txt")));
        Assert.Equal("x", File.ReadAllText(Path.Combine(h.Work, "docs (2)", "x.txt")));
    }

    [Fact]
    public async Task Send_with_overwrite_replaces_the_file_and_keeps_its_time()
    {
        using var h = new ReceiverHarness(overwrite: true);
        var time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        h.Write("a.txt", "old");
        await h.SendAsync("a.txt");
        h.Write("a.txt", "new", time);
        var result = await h.SendAsync("a.txt");

        Assert.True(result.AllSaved);
        Assert.Equal("new", File.ReadAllText(Path.Combine(h.Work, "a.txt")));
        Assert.Equal(time, File.GetLastWriteTimeUtc(Path.Combine(h.Work, "a.txt")));
        Assert.False(File.Exists(Path.Combine(h.Work, "a (2).txt")));
    }

    [Fact]
    public async Task Sync_sends_only_what_changed_and_keeps_a_newer_file_on_the_receiver()
    {
        using var h = new ReceiverHarness();
        var old = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        h.Write("same.txt", "same", old);
        h.Write("changed.txt", "v1", old);
        h.Write("theirs.txt", "mine", old);
        var first = EntryScanner.ScanContents(h.Source).Entries;
        Assert.True((await h.SendAsync(first, "proj", TransferMode.Sync)).AllSaved);
        Assert.True(h.WaitForEnd().Sync);

        File.WriteAllText(Path.Combine(h.Work, "proj", "theirs.txt"), "edited there");
        File.SetLastWriteTimeUtc(Path.Combine(h.Work, "proj", "theirs.txt"), old.AddDays(2));
        h.Write("changed.txt", "v2", old.AddDays(1));
        h.Write("added/new.txt", "new", old.AddDays(1));

        var remote = await RemoteFolders.ManifestAsync(h.Remote, null, "tester", "proj", CancellationToken.None);
        var plan = SyncPlanner.Plan(EntryScanner.ScanContents(h.Source).Entries, remote);
        Assert.Equal(new[] { "changed.txt", "added", "added/new.txt" }, plan.Entries.Select(e => e.RelativePath));
        Assert.Equal(1, plan.UnchangedFiles);
        Assert.Equal(new[] { "theirs.txt" }, plan.RemoteNewer);

        var result = await h.SendAsync(plan.Entries, "proj", TransferMode.Sync);
        Assert.True(result.AllSaved);
        Assert.Equal(2, result.SavedFiles);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(h.Work, "proj", "changed.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(h.Work, "proj", "added", "new.txt")));
        Assert.Equal("edited there", File.ReadAllText(Path.Combine(h.Work, "proj", "theirs.txt")));
        Assert.False(File.Exists(Path.Combine(h.Work, "proj", "changed (2).txt")));
    }

    [Fact]
    public async Task Remote_folders_are_listed_and_created_on_the_receiver()
    {
        using var h = new ReceiverHarness();
        var folder = RemoteFolders.Combine("", "案件A");
        await RemoteFolders.CreateAsync(h.Remote, null, "tester", folder, CancellationToken.None);
        await RemoteFolders.CreateAsync(h.Remote, null, "tester", RemoteFolders.Combine(folder, "図面"), CancellationToken.None);

        var top = await RemoteFolders.ListAsync(h.Remote, null, "tester", "", CancellationToken.None);
        Assert.Equal(Path.GetFullPath(h.Work), top.RootPath);
        Assert.Equal(new[] { "案件A" }, top.Subfolders);
        var inner = await RemoteFolders.ListAsync(h.Remote, null, "tester", "案件A", CancellationToken.None);
        Assert.Equal(new[] { "図面" }, inner.Subfolders);
        Assert.Equal("案件A", RemoteFolders.Parent("案件A/図面"));
        Assert.Equal("", RemoteFolders.Parent("案件A"));
    }

    [Fact]
    public async Task A_send_is_refused_over_a_non_direct_link_without_space_or_outside_the_work_folder()
    {
        using (var lan = new ReceiverHarness(classify: _ => LinkKind.Lan))
        {
            lan.Write("a.txt", "a");
            var ex = await Assert.ThrowsAsync<TransferRejectedException>(() => lan.SendAsync("a.txt"));
            Assert.Contains("LAN・Wi-Fi", ex.Message);
            Assert.Equal(ReceiveState.Rejected, lan.WaitForEnd().State);
            Assert.False(File.Exists(Path.Combine(lan.Work, "a.txt")));

            lan.Receiver.Settings = lan.Receiver.Settings with { AllowAllNetworks = true };
            Assert.True((await lan.SendAsync("a.txt")).AllSaved);
        }

        using var full = new ReceiverHarness(freeSpace: _ => 3);
        full.Write("a.txt", "abcd");
        var noSpace = await Assert.ThrowsAsync<TransferRejectedException>(() => full.SendAsync("a.txt"));
        Assert.Contains("空き容量", noSpace.Message);

        var entries = EntryScanner.Scan([Path.Combine(full.Source, "a.txt")]).Entries.Select(e => e with { Length = 1 }).ToList();
        await Assert.ThrowsAsync<TransferRejectedException>(() => full.SendAsync(entries, "../outside"));
        Assert.False(Directory.Exists(Path.Combine(full.Root, "outside")));
    }

    [Fact]
    public void A_beacon_round_trips_and_the_direct_path_wins()
    {
        var id = Guid.NewGuid();
        var beacon = Beacon.TryParse(new Beacon(id, "PC-B", 47810, false).ToBytes());
        Assert.Equal(new Beacon(id, "PC-B", 47810, false, Protocol.Version), beacon);

        var table = new PeerTable();
        var now = DateTime.UtcNow;
        var lan = new PeerEndpoint(IPAddress.Parse("192.168.1.20"), IPAddress.Parse("192.168.1.10"), LinkKind.Lan, now);
        var cable = new PeerEndpoint(IPAddress.Parse("169.254.20.31"), IPAddress.Parse("169.254.10.12"), LinkKind.DirectCable, now.AddSeconds(-1));
        Assert.True(table.Observe(beacon!, lan));
        Assert.True(table.Observe(beacon!, cable));
        Assert.False(table.Observe(beacon!, lan with { LastSeenUtc = now.AddSeconds(1) }));
        var peer = Assert.Single(table.Snapshot());
        Assert.Equal(cable, peer.Best);

        var linkOnly = new PeerTable();
        linkOnly.Observe(new Beacon(id, "PC-B", 47810, true), lan);
        Assert.Null(Assert.Single(linkOnly.Snapshot()).Best);
        Assert.True(linkOnly.Prune(now.AddSeconds(30)));
        Assert.Empty(linkOnly.Snapshot());
    }

    [Fact]
    public async Task The_update_check_reads_a_newer_version_from_a_local_server()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var body = Encoding.UTF8.GetBytes("{\"version\":\"v1.4\",\"url\":\"https://example.invalid/dl\",\"notes\":\" 新しい版 \"}");
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var request = new byte[4096];
            await stream.ReadAsync(request, 0, request.Length);
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(head, 0, head.Length);
            await stream.WriteAsync(body, 0, body.Length);
        });
        try
        {
            using var http = new System.Net.Http.HttpClient();
            var url = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/version.json");
            var result = await UpdateCheck.CheckAsync(http, url, new Version(1, 3, 9), CancellationToken.None);
            Assert.True(result.IsNewer);
            Assert.Equal("1.4.0", UpdateCheck.Show(result.Latest.Version));
            Assert.Equal("https://example.invalid/dl", result.Latest.DownloadUrl);
            Assert.Equal("新しい版", result.Latest.Notes);
            await serve;
        }
        finally { listener.Stop(); }
    }
}
