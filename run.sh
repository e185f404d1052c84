#!/usr/bin/env bash
# Builds, tests and starts the portal.
#   ./run.sh build   builds every part
#   ./run.sh test    starts PostgreSQL (database and schema created when missing), builds, runs the tests
#   ./run.sh start   starts PostgreSQL, builds, serves the site on 127.0.0.1:8080 (fastcgi-mono-server4 behind nginx)
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
SITE="$PWD/timetrackportal/site"
PORT="${PORT:-8080}"

as_postgres() { runuser -u postgres -- "$@"; }

database() {
    local version
    version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
    pg_ctlcluster "$version" main status >/dev/null 2>&1 || pg_ctlcluster "$version" main start
    until pg_isready -q -h localhost; do sleep 1; done
    as_postgres psql -tAc "SELECT 1 FROM pg_roles WHERE rolname = 'timetrack'" | grep -q 1 ||
        as_postgres psql -qc "CREATE ROLE timetrack LOGIN PASSWORD 'timetrack'"
    as_postgres psql -tAc "SELECT 1 FROM pg_database WHERE datname = 'timetrack'" | grep -q 1 ||
        as_postgres createdb -O timetrack timetrack
    PGPASSWORD=timetrack PGOPTIONS="-c client_min_messages=warning" psql -q -h localhost -U timetrack -d timetrack -f timetracklogic/schema.sql
}

build() { dotnet build timetrack.slnx -nologo -v quiet; }

case "${1:-}" in
    build) build ;;
    test)
        database
        build
        dotnet build tests/timetrack.tests.csproj -nologo -v quiet
        dotnet test tests/timetrack.tests.csproj --no-build -nologo
        ;;
    start)
        database
        build
        run=$(mktemp -d)
        sed -e "s#@RUN@#$run#g" -e "s#@SITE@#$SITE#g" -e "s#@PORT@#$PORT#g" nginx.conf > "$run/nginx.conf"
        fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:9000 > "$run/fastcgi.log" 2>&1 &
        fastcgi=$!
        nginx -c "$run/nginx.conf"
        trap 'nginx -c "$run/nginx.conf" -s stop; kill $fastcgi' EXIT
        for page in DynamicExport Eticadata Phc; do echo "http://127.0.0.1:$PORT/ImportExport/$page.aspx"; done
        wait $fastcgi
        ;;
    *) echo "usage: $0 build | test | start" >&2; exit 2 ;;
esac
