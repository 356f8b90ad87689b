#!/usr/bin/env bash
# Starts the Active Directory stand-in: Debian's slapd on 127.0.0.1:PORT (default 3389) with the seed
# loaded by slapadd into a fresh temporary folder. Prints that folder; slapd.pid in it stops it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-3389}
data=$(mktemp -d /tmp/calvotor-ldap.XXXXXX)
mkdir -p "$data/db"
sed -e "s#@DIR@#$here#g" -e "s#@DATA@#$data#g" "$here/slapd.conf.in" > "$data/slapd.conf"
slapadd -q -f "$data/slapd.conf" -l "$here/seed.ldif"
slapd -f "$data/slapd.conf" -h "ldap://127.0.0.1:$port/"
for i in $(seq 50); do
  ldapsearch -x -H "ldap://127.0.0.1:$port" -b dc=example,dc=com -s base >/dev/null 2>&1 && break
  sleep 0.1
done
echo "$data"
