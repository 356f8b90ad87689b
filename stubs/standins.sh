#!/usr/bin/env bash
# Starts or stops all stand-ins of CalvoTor's outside hosts on 127.0.0.1:
#   Active Directory: Debian's slapd with the seed of stubs/ldap (ldap/start.sh)
#   provider's upload server: stubs/upload/server.py, user "customer", password "secret"
#   SMTP: Debian's python3-aiosmtpd, each mail stored in the maildir DIR/mail
# Usage: standins.sh start DIR LDAP_PORT UPLOAD_PORT SMTP_PORT | standins.sh stop DIR
# Uploads are stored under DIR/store/TYPE, the pids in DIR/pids.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=$2
case "$1" in
  start)
    mkdir -p "$dir"
    ldapdata=$(bash "$here/ldap/start.sh" "$3")
    echo "$(cat "$ldapdata/slapd.pid")" > "$dir/pids"
    /usr/bin/python3 "$here/upload/server.py" "$4" customer secret "$dir/store" > "$dir/upload.log" 2>&1 &
    echo $! >> "$dir/pids"
    /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$5" -c aiosmtpd.handlers.Mailbox "$dir/mail" > "$dir/smtp.log" 2>&1 &
    echo $! >> "$dir/pids"
    for port in "$4" "$5"; do
      for i in $(seq 50); do
        (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
        sleep 0.1
      done
    done
    ;;
  stop)
    [ -f "$dir/pids" ] && kill $(cat "$dir/pids") 2>/dev/null || true
    rm -f "$dir/pids"
    ;;
esac
