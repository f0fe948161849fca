#!/bin/bash
# Собирает crs и прогоняет тесты под Mono на PostgreSQL (127.0.0.1); на новой машине ставит то, чего нет.
set -e
cd "$(dirname "$0")"

SUDO=
[ "$(id -u)" -ne 0 ] && SUDO=sudo

missing=
command -v mono >/dev/null && command -v mcs >/dev/null || missing="$missing mono-complete"
command -v pg_ctlcluster >/dev/null || missing="$missing postgresql"
if [ -n "$missing" ]; then
	$SUDO apt-get update -q
	DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -q $missing
fi

# кластер PostgreSQL слушает только localhost
pg_lsclusters -h | while read -r version cluster port status rest; do
	[ "$status" = online ] || $SUDO pg_ctlcluster "$version" "$cluster" start
done

dotnet test crs.slnx
