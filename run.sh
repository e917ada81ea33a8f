#!/bin/bash
# Builds LorlaZa and its stand-ins, starts the stand-ins (SQL Server on 127.0.0.1:1433 with a new database in run/,
# the SMS gateway on 127.0.0.1:8080), then runs the tests (bash run.sh test) or the service under mono-service
# (bash run.sh start <T-SQL file of settings and messages>); the stand-ins stop with it.
set -e
cd "$(dirname "$0")"
dotnet build LorlaZa.slnx
rm -rf run && mkdir run
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll run/VelmeRia.db "${@:2}" > run/sqlserver.log 2>&1 &
dotnet stubs/SmsGateway/bin/Debug/net10.0/SmsGateway.dll --Serial=velmeria --Password=ramz1234 --ApiKey=ippanel-key \
    --Uname=velmeria --Pass=ramz1234 > run/outbox.log 2>&1 &
for i in $(seq 100); do
    (echo > /dev/tcp/127.0.0.1/1433 && echo > /dev/tcp/127.0.0.1/8080) 2>/dev/null && break
    sleep 0.2
done
export http_proxy=http://127.0.0.1:8080
if [ "$1" = test ]; then
    dotnet test LorlaZa.slnx --no-build
else
    export MONO_EVENTLOG_TYPE=local:$PWD/run/eventlog
    echo "LorlaZa runs; event log in run/eventlog, gateway outbox in run/outbox.log; stop it with: kill \$(cat run/LorlaZa.lock)"
    mono-service --no-daemon -l:$PWD/run/LorlaZa.lock -d:$PWD/src/LorlaZa/bin/Debug/net48 LorlaZa.exe
fi
