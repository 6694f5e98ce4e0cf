#!/usr/bin/env python3
"""Stand-in for the ZENDATIX115 LED/key controller on a serial port.

It opens a pseudo-terminal and links its other end at a port name (default
/dev/ttyUSB9; needs root). Each 5-byte frame received (A3, luminance, LED high,
LED low, address) is printed as a line: address, luminance and the 16 LEDs from
the high bit. Each line read on the input ("left", "right", "up" or "down",
optionally followed by an address, 0 by default) sends the key byte
(address << 4) | bit, bit 0 left, 1 right, 2 up, 3 down.
"""
import os
import select
import signal
import sys
import tty

KEYS = {"left": 0, "right": 1, "up": 2, "down": 3}


def frame_line(frame):
    leds = (frame[2] << 8) | frame[3]
    bar = "".join("#" if leds & (0x8000 >> n) else "." for n in range(16))
    return "addr %X lum %d %s" % (frame[4], frame[1], bar)


def key_byte(line):
    words = line.split()
    address = int(words[1], 16) if len(words) > 1 else 0
    return bytes([(address << 4) | (1 << KEYS[words[0]])])


def main():
    port = sys.argv[1] if len(sys.argv) > 1 else "/dev/ttyUSB9"
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.islink(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print("ready on %s" % port, flush=True)
    frame = b""
    inputs = [master, sys.stdin]
    try:
        while True:
            readable, _, _ = select.select(inputs, [], [])
            if master in readable:
                for byte in os.read(master, 256):
                    if byte == 0xA3:
                        frame = b""
                    frame += bytes([byte])
                    if len(frame) == 5 and frame[0] == 0xA3:
                        print(frame_line(frame), flush=True)
                        frame = b""
            if sys.stdin in readable:
                line = sys.stdin.readline()
                if not line:
                    break
                elif line.split() and line.split()[0] in KEYS:
                    os.write(master, key_byte(line))
    finally:
        os.remove(port)


if __name__ == "__main__":
    main()
