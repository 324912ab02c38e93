#!/usr/bin/env bash
# Starts QualeNia's terminal front end on the stand-ins: the licence and update servers on free
# 127.0.0.1 ports, stubs/bin first on PATH. Arguments go to the app (e.g. --start-hidden).
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"

# Both ports are taken while both sockets are open, so they differ.
read -r license_port update_port < <(python3 -c '
import socket
a, b = socket.socket(), socket.socket()
a.bind(("127.0.0.1", 0)); b.bind(("127.0.0.1", 0))
print(a.getsockname()[1], b.getsockname()[1])')

python3 "$root/stubs/license_server.py" "$license_port" &
license_pid=$!
python3 "$root/stubs/update_server.py" "$update_port" "$root/stubs/releases" &
update_pid=$!
trap 'kill "$license_pid" "$update_pid" 2>/dev/null' EXIT

export QUALENIA_LICENSE_API_URL="http://127.0.0.1:$license_port/"
export QUALENIA_UPDATE_URL="http://127.0.0.1:$update_port"
export PATH="$root/stubs/bin:$PATH"

# The build is quiet unless it fails.
build_log=$(dotnet build "$root/app/QualeNia.Cli/QualeNia.Cli.csproj" --nologo -v q 2>&1) || { echo "$build_log"; exit 1; }
dotnet run --no-build --project "$root/app/QualeNia.Cli" -- "$@"
