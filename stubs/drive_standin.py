#!/usr/bin/env python3
"""Stand-in for a servo drive on a serial line (a device these machines lack; not product code).

A Modbus RTU slave on a pseudo-terminal. The slave end of the pty is linked to --link, which is
the PortName the library opens (load stubs/ptyserial.so with LD_PRELOAD in the library's process).
It answers only for the --station numbers given and only while the line is set to its own --baud,
which it reads from the pty's termios. It keeps a 65536-word register bank in memory:
register 1 holds --model, --set ADDR=VALUE presets others (repeatable). Every register write is
appended to --log as a line "ADDR=VALUE" before the reply goes out. A write that touches a
--readonly ADDR register (repeatable) is refused with exception code 02 and changes nothing.

Functions: 0x03/0x04 read registers, 0x01/0x02 read bits (bit n of the bank = bit n%16 of
register n//16), 0x06 write one register (echo), 0x10 write several, 0x05 write one coil (echo),
0x7F one scope segment: 7 header bytes (station, 0x7F, 0, segment, 0, 128, 0), 128 data bytes
taken from registers 0x8000 + 64 * segment onwards, high byte first, and a 16-bit additive
checksum of the 135 bytes before it, low byte first. Other functions get an exception reply
with code 01, a range past the end of the bank one with code 02. A frame with a bad CRC or for
another station gets no reply.

Usage: drive_standin.py --link /tmp/zv-drive --baud 19200 --station 1 --model 0x0101 [--set 110=1]
       [--readonly 4106] [--log writes.txt]
"""
import argparse
import os
import pty
import select
import signal
import sys
import termios
import tty

SCOPE_BASE = 0x8000


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def with_crc(body):
    crc = crc16(body)
    return bytes(body) + bytes([crc & 0xFF, crc >> 8])


class Drive:
    def __init__(self, stations, regs, log, readonly):
        self.stations = stations
        self.regs = regs
        self.log = log
        self.readonly = readonly

    def store(self, addr, value):
        self.regs[addr] = value
        if self.log:
            self.log.write("%d=%d\n" % (addr, value))
            self.log.flush()

    def bit(self, n):
        return (self.regs[n // 16] >> (n % 16)) & 1

    def answer(self, frame):
        if len(frame) < 4 or frame[0] not in self.stations:
            return None
        if crc16(frame[:-2]) != frame[-2] | (frame[-1] << 8):
            return None
        st, fn = frame[0], frame[1]
        addr = (frame[2] << 8 | frame[3]) if len(frame) >= 8 else 0
        val = (frame[4] << 8 | frame[5]) if len(frame) >= 8 else 0
        if fn in (3, 4, 0x10) and addr + val > 65536:
            return with_crc(bytes([st, fn | 0x80, 2]))
        if fn in (6, 0x10) and self.readonly.intersection(range(addr, addr + (1 if fn == 6 else val))):
            return with_crc(bytes([st, fn | 0x80, 2]))
        if fn in (3, 4):
            data = b"".join(self.regs[addr + i].to_bytes(2, "big") for i in range(val))
            return with_crc(bytes([st, fn, len(data)]) + data)
        if fn in (1, 2):
            out = bytearray((val + 7) // 8)
            for i in range(val):
                out[i // 8] |= self.bit(addr + i) << (i % 8)
            return with_crc(bytes([st, fn, len(out)]) + out)
        if fn == 6:
            self.store(addr, val)
            return bytes(frame)
        if fn == 5:
            reg, mask = addr // 16, 1 << (addr % 16)
            self.regs[reg] = self.regs[reg] | mask if val == 0xFF00 else self.regs[reg] & ~mask
            return bytes(frame)
        if fn == 0x10:
            for i in range(val):
                self.store(addr + i, frame[7 + 2 * i] << 8 | frame[8 + 2 * i])
            return with_crc(frame[:6])
        if fn == 0x7F:
            seg = frame[3]
            start = SCOPE_BASE + 64 * seg
            data = b"".join(self.regs[start + i].to_bytes(2, "big") for i in range(64))
            body = bytes([st, 0x7F, 0, seg, 0, 128, 0]) + data
            total = sum(body) & 0xFFFF
            return body + bytes([total & 0xFF, total >> 8])
        return with_crc(bytes([st, fn | 0x80, 1]))


def main():
    p = argparse.ArgumentParser()
    p.add_argument("--link", required=True)
    p.add_argument("--baud", type=int, default=19200)
    p.add_argument("--station", type=int, action="append")
    p.add_argument("--model", default="0x0101")
    p.add_argument("--set", action="append", default=[])
    p.add_argument("--readonly", type=lambda v: int(v, 0), action="append", default=[])
    p.add_argument("--log")
    a = p.parse_args()

    regs = [0] * 65536
    regs[1] = int(a.model, 0)
    for item in a.set:
        k, v = item.split("=")
        regs[int(k, 0)] = int(v, 0) & 0xFFFF
    drive = Drive(set(a.station or [1]), regs, open(a.log, "a") if a.log else None, set(a.readonly))

    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(a.link):
        os.remove(a.link)
    os.symlink(os.ttyname(slave), a.link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print("ready", os.ttyname(slave), flush=True)
    own = getattr(termios, "B%d" % a.baud, None)
    try:
        while True:
            select.select([master], [], [])
            frame = os.read(master, 4096)
            # One request arrives in one write; wait for a short silence as an RTU frame gap.
            while select.select([master], [], [], 0.005)[0]:
                frame += os.read(master, 4096)
            if termios.tcgetattr(slave)[5] != own:
                continue
            reply = drive.answer(frame)
            if reply:
                os.write(master, reply)
    finally:
        if os.path.islink(a.link):
            os.remove(a.link)


if __name__ == "__main__":
    main()
