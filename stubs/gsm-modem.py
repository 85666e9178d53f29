#!/usr/bin/env python3
# Stand-in for the GSM modem (a device): answers AT commands on a pseudo-terminal as a modem in
# SMS text mode does, and appends each message it "sends" to a log, one line each: <number>: <text>
# Usage: gsm-modem.py <link to the serial line, e.g. /tmp/ttyGSM0> <log file>
import os, sys, tty

strLink, strLog = sys.argv[1], sys.argv[2]
intMaster, intSlave = os.openpty()
tty.setraw(intSlave)
if os.path.lexists(strLink):
    os.remove(strLink)
os.symlink(os.ttyname(intSlave), strLink)

strBuffer = ""
strNumber = None    # set by AT+CMGS: the modem then takes the text up to Ctrl-Z
intSent = 0
while True:
    strBuffer += os.read(intMaster, 4096).decode("latin-1")
    while True:
        if strNumber is not None:
            if "\x1a" not in strBuffer:
                break
            strText, strBuffer = strBuffer.split("\x1a", 1)
            intSent += 1
            with open(strLog, "a", encoding="latin-1") as objLog:
                objLog.write(strNumber + ": " + strText + "\n")
            strNumber = None
            os.write(intMaster, b"\r\n+CMGS: %d\r\n\r\nOK\r\n" % intSent)
            continue
        if "\r" not in strBuffer:
            break
        strLine, strBuffer = strBuffer.split("\r", 1)
        strLine = strLine.strip()
        if not strLine.upper().startswith("AT"):
            continue    # stray CR or Ctrl-Z after a message: no reply
        if strLine.upper().startswith("AT+CMGS="):
            strNumber = strLine[8:].strip('"')
            os.write(intMaster, b"\r\n> ")
        else:
            os.write(intMaster, b"\r\nOK\r\n")
