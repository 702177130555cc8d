#!/usr/bin/env python3
"""Stand-in for the four-channel frequency counter, a device: it plays the counter on a pseudo-terminal.

Usage: counter.py [link] [f1 [f2 [f3 [f4]]]]
The raw pty slave is linked at `link` (default COM3 in the working directory); f1 to f4 are the input
frequencies of channels 1 to 4 in Hz. Every byte received is acknowledged with the frame
196, 0, 0, <byte>. A/Q/a/q start channel 1/2/3/4 and B/R/b/r stop it; a running channel sends
191+channel, c>>16, (c>>8)&255, c&255 about every 100 ms, with c = round(100000000 / f) clamped to
1..1048575; H/X/h/x send one such frame at once. Divider commands are acknowledged and change nothing.
It runs until it is ended, then removes its link.
"""
import os
import pty
import select
import signal
import sys
import time
import tty

link = sys.argv[1] if len(sys.argv) > 1 else "COM3"
freqs = [1000.0, 2500.0, 50000.0, 100000.0]
for i, f in enumerate(sys.argv[2:6]):
    freqs[i] = float(f)
START, STOP, REPORT = "AQaq", "BRbr", "HXhx"


def frame(channel):
    count = min(max(round(100000000 / freqs[channel]), 1), 1048575)
    return bytes([192 + channel, count >> 16, (count >> 8) & 255, count & 255])


master, slave = pty.openpty()
tty.setraw(slave)
os.set_blocking(master, False)
if os.path.lexists(link):
    os.remove(link)
os.symlink(os.ttyname(slave), link)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
print(link, "->", os.ttyname(slave), flush=True)


def send(data):
    try:
        os.write(master, data)
    except BlockingIOError:
        pass  # nobody reads the port and its buffer is full: the bytes are lost, as on a real line


running = [False] * 4
next_tick = time.monotonic()
try:
    while True:
        if select.select([master], [], [], max(0, next_tick - time.monotonic()))[0]:
            for byte in os.read(master, 1024):
                send(bytes([196, 0, 0, byte]))
                command = chr(byte)
                if command in START:
                    running[START.index(command)] = True
                elif command in STOP:
                    running[STOP.index(command)] = False
                elif command in REPORT:
                    send(frame(REPORT.index(command)))
        if time.monotonic() >= next_tick:
            next_tick += 0.1
            for channel in range(4):
                if running[channel]:
                    send(frame(channel))
finally:
    os.remove(link)
