#!/usr/bin/env bash
# Runs the service on 127.0.0.1 with its database and stand-ins, all from this folder (their files go in run/).
#   bash run.sh start   builds, starts MariaDB, the stand-ins, Mono's FastCGI server and nginx, prints the URL
#   bash run.sh stop    stops what start started
#   bash run.sh test    starts on a new database, runs the tests, stops
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
RUN=$ROOT/run
URL=http://127.0.0.1:8080/Service.svc
SQL="mariadb --no-defaults -S $RUN/db.sock -uroot"

stop() {
  for pid in "$RUN"/*.pid; do
    [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
    rm -f "$pid"
  done
}

espera() {  # waits until a command succeeds, at most $1 seconds
  local limite=$1; shift
  for _ in $(seq "$limite"); do "$@" >/dev/null 2>&1 && return 0; sleep 1; done
  echo "not ready: $*" >&2; return 1
}

start() {
  dotnet build stubs/Servidores -nologo -v q
  mkdir -p "$RUN/tmp"
  if [ ! -d "$RUN/db" ]; then
    mariadb-install-db --no-defaults --datadir="$RUN/db" --user="$(id -un)" --auth-root-authentication-method=normal > "$RUN/db.log"
  fi
  mariadbd --no-defaults --datadir="$RUN/db" --socket="$RUN/db.sock" --pid-file="$RUN/mariadbd.pid" --user="$(id -un)" \
    --bind-address=127.0.0.1 --port=3307 --lower-case-table-names=1 >> "$RUN/db.log" 2>&1 &
  echo $! > "$RUN/db.pid"
  espera 60 $SQL -e "SELECT 1"
  $SQL -e "CREATE DATABASE IF NOT EXISTS pos"
  $SQL pos < db/schema.sql

  mono stubs/Servidores/bin/Debug/net48/Servidores.exe http://127.0.0.1:8081 > "$RUN/servidores.log" 2>&1 &
  echo $! > "$RUN/servidores.pid"
  (cd "$RUN" && exec fastcgi-mono-server4 /applications=/:"$ROOT/site" /socket=tcp:127.0.0.1:9001) > "$RUN/fastcgi.log" 2>&1 &
  echo $! > "$RUN/fastcgi.pid"
  nginx -p "$RUN" -c "$ROOT/nginx.conf" &
  echo $! > "$RUN/nginx.pid"
  espera 180 curl -sf "$URL?wsdl"
  echo "$URL"
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  test)
    trap stop EXIT
    stop
    rm -rf "$RUN/db"
    dotnet build tests -nologo -v q
    start
    dotnet test tests -nologo --no-build
    ;;
  *) echo "usage: bash run.sh start|stop|test" >&2; exit 2 ;;
esac
