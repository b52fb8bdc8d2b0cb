#!/usr/bin/env bash
# Starts the stand-in DAD server in the background with the data folders given (relative to the
# repository), unless it already runs with them; one running with other folders is stopped first.
# "start.sh --stop" only stops it.
set -e
cd "$(dirname "$0")/.."
state=/tmp/dad-stand-in
if [ -f $state.pid ] && kill -0 "$(cat $state.pid)" 2>/dev/null; then
    [ "$*" = "$(cat $state.args)" ] && exit 0
    kill "$(cat $state.pid)"
    while kill -0 "$(cat $state.pid)" 2>/dev/null; do sleep 0.2; done
fi
[ "$1" = --stop ] && exit 0
dotnet build stubs/DadServer -nologo -v q >/dev/null
nohup dotnet stubs/DadServer/bin/Debug/net10.0/DadServer.dll stubs/pki "$@" >$state.log 2>&1 &
echo $! >$state.pid
echo "$*" >$state.args
for i in $(seq 100); do
    (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && exit 0
    kill -0 "$(cat $state.pid)" 2>/dev/null || break
    sleep 0.2
done
cat $state.log
exit 1
