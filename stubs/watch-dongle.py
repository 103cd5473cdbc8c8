#!/usr/bin/env python3
"""Stand-in for the watch's USB radio dongle, on the other end of a socat pty linked into the USB
ports folder (see watch.sh): reads the frames that Watch sends (0xFF, command, total length, ...)
and answers each accelerometer request (command 0x08) with FF 06 07 01 X Y Z, X Y Z taken in turn
from the samples file, a list of signed numbers. At the request after the last sample it exits, so
socat removes the entry and the watch unplugs.

Usage: python3 watch-dongle.py SAMPLES"""
import os
import sys

numbers = [int(number) & 0xFF for number in open(sys.argv[1]).read().split()]
samples = [numbers[i:i + 3] for i in range(0, len(numbers) - 2, 3)]


def read(count):
    data = b""
    while len(data) < count:
        more = os.read(0, count - len(data))
        if not more:
            sys.exit(0)
        data += more
    return data


while True:
    if read(1) != b"\xff":
        continue
    command, length = read(2)
    read(length - 3)
    if command == 0x08:
        if not samples:
            sys.exit(0)
        os.write(1, bytes([0xFF, 0x06, 0x07, 0x01] + samples.pop(0)))
