namespace PcLink.Core;

/// <summary>受信の設定。保存先フォルダ、既存のファイルを上書きするか、
/// すべてのネットワークからの受信を許すか</summary>
public sealed record ReceiverSettings(
    string WorkFolder,
    bool OverwriteExisting,
    bool AllowAllNetworks);
