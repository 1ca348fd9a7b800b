#!/usr/bin/env bash
# Compila tudo e roda todos os testes. Sobe antes um PostgreSQL e um MariaDB locais (só em 127.0.0.1,
# em pastas temporárias) para os testes da integração por banco; instala o PostgreSQL e o MariaDB quando faltam.
set -euo pipefail
cd "$(dirname "$0")/.."

PG_PORT=${CALNOTOR_TEST_PG_PORT:-55432}
MY_PORT=${CALNOTOR_TEST_MYSQL_PORT:-53306}
WORK=$(mktemp -d /tmp/calnotor-db.XXXXXX)
chmod 755 "$WORK"

MISSING=""
command -v mariadbd >/dev/null 2>&1 || [ -x /usr/sbin/mariadbd ] || MISSING="mariadb-server"
ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1 || MISSING="$MISSING postgresql"
if [ -n "$MISSING" ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $MISSING >/dev/null
fi
PG_BIN=$(dirname "$(ls /usr/lib/postgresql/*/bin/initdb | sort -V | tail -n 1)")
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

cleanup() {
    as_pg "$PG_BIN/pg_ctl" -D "$WORK/pg" -m immediate stop >/dev/null 2>&1 || true
    [ -f "$WORK/my/mariadb.pid" ] && kill "$(cat "$WORK/my/mariadb.pid")" 2>/dev/null || true
    rm -rf "$WORK"
}
trap cleanup EXIT

# PostgreSQL
mkdir -p "$WORK/pg" && [ "$(id -u)" = 0 ] && chown postgres "$WORK/pg"
as_pg "$PG_BIN/initdb" -D "$WORK/pg" -U postgres -A trust >/dev/null
as_pg "$PG_BIN/pg_ctl" -D "$WORK/pg" -o "-p $PG_PORT -k $WORK/pg -c listen_addresses=127.0.0.1" -w start >/dev/null
"$PG_BIN/psql" -h 127.0.0.1 -p "$PG_PORT" -U postgres -q \
    -c "CREATE ROLE calnotor LOGIN PASSWORD 'calnotor'" -c "CREATE DATABASE calnotor OWNER calnotor"

# MariaDB
MYSQLD=$(command -v mariadbd || echo /usr/sbin/mariadbd)
mkdir -p "$WORK/my"
mariadb-install-db --no-defaults --datadir="$WORK/my/data" --user="$(id -un)" --auth-root-authentication-method=normal >/dev/null
"$MYSQLD" --no-defaults --datadir="$WORK/my/data" --user="$(id -un)" --bind-address=127.0.0.1 --port="$MY_PORT" \
    --socket="$WORK/my/sock" --pid-file="$WORK/my/mariadb.pid" --skip-log-bin >"$WORK/my/log" 2>&1 &
for _ in $(seq 1 60); do [ -S "$WORK/my/sock" ] && break; sleep 0.5; done
mariadb --no-defaults -S "$WORK/my/sock" -u root -e \
    "CREATE DATABASE calnotor; CREATE USER 'calnotor'@'127.0.0.1' IDENTIFIED BY 'calnotor'; GRANT ALL ON calnotor.* TO 'calnotor'@'127.0.0.1';"

export CALNOTOR_TEST_PG_SERVER=127.0.0.1 CALNOTOR_TEST_PG_PORT=$PG_PORT
export CALNOTOR_TEST_MYSQL_SERVER=127.0.0.1 CALNOTOR_TEST_MYSQL_PORT=$MY_PORT

dotnet build CalnoTor.slnx -nologo -v q
dotnet test CalnoTor.slnx --no-build -nologo | tee "$WORK/test.log"
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/p' "$WORK/test.log"
