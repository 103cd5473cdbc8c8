#!/usr/bin/env bash
# Starts the stand-in robot (robot.py) on a pty that socat links as ./COM2, then RobotConsole, which
# opens COM2 in the current folder. Run from the repository's root: bash stubs/robot.sh DISTANCE
socat pty,link=COM2,rawer EXEC:"python3 $(dirname "$0")/robot.py ${1:?give the distance}" &
trap 'kill $! 2>/dev/null' EXIT
while [ ! -e COM2 ]; do sleep 0.1; done
dotnet run --project RobotConsole/src/RobotConsole
