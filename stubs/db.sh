#!/usr/bin/env bash
# Stand-in for the shop's point-of-sale MySQL server: starts Debian's MariaDB on 127.0.0.1:4000
# with a data folder of its own, sets root's password to DatabaseService's, creates the `pos`
# database and loads pos.sql beside this script. Running it again is harmless.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
data=${DRAVEVIO_DB_DATA:-/tmp/dravevio-mariadb}
sock="$data/mysqld.sock"
pass=YOUR_DB_PASSWORD
sql() { mariadb --no-defaults --socket="$sock" -uroot -p"$pass" "$@"; }

if ! sql -e "SELECT 1" >/dev/null 2>&1; then
  if [ ! -d "$data/mysql" ]; then
    mkdir -p "$data"
    mariadb-install-db --no-defaults --user=root --datadir="$data" --auth-root-authentication-method=normal >/dev/null
  fi
  mariadbd --no-defaults --user=root --datadir="$data" --socket="$sock" --port=4000 --bind-address=127.0.0.1 \
    --pid-file="$data/mysqld.pid" --log-error="$data/error.log" >/dev/null 2>&1 &
  for _ in $(seq 60); do
    sql -e "SELECT 1" >/dev/null 2>&1 && break
    # A new data folder's root has no password yet: give it DatabaseService's.
    mariadb --no-defaults --socket="$sock" -uroot -e "ALTER USER root@localhost IDENTIFIED BY '$pass'" >/dev/null 2>&1 && break
    sleep 0.5
  done
fi
sql -e "CREATE DATABASE IF NOT EXISTS pos CHARACTER SET utf8mb4"
sql pos < "$here/pos.sql"
echo "MariaDB lista en 127.0.0.1:4000 (base pos)"
