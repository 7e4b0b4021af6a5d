using System.Net;

namespace PcLink.Desktop;

/// <summary>net48 にない、 新しい .NET の呼び方のうち、 Polyfill パッケージが持たないもの。 本物と同じふるまいにする。</summary>
internal static class NetFxPolyfill
{
    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(IPEndPoint)
    {
        /// <summary>"a.b.c.d" か "a.b.c.d:port"、 IPv6 は "[..]:port"。 ポートがなければ 0。</summary>
        public static bool TryParse(string s, out IPEndPoint result)
        {
            result = null!;
            int colon = s.LastIndexOf(':');
            int port = 0;
            string host = s;
            // A colon belongs to the port only after an IPv4 address or a closing bracket.
            if (colon > 0 && (s[colon - 1] == ']' || s.IndexOf(':') == colon))
            {
                if (!int.TryParse(s.Substring(colon + 1), System.Globalization.NumberStyles.None, null, out port) || port > IPEndPoint.MaxPort)
                    return false;
                host = s.Substring(0, colon);
            }
            if (host.StartsWith("[") && host.EndsWith("]")) host = host.Substring(1, host.Length - 2);
            if (!IPAddress.TryParse(host, out var address)) return false;
            result = new IPEndPoint(address, port);
            return true;
        }
    }

    /// <summary>net48 のフォルダ選択には題名の欄がないので、 何もしない。</summary>
    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle
        {
            get => false;
            set { }
        }
    }
}
