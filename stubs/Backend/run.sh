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
# A server that does not answer is started afresh; lock files left by a machine that stopped with it
# running name a pid that another process may hold now, so they go first.
if ! "$bin/pg_isready" -q -h "$pg" -p 55432; then
    rm -f "$pg/data/postmaster.pid" "$pg/.s.PGSQL.55432" "$pg/.s.PGSQL.55432.lock"
    "${as[@]}" "$bin/pg_ctl" -D "$pg/data" -l "$pg/log" -w -o "-p 55432 -k $pg -c listen_addresses=''" start >/dev/null
fi
"$bin/psql" -h "$pg" -p 55432 -U postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'elnero'" | grep -q 1 \
    || "$bin/createdb" -h "$pg" -p 55432 -U postgres elnero
exec dotnet run --project Backend.csproj -c Release
