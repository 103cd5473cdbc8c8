#!/usr/bin/env bash
# Builds everything and runs all tests: RobotConsole's on .NET, the USB host library's and Watch's
# inside the firmware stand-in, each run with a new USB ports folder.
set -e
cd "$(dirname "$0")"
dotnet build Robot.slnx
gcc -Wall -O2 -o stubs/firmware/firmware stubs/firmware/firmware.c $(pkg-config --cflags --libs mono-2)
dotnet test --no-build RobotConsole/tests/RobotConsole.Tests
tests=GHIElectronics.NETMF.USBHost/tests/USBHost.Tests/bin/Debug/net48
# A Watch takes every device that connects for the life of its process, so its tests run alone.
for run in "-noclass USBHost.Tests.WatchTests" "-class USBHost.Tests.WatchTests"; do
    ports=$(mktemp -d)
    USBH_PORTS=$ports stubs/firmware/firmware $tests/xunit.console.exe $tests/USBHost.Tests.dll -appdomains denied $run
    rm -rf "$ports"
done
