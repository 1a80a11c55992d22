#!/usr/bin/env bash
# Two sites joined by MeshProvider, each started with the README's start command in a network
# namespace of its own (a veth pair between them); a client of one node gets what is published and
# notified on the other, and the global counts cover both nodes. Runs as root; removes its
# namespaces when done.
set -uo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
group=239.255.77.1
passed=0 failed=0 pids=() dirs=()

check() { # name, text, pattern
  if printf '%s' "$2" | grep -q -- "$3"; then passed=$((passed + 1)); echo "ok: $1"
  else failed=$((failed + 1)); echo "FAILED: $1: $2"; fi
}
cleanup() {
  for pid in "${pids[@]}"; do kill -TERM "$pid" 2>/dev/null; done
  for pid in "${pids[@]}"; do wait "$pid" 2>/dev/null; done
  ip netns del lcmesh1 2>/dev/null; ip netns del lcmesh2 2>/dev/null
  rm -rf "${dirs[@]}"
}
trap cleanup EXIT

ip netns del lcmesh1 2>/dev/null; ip netns del lcmesh2 2>/dev/null
ip netns add lcmesh1 && ip netns add lcmesh2
ip link add lcmesh1-eth type veth peer name lcmesh2-eth
for n in 1 2; do
  ip link set lcmesh$n-eth netns lcmesh$n
  ip -n lcmesh$n addr add 10.77.0.$n/24 dev lcmesh$n-eth
  ip -n lcmesh$n link set lcmesh$n-eth up
  ip -n lcmesh$n link set lo up
  ip -n lcmesh$n route add default dev lcmesh$n-eth
done

dotnet build "$root/LobbyCentral.Online.Server/LobbyCentral.Online.Server.csproj" -nologo -v q > /dev/null
for n in 1 2; do
  site=$(mktemp -d); dirs+=("$site")
  cp "$root/tests/mesh/Count.ashx" "$site/"
  sed "s/LOCAL_ADDRESS/10.77.0.$n/; s/MULTICAST_ADDRESS/$group/" "$root/tests/mesh/web.config" > "$site/web.config"
  ip netns exec lcmesh$n env SITE_DIR="$site" "$root/start.sh" > /tmp/mesh$n.log 2>&1 &
  pids+=($!)
  for _ in $(seq 90); do ip netns exec lcmesh$n curl -sf -m 5 http://127.0.0.1:8080/request.ashx > /dev/null && break; sleep 1; done
done

post() { ip netns exec lcmesh$1 curl -s -m 40 -X POST -H 'Content-Type: application/json' -d "$2" http://127.0.0.1:8080/request.ashx; }
handshake() { post "$1" '[{"channel":"/meta/handshake","supportedConnectionTypes":["long-polling"]}]' | sed 's/.*"clientId":"\([^"]*\)","sessionId":"\([^"]*\)".*/"clientId":"\1","sessionId":"\2"/'; }

a=$(handshake 1)
b=$(handshake 2)
sleep 3
post 1 "[{\"channel\":\"/meta/subscribe\",$a,\"subscription\":\"/mesh\"}]" > /dev/null
check "publish on node 2" "$(post 2 "[{\"channel\":\"/mesh\",$b,\"data\":\"across\"}]")" '"successful":true'
check "node 1 client receives it" "$(post 1 "[{\"channel\":\"/meta/connect\",$a,\"connectionType\":\"long-polling\"}]")" '"data":"across"'
target=$(printf '%s' "$a" | sed 's/"clientId":"\([^"]*\)".*/\1/')
check "notify from node 2" "$(post 2 "[{\"channel\":\"/meta/notify\",$b,\"notifyClientId\":\"$target\",\"data\":\"hello\"}]")" '"successful":true'
check "node 1 client is notified" "$(post 1 "[{\"channel\":\"/meta/connect\",$a,\"connectionType\":\"long-polling\"}]")" '"data":"hello"'
check "global counts on node 1" "$(ip netns exec lcmesh1 curl -s -m 20 http://127.0.0.1:8080/Count.ashx)" '^2 2$'
check "global counts on node 2" "$(ip netns exec lcmesh2 curl -s -m 20 http://127.0.0.1:8080/Count.ashx)" '^2 2$'

echo "mesh: $passed passed, $failed failed"
[ "$failed" -eq 0 ]
