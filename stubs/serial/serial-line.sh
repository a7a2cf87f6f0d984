#!/usr/bin/env bash
# Stand-in for a serial line: socat joins a pair of pseudo-terminals, and modemlines.so (loaded
# with LD_PRELOAD) lets Mono's SerialPort open them. Runs the command given with
# MODBUS_SERIAL_MASTER (the library's end) and MODBUS_SERIAL_DEVICE (the device stand-in's end)
# set, then stops socat.   Usage: bash stubs/serial/serial-line.sh COMMAND [ARGS...]
set -eu
here=$(cd "$(dirname "$0")" && pwd)
dir=$(mktemp -d)
gcc -shared -fPIC -o "$dir/modemlines.so" "$here/modemlines.c" -ldl
socat pty,raw,echo=0,link="$dir/master" pty,raw,echo=0,link="$dir/device" &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null; rm -rf "$dir"' EXIT
for i in $(seq 50); do [ -e "$dir/master" ] && [ -e "$dir/device" ] && break; sleep 0.1; done
export MODBUS_SERIAL_MASTER="$dir/master" MODBUS_SERIAL_DEVICE="$dir/device"
export LD_PRELOAD="$dir/modemlines.so" MONO_IOMAP=all
"$@"
