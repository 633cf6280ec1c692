# Part of the SQL Server stand-in. Sourced by tests/run.sh and example/run.sh with the stand-in's
# settings: builds it, starts it on SAFSQL_PORT (14330 unless set) with a fresh data folder, waits
# until it listens, trusts its certificate for Mono, and stops it when the calling script ends.
stand_in=$(dirname "${BASH_SOURCE[0]}")
dotnet build "$stand_in" -nologo -v q
export SAFSQL_PORT=${SAFSQL_PORT:-14330}
sql_data=$(mktemp -d)
dotnet "$stand_in/bin/Debug/net10.0/SqlServerStandIn.dll" --port "$SAFSQL_PORT" --data "$sql_data" "$@" > "$sql_data/server.log" 2>&1 &
sql_server=$!
trap 'kill $sql_server 2>/dev/null; rm -rf "$sql_data"' EXIT
until grep -q listening "$sql_data/server.log"; do
    kill -0 $sql_server 2>/dev/null || { cat "$sql_data/server.log"; exit 1; }
    sleep 0.2
done
# cert-sync drops a trusted certificate that replaces one of the same name, so the second call
# puts the stand-in's new certificate back in that case.
cert-sync --user "$sql_data/localhost.crt" > /dev/null
cert-sync --user "$sql_data/localhost.crt" > /dev/null
