#!/usr/bin/env python3
# Stand-in for the Writer509 PIC programmer with a PIC on it (no real device here).
# It answers the serial protocol of PicCommand.cs on a pseudo-terminal,
# on a simulated chip: what is written is stored and read back.
#
# usage: w509sim.py LINK [--baseline] [ADDRESS=VALUE ...]   (hex; below 0x2000 program memory,
#        0x2000.. and 0x8000.. the configuration area by offset, e.g. 2006=0560 is the device ID)
import os
import pty
import signal
import sys
import tty

W_BASE, W_SINGLE, W_RECDAT, W_INTERNAL, W_SENDDATA, W_EXTERNAL, W_SINGLE_N, W_RECDAT_N, W_ADVANC_W = range(9)
VERSION = b"Writer509 stand-in 1.0"
BLANK = 0x3FFF
CONF_WORDS = (0, 1, 2, 3, 7, 8)     # user IDs and configuration words: what an erase clears


class Chip:
    def __init__(self, baseline, presets):
        self.baseline = baseline
        self.prog = [BLANK] * 0x2000
        self.conf = [BLANK] * 0x2000
        self.data = [0xFF] * 256
        for addr, value in presets:
            if addr < 0x2000:
                self.prog[addr] = value
            else:
                self.conf[(addr - (0x8000 if addr >= 0x8000 else 0x2000)) & 0x1FFF] = value
        self.power_up()

    def power_up(self):
        self.in_conf = self.baseline    # a baseline chip starts on its configuration word
        self.pc = 0
        self.latches = {}
        self.last = None
        self.erase_seq = False

    def erase(self, prog=False, conf=False, data=False):
        if prog:
            self.prog = [BLANK] * len(self.prog)
        if conf:
            for i in CONF_WORDS:
                self.conf[i] = BLANK
        if data:
            self.data = [0xFF] * len(self.data)

    def command(self, c, word=0):
        """Runs one PIC programming command; returns the word read, if any."""
        mem = self.conf if self.in_conf else self.prog
        pc = self.pc & 0x1FFF
        result = 0
        if c == 0x00:                       # Load Configuration: move there only
            self.in_conf, self.pc = True, 0
        elif c == 0x02:
            self.latches[(self.in_conf, pc)] = word & 0x3FFF
        elif c == 0x03:
            self.latches[("data", self.pc & 0xFF)] = word & 0xFF
        elif c == 0x04:
            result = mem[pc]
        elif c == 0x05:
            result = self.data[self.pc & 0xFF]
        elif c == 0x06:
            if self.baseline and self.in_conf:
                self.in_conf, self.pc = False, 0
            else:
                self.pc += 1
        elif c == 0x07 and self.last == 0x01:
            self.erase_seq = True           # PIC16F84: 01, 07 then begin erases the chip
        elif c in (0x08, 0x18):
            if self.erase_seq:
                self.erase(True, True, True)
                self.erase_seq = False
            for (space, addr), value in self.latches.items():
                if space == "data":
                    self.data[addr] = value
                else:
                    (self.conf if space else self.prog)[addr] = value
            self.latches = {}
        elif c == 0x09:
            self.erase(prog=True, conf=self.in_conf)
        elif c == 0x0B:
            self.erase(data=True)
        elif c == 0x1F:
            self.erase(True, True, True)
        self.last = c
        return result


def serve(fd, chip):
    buf = bytearray()

    def rx(echo=True):
        while not buf:
            buf.extend(os.read(fd, 4096))
        b = buf.pop(0)
        if echo:
            os.write(fd, bytes([b]))
        return b

    def word_bytes(w):
        return bytes([w & 0xFF, (w >> 8) & 0xFF])

    while True:
        cmd = rx()
        if cmd == W_BASE:
            sub = rx(echo=False)
            if sub == 0:
                os.write(fd, bytes([sub]) + VERSION)
                continue
            os.write(fd, bytes([sub]))
            if sub in (1, 3):
                chip.power_up()
        elif cmd == W_SINGLE:
            chip.command(rx())
        elif cmd == W_SINGLE_N:
            c, n = rx(), rx() | rx() << 8
            for _ in range(n):
                chip.command(c)
        elif cmd == W_SENDDATA:
            c = rx()
            chip.command(c, rx() | rx() << 8)
        elif cmd == W_RECDAT:
            os.write(fd, word_bytes(chip.command(rx())))
        elif cmd == W_RECDAT_N:
            c, n = rx(), rx() | rx() << 8
            out = bytearray()
            for _ in range(n):
                out += word_bytes(chip.command(c))
                chip.command(0x06)
            os.write(fd, out)
        elif cmd == W_INTERNAL:
            chip.command(rx())
            rx()                            # wait time: nothing to wait for here
        elif cmd == W_EXTERNAL:
            c1, c2 = rx(), rx()
            rx()
            chip.command(c1)
            chip.command(c2)
        elif cmd == W_ADVANC_W:
            block = bytes(rx(echo=False) for _ in range(13))
            load, begin, mask = block[0], block[1], block[4]
            for k in range(4):
                chip.command(load, block[5 + k * 2] | block[6 + k * 2] << 8)
                if mask != 0xFF and (k & mask) == mask:
                    chip.command(begin)
                chip.command(0x06)
            os.write(fd, bytes([sum(block) & 0xFF]))


def main(args):
    link = args[0]
    baseline = "--baseline" in args[1:]
    presets = [tuple(int(x, 16) for x in a.split("=")) for a in args[1:] if "=" in a]
    master, slave = pty.openpty()
    tty.setraw(master)
    tty.setraw(slave)
    if os.path.lexists(link):
        os.unlink(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    try:
        serve(master, Chip(baseline, presets))   # the slave stays open: the port can be opened again and again
    finally:
        os.unlink(link)


if __name__ == "__main__":
    main(sys.argv[1:])
