#!/usr/bin/env bash
# Starts PostgreSQL, the stand-ins and the back end on this machine. Before the app first starts, the
# migrations are applied and the settings row points the devices and the sync server at the
# stand-ins, so nothing calls the LAN addresses the seeded row names.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/setup.sh
export ConnectionStrings__AcloDB="Server=localhost;UserId=postgres;Password=postgres;Port=5432;Database=AcloDB;"
export ConnectionStrings__Users="Server=localhost;UserId=postgres;Password=postgres;Port=5432;Database=Users;"
export ASPNETCORE_ENVIRONMENT=Development AppSettings__LogsFolder="$HOME/logs/"
export OPEN_NAT_GATEWAY_URL="http://127.0.0.1:5105/upnp/control/WANIPConn1"
dotnet build Backend.sln -v q -nologo -clp:ErrorsOnly
dotnet tool restore >/dev/null
(cd local_api && dotnet ef database update --no-build --context ApplicationDbContext >/dev/null)
PGPASSWORD=postgres psql -q -h localhost -U postgres -d AcloDB \
  -v alcotester="http://127.0.0.1:5101/cmd" -v tablet="http://127.0.0.1:5102" -v sync="http://127.0.0.1:5103" <<'SQL'
UPDATE "AppSettings" SET "AlcotesterAddress" = :'alcotester', "TabletAddress" = :'tablet', "SyncServerAddress" = :'sync';
SQL
dotnet stubs/Standins/bin/Debug/net10.0/Standins.dll --Alcotester:Reading="${ALCO_READING:-0}" &
# Turnstile: a pseudo-terminal at a port name TurniketAction looks for, showing the bytes written.
socat -u PTY,link=/dev/ttyUSB0,raw,echo=0 STDOUT | stdbuf -o0 od -An -tx1 -w4 -v | sed -u 's/^/[turnstile]/' &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
# EmulationService posts to port 8080 inside a container and to port 80 elsewhere.
port=80
if [ -f /.dockerenv ] || grep -qE 'docker|kubepods|containerd' /proc/1/cgroup 2>/dev/null; then port=8080; fi
cd local_api
dotnet bin/Debug/net10.0/local_api.dll --urls "http://0.0.0.0:$port"
