#!/usr/bin/env bash
# Starts the SQL Server stand-in and the API stand-in, runs the service host for one service, then stops both.
# Usage: stubs/run.sh <RenrorixExporter|RenrorixReexporter> [cycles=1] [dataFile]
# Without dataFile the SQL Server stand-in works on run/data.xml, a fresh copy of stubs/SqlServer/Galromex.sample.xml.
set -euo pipefail
cd "$(dirname "$0")/.."
service=${1:?"Usage: stubs/run.sh <RenrorixExporter|RenrorixReexporter> [cycles=1] [dataFile]"}
cycles=${2:-1}
mkdir -p run
data=${3:-run/data.xml}
[ -n "${3:-}" ] || cp stubs/SqlServer/Galromex.sample.xml "$data"

for project in stubs/SqlServer/SqlServerStandIn.csproj stubs/CardApi/CardApiStandIn.csproj stubs/Host/ServiceHost.csproj; do
    dotnet build -nologo -v q "$project" > run/build.log || { cat run/build.log; exit 1; }
done

bin=bin/Debug/net10.0
dotnet stubs/SqlServer/$bin/SqlServerStandIn.dll "$data" 14330 > run/sql.log 2>&1 &
sql=$!
dotnet stubs/CardApi/$bin/CardApiStandIn.dll run/journal.jsonl 18080 > run/api.log 2>&1 &
api=$!
trap 'kill $sql $api 2>/dev/null || true' EXIT
for port in 14330 18080; do
    for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
done

dotnet stubs/Host/$bin/ServiceHost.dll "$service" "$cycles" 2>&1 | tee run/host.log
