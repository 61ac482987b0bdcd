#!/usr/bin/env python3
"""Stand-in for the electronic scale on a serial port (read by SerialPortScaleService).

A pseudo-terminal whose device is linked at the path given on the command line. The program opens
that path as its scale port (setting ScaleComPort). SerialPortScaleService upper-cases the port
name, so give a path that is upper-case already, e.g. a name relative to the program's working
directory such as SCALE-1. Like a scale in continuous mode, it sends the current reading as a line
"ST,GS,  <weight>g" (CR LF) every 0.2 s. Each line read on stdin becomes the current reading; the
end of stdin stops it. It prints "READY" once the link exists. A pseudo-terminal has no modem
lines; modemlines.c beside it lets .NET's SerialPort raise DTR and RTS on it (the tests load it).

    python3 stubs/scale/scale.py SCALE-1
"""
import os
import pty
import sys
import threading
import time

link = sys.argv[1]
master, slave = pty.openpty()
os.set_blocking(master, False)  # once the terminal's buffer is full, unread readings are dropped
if os.path.lexists(link):
    os.unlink(link)
os.symlink(os.ttyname(slave), link)
reading = None
lock = threading.Lock()


def stream():
    while True:
        with lock:
            line = reading
        if line is not None:
            try:
                os.write(master, ("ST,GS,  %sg\r\n" % line).encode("ascii"))
            except OSError:
                pass
        time.sleep(0.2)


threading.Thread(target=stream, daemon=True).start()
print("READY", flush=True)
try:
    for text in sys.stdin:
        with lock:
            reading = text.strip() or None
finally:
    os.unlink(link)
