#!/usr/bin/env bash
# Starts this machine's PostgreSQL (installed, not running) and gives the postgres user the password
# that the connection strings of tests/run.sh and stubs/start.sh name.
set -euo pipefail
command -v pg_ctlcluster >/dev/null || { apt-get update -qq && apt-get install -y -qq postgresql >/dev/null; }
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_ctlcluster "$version" main start 2>/dev/null || true
until pg_isready -q; do sleep 1; done
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""
