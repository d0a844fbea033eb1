#!/usr/bin/env bash
# Installs what the stand-ins need (ffmpeg for the camera, socat for the turnstile), starts this
# machine's PostgreSQL (installed, not running) and gives the postgres user the password that the
# connection strings of tests/run.sh and stubs/start.sh name.
set -euo pipefail
for tool in pg_ctlcluster:postgresql ffmpeg:ffmpeg socat:socat; do
  command -v "${tool%%:*}" >/dev/null || missing="${missing:-} ${tool#*:}"
done
if [ -n "${missing:-}" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_ctlcluster "$version" main start 2>/dev/null || true
until pg_isready -q; do sleep 1; done
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""
