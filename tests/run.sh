#!/usr/bin/env bash
# Builds the library, the stubs and the tests, starts the SQL Server stand-in, runs the tests under
# Mono and stops the stand-in.
set -eu
cd "$(dirname "$0")/.."
source stubs/SqlServer/start.sh --login saf:Secret1 --login stranger:Secret2
dotnet build tests/SAFSQLServerNET.Tests -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
MONO_IOMAP=all mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/SAFSQLServerNET.Tests/bin/Debug/net48/SAFSQLServerNET.Tests.dll -noshadow -parallel none
