#!/usr/bin/env bash
# Builds the library, the stubs and the tests, and runs the tests under Mono.
set -eu
cd "$(dirname "$0")/.."
dotnet build tests/SAFSQLServerNET.Tests -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
MONO_IOMAP=all mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/SAFSQLServerNET.Tests/bin/Debug/net48/SAFSQLServerNET.Tests.dll -noshadow -parallel none
