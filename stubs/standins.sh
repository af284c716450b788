#!/usr/bin/env bash
# Starts the stand-ins for the updater's outside world on 127.0.0.1 (release server, Secrets Manager,
# IIS app pool and registry folders), runs COMMAND... with their settings exported, stops them
# and exits with the command's code.
set -u
here="$(cd "$(dirname "$0")" && pwd)"
tmp="$(mktemp -d)"
free_port() { python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }

export STUB_RELEASES_DIR="$tmp/releases" STUB_APPPOOLS_DIR="$tmp/apppools" STUB_REGISTRY_DIR="$tmp/registry"
mkdir -p "$STUB_RELEASES_DIR/latest/stable" "$STUB_APPPOOLS_DIR" "$STUB_REGISTRY_DIR"
(cd "$here/release" && zip -qr "$STUB_RELEASES_DIR/latest/stable/WSM.zip" .)
cp "$here/dotnet-hosting-9.0.4-win.exe" "$STUB_RELEASES_DIR/"
echo Started > "$STUB_APPPOOLS_DIR/PortalCore"

web_port=$(free_port)
moto_port=$(free_port)
python3 -m http.server "$web_port" --bind 127.0.0.1 --directory "$STUB_RELEASES_DIR" > "$tmp/http.log" 2>&1 &
web_pid=$!
moto_server -H 127.0.0.1 -p "$moto_port" > "$tmp/moto.log" 2>&1 &
moto_pid=$!
trap 'kill $web_pid $moto_pid 2> /dev/null; wait $web_pid $moto_pid 2> /dev/null; rm -rf "$tmp"' EXIT

export WSMCORE_RELEASES_URL="http://127.0.0.1:$web_port"
export WSMCORE_HOSTING_BUNDLE_URL="$WSMCORE_RELEASES_URL/dotnet-hosting-9.0.4-win.exe"
export AWS_ACCESS_KEY_ID=stub AWS_SECRET_ACCESS_KEY=stub AWS_EC2_METADATA_DISABLED=true
export AWS_ENDPOINT_URL="http://127.0.0.1:$moto_port" WSMCORE_SECRET_KEY=wsmcore/database

for _ in $(seq 100); do
    python3 -c "import socket; socket.create_connection(('127.0.0.1', $web_port))" 2> /dev/null &&
        aws secretsmanager create-secret --region us-east-1 --name "$WSMCORE_SECRET_KEY" \
            --secret-string "file://$here/secret.json" > /dev/null 2>&1 && break
    sleep 0.2
done

"$@"
