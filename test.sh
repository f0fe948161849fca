#!/bin/bash
# Собирает crs и прогоняет тесты под Mono; на новой машине ставит то, чего нет.
set -e
cd "$(dirname "$0")"

SUDO=
[ "$(id -u)" -ne 0 ] && SUDO=sudo

if ! command -v mono >/dev/null || ! command -v mcs >/dev/null; then
	$SUDO apt-get update -q
	DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -q mono-complete
fi

dotnet test crs.slnx
