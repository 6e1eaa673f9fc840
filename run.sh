#!/bin/bash
# Builds everything, starts Xvfb (when there is no display) and the server stand-in, then:
#   ./run.sh test       runs the tests
#   ./run.sh platform   starts telnovio.exe from its folder, as a user does
#   ./run.sh update     starts SoftUpdate.exe on a list of files, as the platform does
#   ./run.sh server     only keeps the server stand-in running
# and stops what it started when that ends.
set -e
cd "$(dirname "$0")"
ROOT=$PWD
export MONO_IOMAP=all
PORT=5080
WWW=$ROOT/stubs/Server/www
PLATFORM=$ROOT/软件运行平台/bin/Debug/net48
STANDIN=$ROOT/stubs/StandIn/bin/Debug/net48/StandIn.exe

dotnet build telnovio.slnx -nologo -v q
# The server hands out the built platform and the stand-in program as download files.
mkdir -p "$WWW/0" "$WWW/1" "$WWW/7"
cp "$PLATFORM/telnovio.exe" "$WWW/0/"
cp "$STANDIN" "$WWW/1/"
cp "$STANDIN" "$WWW/7/"

PIDS=
trap 'kill $PIDS 2>/dev/null || true' EXIT
if [ -z "$DISPLAY" ]; then
    Xvfb :77 -screen 0 1024x768x24 -nolisten tcp >/dev/null 2>&1 &
    PIDS="$PIDS $!"
    export DISPLAY=:77
fi
dotnet stubs/Server/bin/Debug/net10.0/Server.dll --urls "http://localhost:$PORT" --www "$WWW" >/tmp/stub-server.log 2>&1 &
PIDS="$PIDS $!"
for i in $(seq 50); do
    curl -s -o /dev/null "http://localhost:$PORT/down/0/telnovio.exe" && break
    sleep 0.2
done

case "$1" in
    test)
        dotnet test tests/Tests.csproj --no-build -nologo ;;
    platform)
        cd "$PLATFORM" && mono telnovio.exe ;;
    update)
        UPDATER=$ROOT/SoftUpdate/bin/Debug/net48
        printf 'doc/readme.txt\nStandIn.exe\n' > "$UPDATER/demo.txt"
        cd "$UPDATER" && mono SoftUpdate.exe "http://localhost:$PORT/down/7" "${2:-/tmp/softupdate-demo}" 进销存管理 demo.txt first second ;;
    server)
        echo "server stand-in at http://localhost:$PORT"; wait ;;
    *)
        echo "usage: $0 test|platform|update [TARGETDIR]|server"; exit 2 ;;
esac
