#!/usr/bin/env python3
# Device stand-in: no USB device is attached here, so this plays one on a pseudo-terminal linked at PORT
# (a name that SerialPort.GetPortNames() lists, such as /dev/ttyACM9). It runs until its standard input closes.
#   device.py PORT VERSION             a PIC device or DDU: answers 0x03 with VERSION, prints "reset" for 0x07
#   device.py PORT --bootloader IMAGE  an Arduino Micro's bootloader: answers the AVR109 commands
#                                      e, A, B, E with '\r' and writes the flash image it received to IMAGE on E
import os, pty, sys, threading, tty

port, mode = sys.argv[1], sys.argv[2]
master, slave = pty.openpty()
tty.setraw(slave)
if os.path.lexists(port):
    os.remove(port)
os.symlink(os.ttyname(slave), port)
threading.Thread(target=lambda: (sys.stdin.read(), os.remove(port), os._exit(0)), daemon=True).start()
print("ready", flush=True)


def read(count):
    data = b""
    while len(data) < count:
        data += os.read(master, count - len(data))
    return data


if mode != "--bootloader":
    while True:
        for command in os.read(master, 64):
            if command == 0x03:
                os.write(master, mode.encode())
            elif command == 0x07:
                print("reset", flush=True)
image, address = bytearray(), 0
while True:
    command = read(1)
    if command == b"A":
        high, low = read(2)
        address = (high << 8 | low) * 2
    elif command == b"B":
        high, low, memory = read(3)
        data = read(high << 8 | low)
        image.extend(b"\xff" * (address + len(data) - len(image)))
        image[address:address + len(data)] = data
        address += len(data)
    elif command == b"E":
        with open(sys.argv[3], "wb") as f:
            f.write(image)
    os.write(master, b"\r")
