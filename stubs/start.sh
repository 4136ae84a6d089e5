#!/usr/bin/env bash
# Starts the server on this machine with its stand-ins: the SQL Server stand-in on 127.0.0.1,14330
# with the schema and the SQL files named on the command line, the development certificate
# (dotnet dev-certs, in CurrentUser\My and \Root) in place of the machine's certificate, the login
# UI's build, then the server itself in Production from src/.
# Usage: stubs/start.sh [rows.sql ...]
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
sql=()
for file in "$@"; do sql+=("$(realpath "$file")"); done

dotnet build "$root/src/Ixdalin.Ace.IdentityServer.csproj" -nologo -v q
dotnet build "$root/stubs/SqlServer/SqlServer.csproj" -nologo -v q

# The server looks its certificates up by thumbprint; --trust puts the certificate in \Root.
dotnet dev-certs https --trust > /dev/null 2>&1 || true
thumbprint=$(dotnet dev-certs https --check | grep -oE '[0-9A-F]{40}' | head -n 1)
export HttpServer__Endpoints__Https__Thumbprint=$thumbprint
export ApiResources__Apis__AccessApi__Endpoints__Https__Thumbprint=$thumbprint

log=$(mktemp)
dotnet "$root/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" 14330 "$root/src/Database/CreateSchema.sql" "${sql[@]}" > "$log" 2>&1 &
sqlserver=$!
trap 'kill $sqlserver 2> /dev/null' EXIT
until grep -q listening "$log"; do
    kill -0 $sqlserver 2> /dev/null || { cat "$log"; exit 1; }
    sleep 0.2
done

if [ ! -d "$root/src/ClientApp/build" ]; then
    (cd "$root/src/ClientApp" && npm ci && npm run build)
fi

cd "$root/src"
dotnet bin/Debug/net10.0/Ixdalin.Ace.IdentityServer.dll
