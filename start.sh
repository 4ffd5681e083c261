#!/usr/bin/env bash
# Builds and starts the game's engine-side host (see README): start.sh [frames] [--host | --join ADDRESS]
set -u
cd "$(dirname "$0")"
dotnet build start/start.csproj -c Release -nologo -v q -clp:ErrorsOnly >&2 || exit 1
exec mono start/bin/Release/start.exe "$@"
