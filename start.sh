#!/usr/bin/env bash
# Builds the program and starts it under Mono. The code reads and writes Windows paths
# (c:\temp\...); under Mono each of them is one file name in the current folder, so the program
# runs in bin/run, where each file of data/ stands under the name the code reads.
set -e
cd "$(dirname "$0")"
dotnet build src -c Release
mkdir -p bin/run
for file in data/*; do
    cp "$file" "bin/run/c:\\temp\\$(basename "$file")"
done
cd bin/run
exec mono ../../src/bin/Release/net48/NegotiationAndDataTransfer.exe
