using System.Net.Sockets;
using System.Text;
using PcLink.Core;
using Xunit;

namespace PcLink.Tests;

/// <summary>The error paths that sending and receiving rest on.</summary>
public class ReceiveRuleTests
{
    [Fact]
    public async Task An_entry_the_receiver_refuses_gives_a_partial_result_and_the_rest_is_saved()
    {
        using var h = new ReceiverHarness();
        var good = h.Write("good.txt", "ok");
        var entries = new List<TransferEntry>
        {
            new(EntryKind.File, good, "../evil.txt", 2, DateTime.UtcNow),
            new(EntryKind.File, good, "good.txt", 2, DateTime.UtcNow),
        };
        var result = await h.SendAsync(entries);

        Assert.False(result.AllSaved);
        Assert.Equal(1, result.SavedFiles);
        Assert.Contains("失敗: ../evil.txt", result.ReceiverMessage);
        Assert.Equal(ReceiveState.CompletedWithErrors, h.WaitForEnd().State);
        Assert.False(File.Exists(Path.Combine(h.Root, "evil.txt")));
        Assert.True(File.Exists(Path.Combine(h.Work, "good.txt")));
    }

    [Fact]
    public async Task A_file_the_sender_cannot_read_is_skipped_without_breaking_the_stream()
    {
        using var h = new ReceiverHarness();
        h.Write("gone.txt", "gone");
        h.Write("kept.txt", "kept");
        var entries = EntryScanner.Scan([Path.Combine(h.Source, "gone.txt"), Path.Combine(h.Source, "kept.txt")]).Entries;
        File.Delete(Path.Combine(h.Source, "gone.txt"));

        var result = await h.SendAsync(entries);
        Assert.False(result.AllSaved);
        Assert.Equal(1, result.SavedFiles);
        Assert.StartsWith(Path.Combine(h.Source, "gone.txt"), Assert.Single(result.SkippedFiles));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(h.Work, "kept.txt")));
        Assert.Equal(ReceiveState.Completed, h.WaitForEnd().State);
    }

    [Fact]
    public async Task A_session_cut_off_mid_file_fails_and_leaves_no_partial_file()
    {
        using var h = new ReceiverHarness();
        using var client = new TcpClient();
        await client.ConnectAsync(h.Remote.Address, h.Remote.Port);
        var stream = client.GetStream();
        await WriteHelloAsync(stream, version: 2, totalBytes: 100);
        Assert.Equal(0, stream.ReadByte());

        var body = new MemoryStream();
        body.WriteByte(1);
        WriteString(body, "big.bin");
        body.Write(BitConverter.GetBytes(100L), 0, 8);
        body.Write(BitConverter.GetBytes(DateTime.UtcNow.Ticks), 0, 8);
        body.Write(new byte[40], 0, 40);
        await stream.WriteAsync(body.ToArray(), 0, (int)body.Length);
        client.Close();

        var end = h.WaitForEnd();
        Assert.Equal(ReceiveState.Failed, end.State);
        Assert.Empty(Directory.GetFiles(h.Work, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Another_protocol_version_is_refused_with_a_reason()
    {
        using var h = new ReceiverHarness();
        using var client = new TcpClient();
        await client.ConnectAsync(h.Remote.Address, h.Remote.Port);
        var stream = client.GetStream();
        await WriteHelloAsync(stream, version: 1, totalBytes: 0);

        Assert.Equal(1, stream.ReadByte()); // VersionMismatch
        var end = h.WaitForEnd();
        Assert.Equal(ReceiveState.Rejected, end.State);
        Assert.Contains("送信側 v1", end.Message);
    }

    private static async Task WriteHelloAsync(Stream stream, int version, long totalBytes)
    {
        var hello = new MemoryStream();
        hello.Write(Encoding.ASCII.GetBytes("PCLK"), 0, 4);
        hello.Write(BitConverter.GetBytes(version), 0, 4);
        WriteString(hello, "raw");
        hello.Write(BitConverter.GetBytes(1), 0, 4);
        hello.Write(BitConverter.GetBytes(totalBytes), 0, 8);
        hello.WriteByte(1); // Send
        WriteString(hello, "");
        hello.WriteByte(0); // Copy
        await stream.WriteAsync(hello.ToArray(), 0, (int)hello.Length);
    }

    private static void WriteString(Stream stream, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
        stream.Write(bytes, 0, bytes.Length);
    }
}
