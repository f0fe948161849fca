#!/bin/bash
# Создает роль crs и базы данных CRS на PostgreSQL (127.0.0.1:5432) по схеме из этой папки.
# Использование: create-db.sh [база ...]   (по умолчанию crs). Базы пересоздаются пустыми.
# Таблицы UDP_SYS создаются в той же базе (см. core.sql).
set -e
here=$(cd "$(dirname "$0")" && pwd)

crs_psql() {
	PGOPTIONS='-c client_min_messages=warning' PGHOST=127.0.0.1 PGPORT=5432 PGUSER=crs PGPASSWORD=crs psql -q -v ON_ERROR_STOP=1 "$@"
}

if ! crs_psql -d postgres -tAc "select 1" >/dev/null 2>&1; then
	# роль создает суперпользователь postgres
	sql="do \$\$ begin if not exists (select from pg_roles where rolname = 'crs') then create role crs login createdb password 'crs'; end if; end \$\$;"
	if [ "$(id -u)" -eq 0 ]; then
		echo "$sql" | su postgres -c "psql -q"
	else
		echo "$sql" | sudo -u postgres psql -q
	fi
fi

for db in "${@:-crs}"; do
	crs_psql -d postgres -c "drop database if exists \"$db\" with (force)" -c "create database \"$db\""
	for f in core sap drillplan card narzakaz company; do
		if [ -f "$here/$f.sql" ]; then
			crs_psql -d "$db" -f "$here/$f.sql"
		fi
	done
done
