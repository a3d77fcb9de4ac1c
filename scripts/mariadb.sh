# Sourced by scripts/test and scripts/start: a MariaDB server on 127.0.0.1 at the port that
# App.config names, with the reporting database, its user and the MySQL schema.
port=$(sed -n 's/.*Server=127\.0\.0\.1;Port=\([0-9]*\);.*/\1/p' src/Reporting/App.config)

mariadb_answers() {
  mariadb-admin --no-defaults --protocol=tcp -h127.0.0.1 -P"$port" --connect-timeout=2 ping >/dev/null 2>&1
}

# start_mariadb DIR: starts a server with its data in DIR (made when absent), then makes the
# database, the user and the tables when they are absent.
start_mariadb() {
  local dir=$1 sock=$1/mysqld.sock i
  mkdir -p "$dir"
  [ -d "$dir/mysql" ] || mariadb-install-db --no-defaults --user=root --datadir="$dir" \
    --auth-root-authentication-method=normal --skip-test-db >"$dir/install.log" 2>&1
  mariadbd --no-defaults --user=root --datadir="$dir" --socket="$sock" --port="$port" \
    --bind-address=127.0.0.1 --pid-file="$dir/mysqld.pid" >"$dir/mysqld.log" 2>&1 &
  for i in $(seq 60); do
    mariadb-admin --no-defaults --socket="$sock" -uroot ping >/dev/null 2>&1 && break
    sleep 0.5
  done
  mariadb --no-defaults --socket="$sock" -uroot -e "CREATE DATABASE IF NOT EXISTS reporting;
    CREATE USER IF NOT EXISTS 'reporting'@'127.0.0.1' IDENTIFIED BY 'reporting';
    GRANT ALL ON reporting.* TO 'reporting'@'127.0.0.1';"
  [ -n "$(mariadb --no-defaults --socket="$sock" -uroot reporting -N -e "SHOW TABLES LIKE 'effic'")" ] ||
    mariadb --no-defaults --socket="$sock" -uroot reporting < src/Reporting/Schema/mysql.sql
}

stop_mariadb() {
  [ -f "$1/mysqld.pid" ] && kill "$(cat "$1/mysqld.pid")" 2>/dev/null
  while [ -f "$1/mysqld.pid" ]; do sleep 0.2; done
}
