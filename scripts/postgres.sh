#!/usr/bin/env bash
# Makes the local PostgreSQL server run (Debian's postgresql package, installed where missing) and
# gives the role that the project's connection strings use: backend, password backend, allowed to
# create its databases. Run it as root.
set -euo pipefail

if ! command -v pg_ctlcluster >/dev/null 2>&1 || [ -z "$(ls /usr/lib/postgresql 2>/dev/null)" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi

version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main " || pg_createcluster "$version" main
pg_ctlcluster "$version" main status >/dev/null 2>&1 || pg_ctlcluster "$version" main start

for _ in $(seq 1 30); do
    pg_isready -q -h localhost && break
    sleep 1
done
pg_isready -h localhost

if ! runuser -u postgres -- psql -tAc "SELECT 1 FROM pg_roles WHERE rolname = 'backend'" | grep -q 1; then
    runuser -u postgres -- createuser --createdb backend
fi
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -v password=backend <<'SQL'
ALTER ROLE backend PASSWORD :'password';
SQL
