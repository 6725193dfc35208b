#!/usr/bin/env bash
# Installs what is missing, builds everything and runs all tests (the README's test command);
# with --example it runs the example program (example/) against the same servers instead.
# The servers the tests need and the tests themselves run in a private network namespace where
# the machine allows one, so that their fixed ports on 127.0.0.1 never meet another run's.
set -euo pipefail
cd "$(dirname "$0")"
APT_PACKAGES="mono-complete locales mariadb-server libtidy5deb1 xvfb xauth"

if [ "${1:-}" != "--inner" ]; then
    missing=""
    for p in $APT_PACKAGES; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
    if [ -n "$missing" ]; then
        apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing
    fi
    if ! locale -a 2>/dev/null | grep -qi '^de_DE\.utf-\?8$'; then
        sed -i 's/^# *de_DE.UTF-8 UTF-8/de_DE.UTF-8 UTF-8/' /etc/locale.gen && locale-gen >/dev/null || true
    fi
    dotnet build Alnolin.slnx -nologo -v q
    if unshare -n true 2>/dev/null; then exec unshare -n "$0" --inner "$@"; fi
else shift; fi
ip link set lo up 2>/dev/null || true

export LANG=de_DE.UTF-8 LC_ALL=de_DE.UTF-8 MONO_IOMAP=all

# A private MariaDB in a temporary folder and the SQL Server stand-in (stubs/SqlServerStandIn) in front of it;
# both are stopped by their process ids when this script ends.
DBDIR=$(mktemp -d)
MARIADB_PID=""; STANDIN_PID=""
cleanup() {
    [ -n "$STANDIN_PID" ] && kill "$STANDIN_PID" 2>/dev/null
    [ -n "$MARIADB_PID" ] && kill "$MARIADB_PID" 2>/dev/null
    wait 2>/dev/null; rm -rf "$DBDIR"
}
trap cleanup EXIT
cat > "$DBDIR/my.cnf" <<EOF
[mysqld]
datadir=$DBDIR/data
socket=$DBDIR/mysqld.sock
pid-file=$DBDIR/mysqld.pid
log-error=$DBDIR/mysqld.err
port=13306
bind-address=127.0.0.1
lower_case_table_names=1
skip-log-bin
innodb_strict_mode=0
innodb_buffer_pool_size=64M
character-set-server=utf8mb4
collation-server=utf8mb4_general_ci
max_allowed_packet=256M
EOF
mariadb-install-db --defaults-file="$DBDIR/my.cnf" --user=root --auth-root-authentication-method=normal >"$DBDIR/install.log" 2>&1 \
    || { cat "$DBDIR/install.log"; exit 1; }
mariadbd --defaults-file="$DBDIR/my.cnf" --user=root & MARIADB_PID=$!
for _ in $(seq 60); do mariadb-admin --no-defaults -S "$DBDIR/mysqld.sock" -uroot ping >/dev/null 2>&1 && break; sleep 0.5; done
mariadb --no-defaults -S "$DBDIR/mysqld.sock" -uroot -e "CREATE DATABASE Alnolin; CREATE USER standin@'%', standin@localhost; GRANT ALL ON *.* TO standin@'%', standin@localhost"
STANDIN=stubs/SqlServerStandIn/bin/Debug/net48/SqlServerStandIn.exe
mono "$STANDIN" --port 14330 --mariadb "Server=127.0.0.1;Port=13306;User ID=standin" >"$DBDIR/standin.log" 2>&1 & STANDIN_PID=$!
for _ in $(seq 60); do grep -q listening "$DBDIR/standin.log" && break; sleep 0.5; done
# the schema (db/*.sql, T-SQL) is loaded through the stand-in
mono "$STANDIN" --load "Data Source=127.0.0.1,14330;Initial Catalog=Alnolin;User ID=alnolin;Password=alnolin" db/*.sql

if [ "${1:-}" = "--example" ]; then
    mono example/bin/Debug/net48/Example.exe || { echo "--- stand-in log"; tail -40 "$DBDIR/standin.log"; exit 1; }
    exit 0
fi

# TEST_FILTER (a dotnet test --filter expression) runs a part of the tests;
# the WinForms tests draw on a virtual display (xvfb-run picks a free one)
xvfb-run -a dotnet test tests/Tests.csproj --no-build -nologo ${TEST_FILTER:+--filter "$TEST_FILTER"} \
    || { echo "--- stand-in log"; tail -40 "$DBDIR/standin.log"; exit 1; }
