#!/usr/bin/env bash
# Starts the Navien cloud stand-in on loopback and the start program against it.
# Usage: bash start.sh [user] [password]; without them, the sample account of
# stubs/NavienCloud/accounts.json signs in.
set -e
cd "$(dirname "$0")"
dotnet build Navien.slnx -nologo -v q
port=${NAVIEN_PORT:-18480}
api="http://127.0.0.1:$port/api/v2/"
dotnet stubs/NavienCloud/bin/Debug/net10.0/NavienCloud.dll "$api" stubs/NavienCloud/accounts.json &
cloud=$!
trap 'kill $cloud' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
dotnet start/bin/Debug/net10.0/Navien.Start.dll "$api" "${1:-owner@example.com}" "${2:-hot-water-2026}"
