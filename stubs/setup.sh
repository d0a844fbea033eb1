#!/usr/bin/env bash
# Installs what the stand-ins need (ffmpeg for the camera, socat for the turnstile, a certificate for
# localhost that this machine trusts for the SMTP stand-in's STARTTLS), starts this
# machine's PostgreSQL (installed, not running) and gives the postgres user the password that the
# connection strings of tests/run.sh and stubs/start.sh name.
set -euo pipefail
for tool in pg_ctlcluster:postgresql ffmpeg:ffmpeg socat:socat; do
  command -v "${tool%%:*}" >/dev/null || missing="${missing:-} ${tool#*:}"
done
if [ -n "${missing:-}" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
if [ ! -f /usr/local/share/ca-certificates/standin-smtp.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout /etc/ssl/private/standin-smtp.key \
    -out /usr/local/share/ca-certificates/standin-smtp.crt 2>/dev/null
  update-ca-certificates >/dev/null
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_ctlcluster "$version" main start 2>/dev/null || true
until pg_isready -q; do sleep 1; done
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""
