#!/usr/bin/env bash
# Builds everything and runs the tests against this machine's PostgreSQL, which it starts first.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/setup.sh
export ConnectionStrings__AcloDB="Server=localhost;UserId=postgres;Password=postgres;Port=5432;Database=AcloDB_test;"
export ConnectionStrings__Users="Server=localhost;UserId=postgres;Password=postgres;Port=5432;Database=Users_test;"
dotnet test Backend.sln "$@"
