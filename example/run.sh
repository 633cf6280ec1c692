#!/usr/bin/env bash
# Starts the SQL Server stand-in with the database SAFExample made from src/Schema.sql, whose
# SAFUser holds the login "saf", runs the example against it as that login, and stops the stand-in.
set -eu
cd "$(dirname "$0")/.."
source stubs/SqlServer/start.sh --login saf:Secret1 --script SAFExample=src/Schema.sql --script SAFExample=example/users.sql
dotnet build example -nologo -v q
MONO_IOMAP=all mono example/bin/Debug/net48/Example.exe "localhost,$SAFSQL_PORT\\SAFExample" saf Secret1
