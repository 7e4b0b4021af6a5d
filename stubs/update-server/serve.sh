#!/usr/bin/env bash
# Stand-in for the maker's version information server, which can't be had here. It serves this
# folder (pclink/version.json, newer than the program) over HTTPS on 127.0.0.1:443 under the host
# name that AppInfo.UpdateInfoUrl names, so the About dialog's "最新版を確認" can be tried.
# Needs root. Run it in the network namespace the program runs in (each has its own 127.0.0.1):
#   ip netns exec pcA stubs/update-server/serve.sh
# It trusts a self-signed certificate for the host and points the host at 127.0.0.1 in /etc/hosts,
# prints both changes, and serves until stopped (Ctrl-C or kill).
set -euo pipefail
host=soft.valnelio.example
here=$(cd "$(dirname "$0")" && pwd)
state=/var/tmp/pclink-update-stub
trusted=/usr/local/share/ca-certificates/pclink-update-stub.crt

mkdir -p "$state"
if [ ! -f "$state/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$host" \
    -addext "subjectAltName=DNS:$host" -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
fi
cp "$state/cert.pem" "$trusted"
update-ca-certificates >/dev/null 2>&1
cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
echo "changed: trusted $trusted (system store and Mono's, through cert-sync)"
if ! grep -q "[[:space:]]$host\$" /etc/hosts; then
  echo "127.0.0.1 $host" >> /etc/hosts
  echo "changed: /etc/hosts now has '127.0.0.1 $host'"
fi
echo "serving $here as https://$host/ on 127.0.0.1:443 (Ctrl-C or kill stops it)"

exec python3 - "$here" "$state/cert.pem" "$state/key.pem" <<'PY'
import functools, http.server, signal, ssl, sys
root, cert, key = sys.argv[1:4]

def stop(*_):
    raise KeyboardInterrupt

# Ctrl-C and kill both stop the server, even when started in the background.
signal.signal(signal.SIGINT, stop)
signal.signal(signal.SIGTERM, stop)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
try:
    server.serve_forever()
except KeyboardInterrupt:
    pass
finally:
    server.server_close()
    print("stopped")
PY
