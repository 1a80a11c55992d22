#!/usr/bin/env bash
# Site-level checks: starts the site with the README's start command, and a copy of it
# (tests/site) that adds routes, session handlers and a relay handler, and one whose provider type
# does not exist, then talks to them with curl.
set -uo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
copy=$(mktemp -d)
cp -r "$root/tests/site/." "$copy/"
passed=0 failed=0

check() { # name, text, pattern
  if printf '%s' "$2" | grep -q -- "$3"; then passed=$((passed + 1)); echo "ok: $1"
  else failed=$((failed + 1)); echo "FAILED: $1: $2"; fi
}
wait_up() { for _ in $(seq 90); do curl -sf -m 5 "$1" > /dev/null && return 0; sleep 1; done; return 1; }
post() { curl -s -m 30 -X POST -H 'Content-Type: application/json' -d "$2" "$1"; }
handshake='[{"channel":"/meta/handshake","supportedConnectionTypes":["long-polling"]}]'

PORT=18080 FCGI_PORT=19000 "$root/start.sh" > /tmp/site-main.log 2>&1 &
main=$!
wait_up http://127.0.0.1:18080/request.ashx
PORT=18081 FCGI_PORT=19001 SITE_DIR=$copy "$root/start.sh" > /tmp/site-copy.log 2>&1 &
other=$!
wait_up http://127.0.0.1:18081/request.ashx

check "GET answers OK" "$(curl -s -m 10 http://127.0.0.1:18080/request.ashx)" '^OK$'
reply=$(post http://127.0.0.1:18080/request.ashx "$handshake")
check "handshake" "$reply" '"successful":true'
check "handshake offers long-polling only" "$reply" '"supportedConnectionTypes":\["long-polling"\]'

check "route to RequestHandler" "$(post http://127.0.0.1:18081/routes/plain "$handshake")" '"successful":true'
check "session route" "$(post http://127.0.0.1:18081/routes/session "$handshake")" '"successful":true'
check "session handler by path" "$(post http://127.0.0.1:18081/session.ashx "$handshake")" '"successful":true'
connect='[{"channel":"/meta/connect","clientId":"00000000-0000-0000-0000-000000000001","connectionType":"long-polling"}]'
check "exclusive route refuses connect" "$(post http://127.0.0.1:18081/routes/exclusive "$connect")" '"error":"711::'
check "exclusive handler by path refuses connect" "$(post http://127.0.0.1:18081/exclusive.ashx "$connect")" '"error":"711::'
check "exclusive handler handshakes" "$(post http://127.0.0.1:18081/exclusive.ashx "$handshake")" '"successful":true'

relayed=$(post "http://127.0.0.1:18081/Relay.ashx?to=http://127.0.0.1:18080/request.ashx" "$handshake")
check "relay to the other site" "$relayed" '"clientId"'
check "relay calls OnRequest and OnResponse" "$relayed" '"ext":{"viaRelay":true,"relayed":true}'

kill -TERM "$other"; wait "$other"

# A provider type that does not exist: the site answers the fatal text.
broken=$(mktemp -d)
sed 's/providerType="[^"]*"/providerType="LobbyCentral.NoSuchProvider"/' "$root/LobbyCentral.Online.Server/web.config" > "$broken/web.config"
PORT=18082 FCGI_PORT=19002 SITE_DIR=$broken "$root/start.sh" > /tmp/site-broken.log 2>&1 &
other=$!
wait_up http://127.0.0.1:18082/request.ashx
check "unknown provider: GET" "$(curl -s -m 10 http://127.0.0.1:18082/request.ashx)" 'The request handler could not be initialized'
check "unknown provider: POST" "$(post http://127.0.0.1:18082/request.ashx "$handshake")" '"error":"902::Request handler could not be initialized. Could not locate provider type LobbyCentral.NoSuchProvider."'

kill -TERM "$other" "$main"; wait "$other" "$main"
rm -rf "$copy" "$broken"
echo "site: $passed passed, $failed failed"
[ "$failed" -eq 0 ]
