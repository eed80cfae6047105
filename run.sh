#!/bin/bash
# Builds the wininet stand-in, makes the large sample media, serves the catalogue stand-in
# (stubs/nginx.conf) and stops it on exit.
#   ./run.sh test                      builds everything and runs the tests
#   ./run.sh example CODE [NSX [PROXY]] builds and runs the example
set -e
cd "$(dirname "$0")"
mkdir -p stubs/lib stubs/run stubs/www/media
gcc -shared -fPIC -O2 -o stubs/lib/libwininet.so stubs/wininet.c
[ -f stubs/www/media/item1.bin ] || head -c 659860 /dev/urandom > stubs/www/media/item1.bin
[ -f stubs/www/media/item2.bin ] || head -c 3000000 /dev/urandom > stubs/www/media/item2.bin
server() { nginx -p "$PWD/stubs/" -c nginx.conf -e run/error.log "$@"; }
server
trap 'server -s stop' EXIT
export LD_LIBRARY_PATH="$PWD/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
case "$1" in
test) xvfb-run -a dotnet test tests ;;
example)
    shift
    dotnet build example -o example/bin/run
    xvfb-run -a mono example/bin/run/NavaExample.exe "$@" ;;
*) echo "usage: ./run.sh test | ./run.sh example CODE [NSX [PROXY]]" >&2; exit 2 ;;
esac
