#!/usr/bin/env bash
# Starts the backend stand-in (see README): a PostgreSQL from Debian's packages in /tmp/elnero-pg
# (port 55432, socket there), then the server on http://localhost:54321. Installs PostgreSQL if
# it is missing. Run from anywhere: bash stubs/Backend/run.sh
set -euo pipefail
cd "$(dirname "$0")"
pg=/tmp/elnero-pg
bin=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | tail -1 || true)
if [ -z "$bin" ]; then
    apt-get install -y -q postgresql >/dev/null || { apt-get update -q >/dev/null && apt-get install -y -q postgresql >/dev/null; }
    bin=$(ls -d /usr/lib/postgresql/*/bin | tail -1)
fi
as=(); [ "$(id -u)" = 0 ] && as=(runuser -u postgres --)
mkdir -p "$pg" && [ "$(id -u)" = 0 ] && chown postgres "$pg"
if [ ! -f "$pg/data/PG_VERSION" ]; then
    "${as[@]}" "$bin/initdb" -D "$pg/data" -U postgres -A trust >/dev/null
fi
if ! "${as[@]}" "$bin/pg_ctl" -D "$pg/data" status >/dev/null 2>&1; then
    "${as[@]}" "$bin/pg_ctl" -D "$pg/data" -l "$pg/log" -w -o "-p 55432 -k $pg -c listen_addresses=''" start >/dev/null
fi
"$bin/psql" -h "$pg" -p 55432 -U postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'elnero'" | grep -q 1 \
    || "$bin/createdb" -h "$pg" -p 55432 -U postgres elnero
exec dotnet run --project Backend.csproj -c Release
