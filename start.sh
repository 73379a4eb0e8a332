#!/usr/bin/env bash
# Starts the service with the stand-ins of stubs/: the SQL Server stand-in on 127.0.0.1:14330 (src/schema.sql, then
# the .sql files given here), an SMTP server on 127.0.0.1:2525 that prints each message it receives, and the service
# under xvfb-run. When the service stops (Ctrl+C), the other two are stopped as well.
set -e
files=()
for f in "$@"; do files+=("$(realpath "$f")"); done
cd "$(dirname "$0")"
dotnet build MultipleInstanceService.slnx -v q -nologo
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll 14330 src/schema.sql "${files[@]}" &
sql=$!
python3 -u -m smtpd -n -c DebuggingServer 127.0.0.1:2525 &
smtp=$!
trap 'kill $sql $smtp 2>/dev/null' EXIT
sleep 3
cd src/bin/Debug/net48
xvfb-run -a mono MultipleInstanceService.exe
