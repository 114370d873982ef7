#!/usr/bin/env bash
# Stand-in for the shop's point-of-sale MySQL server: starts Debian's MariaDB on 127.0.0.1:4000
# with a data folder of its own, sets root's password to the program's default, creates the `pos`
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
  # A self-signed certificate, as a MySQL server makes its own, so that clients may use TLS.
  [ -f "$data/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -keyout "$data/key.pem" -out "$data/cert.pem" 2>/dev/null
  mariadbd --no-defaults --user=root --datadir="$data" --socket="$sock" --port=4000 --bind-address=127.0.0.1 \
    --pid-file="$data/mysqld.pid" --log-error="$data/error.log" --ssl-cert="$data/cert.pem" --ssl-key="$data/key.pem" >/dev/null 2>&1 &
  for _ in $(seq 60); do
    sql -e "SELECT 1" >/dev/null 2>&1 && break
    # A new data folder's root has no password yet: give it the program's default (MysqlPass).
    mariadb --no-defaults --socket="$sock" -uroot -e "ALTER USER root@localhost IDENTIFIED BY '$pass'" >/dev/null 2>&1 && break
    sleep 0.5
  done
fi
sql -e "CREATE DATABASE IF NOT EXISTS pos CHARACTER SET utf8mb4"
sql pos < "$here/pos.sql"
echo "MariaDB lista en 127.0.0.1:4000 (base pos)"
