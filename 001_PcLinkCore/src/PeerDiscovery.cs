using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Serialization;

namespace PcLink.Core;

/// <summary>
/// One <b>endpoint</b> is a way to reach a peer: a remote address plus our local address on its
/// subnet. A peer has several of them at once — that is the whole point: when the operator sits
/// the two machines side by side, the direct Ethernet cable shows up as a second endpoint and the
/// link is preferred for everything.
/// </summary>
/// <param name="RemoteAddress">The peer's address on that path.</param>
/// <param name="LocalAddress">Our address on the path it was heard on.</param>
public sealed record PeerEndpoint(
    IPAddress RemoteAddress,
    IPAddress LocalAddress,
    LinkKind Kind,
    DateTime LastSeenUtc);

/// <param name="Name">What the operator typed; shown in the menu, and matched against “which computer?”.</param>
/// <param name="Version">The peer's <see cref="Protocol.Version"/>. 0 from a peer too old to say.</param>
public sealed record Peer(
    Guid Id,
    string Name,
    int TcpPort,
    bool LinkOnly,
    bool IsManual,
    IReadOnlyList<PeerEndpoint> Endpoints,
    int Version = 0)
{
    /// <summary>
    /// The path to use. <b>The direct cable wins whenever the peer is offering it</b> — that is the
    /// whole ask: two computers side by side ought to move data at the cable's speed, not the
    /// office switch's. "LastSeenUtc" breaks ties, so a path that has gone quiet loses to one that
    /// has not.
    ///
    /// When <see cref="LinkOnly"/> is on and no direct path exists there is <b>no best endpoint at
    /// all</b> — never a fallback to the LAN.
    /// </summary>
    public PeerEndpoint? Best => Endpoints
        .Where(e => !LinkOnly || NetworkInfo.IsDirect(e.Kind))
        .OrderBy(e => NetworkInfo.Rank(e.Kind))
        .ThenByDescending(e => e.LastSeenUtc)
        .FirstOrDefault();
}

/// <summary>
/// Every peer heard from recently. Entries expire, because a laptop that goes to sleep without
/// saying goodbye is still on the wire for a minute.
/// </summary>
public sealed class PeerTable
{
    /// <summary>
    /// Beacons go out every two seconds, so seven seconds without hearing a path is roughly three
    /// missed announcements before it is dropped.
    /// </summary>
    public TimeSpan Expiry { get; init; } = TimeSpan.FromSeconds(7);   // about 3 missed beacons

    private readonly object _lock = new();
    private readonly Dictionary<Guid, Entry> _peers = new();

    /// <summary>Returns true when this observation added something new — a peer or a path.</summary>
    public bool Observe(Beacon beacon, PeerEndpoint endpoint)
    {
        lock (_lock)
        {
            var changed = false;
            if (!_peers.TryGetValue(beacon.Id, out var entry))
            {
                entry = new Entry(beacon);
                _peers[beacon.Id] = entry;
                changed = true;
            }
            else if (entry.Beacon != beacon)
            {
                entry.Beacon = beacon;
                changed = true;
            }

            // Paths are keyed by the remote and local address pair, so the same peer heard on the
            // cable and on Wi-Fi keeps two separate entries.
            var key = $"{endpoint.RemoteAddress}|{endpoint.LocalAddress}";
            // A refreshed timestamp alone is not reported as a change; only a new path or a path
            // whose kind changed raises the event.
            if (!entry.Endpoints.TryGetValue(key, out var previous) || previous.Kind != endpoint.Kind)
                changed = true;
            // Always overwritten, even when unchanged, so LastSeenUtc moves forward and the path
            // survives the next prune.
            entry.Endpoints[key] = endpoint;
            return changed;
        }
    }

    public bool Prune(DateTime nowUtc)
    {
        lock (_lock)
        {
            var changed = false;
            // Both loops walk copies, because entries are removed from the dictionaries while
            // iterating.
            foreach (var (id, entry) in _peers.ToList())
            {
                foreach (var (key, ep) in entry.Endpoints.ToList())
                    if (nowUtc - ep.LastSeenUtc > Expiry) { entry.Endpoints.Remove(key); changed = true; }
                // A peer disappears only once its last path has expired.
                if (entry.Endpoints.Count == 0) { _peers.Remove(id); changed = true; }
            }
            return changed;
        }
    }

