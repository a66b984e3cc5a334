#!/bin/sh
# Construit TordaRa.exe, puis l'empaquette avec le runtime Mono dans bin/bundle/TordaRa.exe :
# lancé ainsi, le programme se voit lui-même (Process.MainModule) et non le runtime.
set -e
cd "$(dirname "$0")"
dotnet build TordaRa.csproj -nologo -v q -c Release >/dev/null
mkdir -p bin/bundle
mkbundle --simple --nodeps -o bin/bundle/TordaRa.exe bin/Release/net48/TordaRa.exe \
    --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config >/dev/null
