#!/usr/bin/env python3
"""Stand-in for the robot, on the other end of the pty that RobotConsole opens as COM2 (see
robot.sh): reads the commands <Left>, <Right> and <Distance> on standard input and answers each on
standard output, <Distance> with the distance given on the command line.

Usage: python3 robot.py DISTANCE"""
import os
import sys

answers = {b"<Left>": b"<Left:OK>", b"<Right>": b"<Right:OK>", b"<Distance>": b"<Distance:%s>" % sys.argv[1].encode()}
pending = b""
while True:
    data = os.read(0, 100)
    if not data:
        break
    pending += data
    while b">" in pending:
        command, pending = pending.split(b">", 1)
        command = command[command.rfind(b"<"):] + b">"
        os.write(1, answers.get(command, b"<Unknown:" + command[1:]))
