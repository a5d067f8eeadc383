#!/bin/sh
# Builds everything, then runs all tests inside a private network namespace (as root; see
# shared/NOTES.md): the tail and session tests join a multicast group, which must not reach the
# machine's own network, and the session tests upload to the S3 stand-in, moto's server, which is
# started inside the namespace for them.
set -e
cd "$(dirname "$0")"

if [ "$1" != "--in-namespace" ]; then
  dotnet build Elrolix.slnx
  exec unshare -n sh -c 'ip link set lo up multicast on && ip route add 224.0.0.0/4 dev lo && ./test.sh --in-namespace'
fi

moto_server -H 127.0.0.1 -p 5000 > /tmp/elrolix-moto.log 2>&1 &
moto=$!
trap 'kill $moto' EXIT
until python3 -c 'import socket; socket.create_connection(("127.0.0.1", 5000))' 2>/dev/null; do sleep 0.2; done
dotnet test tests --no-build
