#!/usr/bin/env bash
# Starts a throwaway PostgreSQL server on 127.0.0.1:${PGPORT:-5432} (user postgres, password postgres)
# for the tests and for a local run. Installs the server from Debian's packages when it is absent.
set -euo pipefail
PGPORT="${PGPORT:-5432}"
if pg_isready -h 127.0.0.1 -p "$PGPORT" -q 2>/dev/null; then exit 0; fi
BIN=$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1 || true)
if [ -z "$BIN" ] || [ ! -x "$BIN/initdb" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
  BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
fi
DATA=/tmp/databasechat-pgdata
if [ ! -f "$DATA/PG_VERSION" ]; then
  mkdir -p "$DATA" && chown postgres:postgres "$DATA"
  echo postgres > /tmp/databasechat-pgpass && chown postgres /tmp/databasechat-pgpass
  su postgres -c "$BIN/initdb -D $DATA -U postgres --auth=md5 --pwfile=/tmp/databasechat-pgpass" >/dev/null
fi
su postgres -c "$BIN/pg_ctl -D $DATA -o '-p $PGPORT -k /tmp -c listen_addresses=127.0.0.1' -l $DATA/server.log -w start" >/dev/null
pg_isready -h 127.0.0.1 -p "$PGPORT"
