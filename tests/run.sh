#!/usr/bin/env bash
# Starts the test mail servers (Dovecot for IMAP and POP3, aiosmtpd for SMTP) on 127.0.0.1 and runs the tests.
#   bash tests/run.sh           install what is missing, start the servers, build and run all tests
#   bash tests/run.sh servers   the same, but only start the servers and keep them up until Ctrl-C
# Run as root: it installs Debian packages and trusts its test CA. It stops only what it started.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=/tmp/system-net-email-test
user=test password=secret

packages="dovecot-imapd dovecot-pop3d python3-aiosmtpd openssl ca-certificates"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $packages
fi

rm -rf "$run/run" "$run/state" "$run/Maildir"
mkdir -p "$run/run" "$run/state" "$run"/Maildir/{cur,new,tmp}
if [ ! -f "$run/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=System.Net.EMail test CA" \
    -keyout "$run/ca.key" -out "$run/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$run/server.key" -out "$run/server.csr" 2>/dev/null
  openssl x509 -req -in "$run/server.csr" -CA "$run/ca.crt" -CAkey "$run/ca.key" -CAcreateserial -days 3650 \
    -extfile <(printf "subjectAltName=DNS:localhost,IP:127.0.0.1") -out "$run/server.crt" 2>/dev/null
fi
cp "$run/ca.crt" /usr/local/share/ca-certificates/system-net-email-test-ca.crt
update-ca-certificates >/dev/null 2>&1
echo "$user:{PLAIN}$password" > "$run/users"
echo 'quoting:{PLAIN}pa\ss"wörd' >> "$run/users"
chown -R mail:mail "$run/Maildir"
chmod 644 "$run/server.key"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait' EXIT
trap exit INT TERM
/usr/sbin/dovecot -F -c "$here/servers/dovecot.conf" &
pids+=($!)
runuser -u mail -- /usr/bin/python3 "$here/servers/smtpd.py" "$run" "$user" "$password" > "$run/smtpd.log" 2>&1 &
pids+=($!)
for port in 10143 10993 10110 10995 10025 10465 10587; do
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
echo "Servers up on localhost: IMAP 10143 (STARTTLS), IMAPS 10993, POP3 10110 (STLS), POP3S 10995,"
echo "SMTP 10025 (STARTTLS), SMTPS 10465, SMTP with AUTH PLAIN only 10587; user '$user', password '$password'."

if [ "${1:-}" = servers ]; then
  echo "Press Ctrl-C to stop them."
  wait
else
  dotnet test "$here/System.Net.EMail.Tests"
fi
