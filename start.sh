#!/usr/bin/env bash
# Starts HRUpdater under Mono on this machine: the pnputil stand-in stands for Windows' driver
# tools, and the HR4 stand-in answers on one end of a pty pair whose other end is the port name
# to type in the window. Options after start.sh go to the HR4 stand-in (such as --status charging).
set -e
cd "$(dirname "$0")"
dotnet build HRUpdater.slnx -v q -nologo
gcc -shared -fPIC -o stubs/ptyshim/ptyshim.so stubs/ptyshim/ptyshim.c -ldl
line=$(mktemp -d)
mkdir "$line/device"
head -c 65536 /dev/urandom > "$line/device/records.db"
socat pty,raw,echo=0,link="$line/HR4" pty,raw,echo=0,link="$line/hr4-end" &
sleep 1
dotnet stubs/HR4Device/bin/Debug/net10.0/HR4Device.dll "$line/hr4-end" "$line/device" "$@" &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
echo "Port name to type in the window: $line/HR4"
S=$PWD/stubs/windows
app=(env PATH="$S/system32" windir="$S" MONO_IOMAP=all LD_PRELOAD="$PWD/stubs/ptyshim/ptyshim.so" /usr/bin/mono src/bin/Debug/net48/HRUpdater.exe)
if [ -n "$DISPLAY" ]; then "${app[@]}"; else xvfb-run -a "${app[@]}"; fi
