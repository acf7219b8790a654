#!/usr/bin/env bash
# Stand-in for the Active Directory server: starts Debian's slapd with ad.schema and seed.ldif on
# ldap://127.0.0.1:3890/, runs the command it is given, stops slapd and passes on the command's exit code.
set -e
here=$(cd "$(dirname "$0")" && pwd)
if [ ! -x /usr/sbin/slapd ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y slapd
fi
data=$(mktemp -d)
sed "s|@HERE@|$here|; s|@DATA@|$data|" "$here/slapd.conf" > "$data/slapd.conf"
/usr/sbin/slapadd -f "$data/slapd.conf" -l "$here/seed.ldif"
/usr/sbin/slapd -f "$data/slapd.conf" -h ldap://127.0.0.1:3890/
pid=$(cat "$data/slapd.pid")
trap 'kill $pid; while kill -0 $pid 2> /dev/null; do sleep 0.1; done; rm -rf "$data"' EXIT
set +e
"$@"
