namespace PcLink.Desktop;

/// <summary>What the drop zone shows while a send runs: the two PCs, what is sent and how far it is.</summary>
internal sealed record TransferView(
    string LocalName,
    string RemoteName,
    string RemoteSub,
    string ItemName,
    double Percent,
    int FilesDone,
    int FileCount,
    double BytesPerSecond,
    bool Preparing,
    string? PreparingText);