    public IReadOnlyList<Peer> Snapshot()
    {
        lock (_lock)
        {
            return _peers.Values
                .Select(e => new Peer(e.Beacon.Id, e.Beacon.Name, e.Beacon.TcpPort, e.Beacon.LinkOnly, IsManual: false,
                    e.Endpoints.Values.ToArray(), e.Beacon.Version))
                .OrderBy(p => p.Best is { } best ? NetworkInfo.Rank(best.Kind) : 99)
                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    private sealed class Entry
    {
        public Entry(Beacon beacon) { Beacon = beacon; }
        public Beacon Beacon { get; set; }
        public Dictionary<string, PeerEndpoint> Endpoints { get; } = new();
    }
}

/// <summary>
/// Finds peers by broadcasting.
///
/// A directed broadcast is sent out of <b>every</b> interface, one packet per interface, so a
/// laptop with Wi-Fi, Ethernet and a cable into another laptop announces itself on all three — and
/// the far end hears it as three separate endpoints.
///
/// The receive loop projects the beacon onto the local address on the sender's subnet. That is
/// what files a peer you heard on the cable under the cable address rather than the Wi-Fi one.
/// </summary>
public sealed class PeerDiscovery : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    private readonly Guid _selfId;
    private readonly int _udpPort;
    private readonly Func<Beacon> _beacon;
    private readonly PeerTable _table = new();
    private readonly CancellationTokenSource _cts = new();
    private Socket? _socket;
    private Timer? _timer;

    // Refreshed when the interfaces change.
    private volatile IReadOnlyList<LocalAddress> _locals = Array.Empty<LocalAddress>();

    public PeerDiscovery(Guid selfId, int udpPort, Func<Beacon> beacon)
    {
        _selfId = selfId;
        _udpPort = udpPort;
        _beacon = beacon;
    }

    public event Action? PeersChanged;

    public IReadOnlyList<Peer> Peers => _table.Snapshot();

    public void Start()
    {
        // Read before the receive loop starts, so the first packets can already be matched to a
        // local address.
        _locals = NetworkInfo.GetLocalIPv4();

        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Any, _udpPort));
        }
        catch
        {
            socket.Dispose();
            throw;
        }
        _socket = socket;

        NetworkChange.NetworkAddressChanged += OnAddressChanged;
        _ = Task.Run(() => ReceiveLoopAsync(socket, _cts.Token));
        // A zero due time announces immediately, then every two seconds.
        _timer = new Timer(_ => Tick(), null, TimeSpan.Zero, Interval);
    }

    /// <summary>
    /// Announce on demand — the operator hit "refresh" — rather than waiting for the next tick.
    ///
    /// Deliberately does <b>not</b> prune: a refresh is "look again", not "forget". Dropping peers that
    /// simply have not replied yet makes the list flicker.
    /// </summary>
    public void AnnounceNow()
    {
        // After Dispose no more packets are sent, even if a tick or address change is already
        // running.
        if (_cts.IsCancellationRequested) return;
        byte[] bytes;
        // A failing beacon factory skips this announcement rather than throwing on the timer
        // thread.
        try { bytes = _beacon().ToBytes(); }
        catch { return; }
        foreach (var local in _locals)
        {
            // Broadcasting on loopback would reach only this machine, whose own beacons are
            // discarded anyway.
            if (local.Kind == LinkKind.Loopback) continue;
            try
            {
                // Bound to the interface, which makes the OS choose that interface for it.
                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                { EnableBroadcast = true };
                // Port 0 lets the OS choose a free source port; only the destination port is
                // fixed.
                socket.Bind(new IPEndPoint(local.Address, 0));
                socket.SendTo(bytes, new IPEndPoint(IPAddress.Broadcast, _udpPort));
            }
            catch (SocketException) { }   // one dead interface must not stop the others
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
        _timer?.Dispose();
        _socket?.Dispose();
    }

    private void Tick()
    {
        if (_cts.IsCancellationRequested) return;
        AnnounceNow();
        // Pruning follows the announce so expired paths are dropped while fresh ones are still
        // being solicited.
        if (_table.Prune(DateTime.UtcNow)) RaiseChanged();
    }

    private void OnAddressChanged(object? sender, EventArgs e)
    {
        _locals = NetworkInfo.GetLocalIPv4();
        AnnounceNow();
    }

    private async Task ReceiveLoopAsync(Socket socket, CancellationToken ct)
    {
        var buffer = new byte[4096];
        EndPoint from = new IPEndPoint(IPAddress.Any, 0);

        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try
            {
                // The same endpoint object is passed each time; the sender comes back in the
                // result, not in the argument. Dispose ends a pending receive.
                result = await socket.ReceiveFromAsync(new ArraySegment<byte>(buffer), SocketFlags.None, from).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { if (ct.IsCancellationRequested) break; continue; }

            var beacon = Beacon.TryParse(buffer.AsSpan(0, result.ReceivedBytes));
            // Our own broadcasts come back to us and are dropped by id.
            if (beacon is null || beacon.Id == _selfId) continue;
            if (result.RemoteEndPoint is not IPEndPoint remote) continue;

            // Keeps addresses in IPv4 form so the same peer always produces the same table key.
            var remoteAddress = remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address;
            // ReceiveFrom does not say which interface the packet came in on; 0 matches by subnet.
            var interfaceIndex = 0;

            var local = NetworkInfo.FindLocalFor(remoteAddress, _locals, interfaceIndex);
            if (local is null)
            {
                // An unmatched packet may come from an interface that appeared since the last
                // refresh, so the list is reread once before giving up.
                _locals = NetworkInfo.GetLocalIPv4();                       // a link may have come up
                local = NetworkInfo.FindLocalFor(remoteAddress, _locals, interfaceIndex);
            }

            // A beacon with no matching local address is classified by what it is rather than
            // dropped.
            var endpoint = new PeerEndpoint(
                remoteAddress,
                local?.Address,
                local?.Kind ?? NetworkInfo.GuessKind(remoteAddress),
                DateTime.UtcNow);

            if (_table.Observe(beacon, endpoint)) RaiseChanged();
        }
    }

    private void RaiseChanged()
    {
        // Handler exceptions are swallowed here so they cannot end the receive loop or the timer.
        try { PeersChanged?.Invoke(); } catch { /* never let the UI's problems kill discovery */ }
    }
}
