#!/usr/bin/env bash
# Starts PostgreSQL, which stands in for SQL Server here (see stubs/SqlServerStandIn), installing
# Debian's postgresql or creating its cluster only where missing; then makes the role leadtracker
# (password leadtracker) and the database named by $1 (leadtracker by default) and loads
# src/Data/Schema.sql into it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
db=${1:-leadtracker}
command -v pg_ctlcluster >/dev/null || { apt-get update && apt-get install -y postgresql; }
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main " || pg_createcluster "$version" main
pg_ctlcluster "$version" main status >/dev/null || pg_ctlcluster "$version" main start
admin() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtAc "$1"; }
[ "$(admin "SELECT 1 FROM pg_roles WHERE rolname = 'leadtracker'")" = 1 ] || admin "CREATE ROLE leadtracker LOGIN PASSWORD 'leadtracker'"
[ "$(admin "SELECT 1 FROM pg_database WHERE datname = '$db'")" = 1 ] || admin "CREATE DATABASE $db OWNER leadtracker"
PGPASSWORD=leadtracker PGOPTIONS="-c client_min_messages=warning" psql -v ON_ERROR_STOP=1 -q -h localhost -U leadtracker -d "$db" -f "$here/../src/Data/Schema.sql"
