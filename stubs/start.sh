#!/usr/bin/env bash
# Starts the stand-ins and then the program on their serial line:
#   the serial line  - a socat pty pair; the program's end is /dev/ttyUSB0
#   the sensor       - stubs/sensor/sensor.py answering at UNIT from the register IMAGE
#   the camera       - 127.0.0.1, serving stubs/camera/recordings over http on port 80
#   remote support   - stubs/RemoteServer on ws://localhost:8765/, sending REQUESTs
# Usage: bash stubs/start.sh [IMAGE (stubs/sensor/DT200.txt)] [UNIT (1)] [REQUEST...]
set -e
cd "$(dirname "$0")/.."
image=${1:-stubs/sensor/DT200.txt}
unit=${2:-1}
shift $(( $# < 2 ? $# : 2 ))
dotnet build UserHost.sln -v q -nologo
gcc -shared -fPIC -o stubs/serial/ptyioctl.so stubs/serial/ptyioctl.c -ldl
line=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null' EXIT
socat pty,raw,echo=0,link=$line/sensor pty,raw,echo=0,link=/dev/ttyUSB0 &
sleep 1
python3 stubs/sensor/sensor.py "$line/sensor" "$image" "$unit" &
python3 -m http.server 80 --bind 127.0.0.1 --directory stubs/camera > /dev/null 2>&1 &
dotnet stubs/RemoteServer/bin/Debug/net10.0/RemoteServer.dll "$@" &
export LD_PRELOAD=$PWD/stubs/serial/ptyioctl.so
if [ -n "$DISPLAY" ]; then
	mono 002_UserHost/bin/Debug/net48/UserHost.exe
else
	xvfb-run -a -s "-screen 0 1600x900x24" mono 002_UserHost/bin/Debug/net48/UserHost.exe
fi
