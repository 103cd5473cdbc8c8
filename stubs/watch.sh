#!/usr/bin/env bash
# Plugs the stand-in watch dongle (watch-dongle.py, on a socat pty) into a new USB ports folder and
# runs the Watch example inside the firmware stand-in, until Ctrl+C. Build first (bash test.sh).
# Run from the repository's root: bash stubs/watch.sh SAMPLES
export USBH_PORTS=$(mktemp -d)
socat -t 0 pty,link="$USBH_PORTS/Serial-watch",rawer EXEC:"python3 $(dirname "$0")/watch-dongle.py ${1:?give a samples file}" &
trap 'kill $! 2>/dev/null; rm -rf "$USBH_PORTS"' EXIT
while [ ! -e "$USBH_PORTS/Serial-watch" ]; do sleep 0.1; done
stubs/firmware/firmware RobotConsole/example/WatchExample/bin/Debug/net48/WatchExample.exe
