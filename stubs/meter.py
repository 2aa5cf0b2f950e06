#!/usr/bin/env python3
"""Stand-in for the ESO211 meter (a device, not rebuilt): answers the program's requests on a
pseudo-terminal whose slave end is linked at the path given on the command line."""
import argparse, datetime, os, random, time, tty


def crc8(data):
    """CRC-8/MAXIM, as src/crc8.cs."""
    crc = 0
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0x8C if crc & 1 else crc >> 1
    return crc


def bcd(b):
    if b >> 4 > 9 or b & 15 > 9:
        raise ValueError
    return (b >> 4) * 10 + (b & 15)


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("path")
    ap.add_argument("--version", type=int, default=5)
    ap.add_argument("--password", type=int, default=1111)
    ap.add_argument("--delay", type=int, default=0)
    ap.add_argument("--noise", action="store_true")
    ap.add_argument("--corrupt", action="store_true")
    ap.add_argument("--tail", type=int, default=0)
    args = ap.parse_args()
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.path):
        os.remove(args.path)
    os.symlink(os.ttyname(slave), args.path)
    print(args.path, flush=True)
    sessions = {"param": False, "extended": False}
    buf = b""
    while True:
        buf += os.read(master, 256)
        while True:
            start = buf.find(0x5A)
            buf = buf[start:] if start >= 0 else b""
            length = max(buf[2], 5) if len(buf) >= 3 else 5
            if len(buf) < length:
                break
            frame, buf = buf[:length], buf[length:]
            reply = answer(frame, sessions, args)
            time.sleep(args.delay / 1000)
            body = bytes([frame[1], len(reply) + 5, frame[3]]) + reply
            crc = crc8(body) ^ (0xFF if args.corrupt else 0)
            noise = bytes(random.randrange(0x5A) for _ in range(3)) if args.noise else b""
            os.write(master, noise + b"\x5A" + body + bytes([crc]) + bytes(args.tail))


def answer(frame, sessions, args):
    """Status byte and data of the reply to one request."""
    cmd, data = frame[3], frame[4:-1]
    if crc8(frame[1:-1]) != frame[-1]:
        return b"\x03"
    if cmd == 0x01:
        return b"\x00" + bytes(12) + bytes([(args.version // 10 << 4) + args.version % 10])
    if cmd == 0x40 and len(data) == 3 and 1 <= data[0] <= 4:
        name = "param" if data[0] <= 2 else "extended"
        if data[0] % 2 == 0:
            if not sessions[name]:
                return b"\x0A"
            sessions[name] = False
            return b"\x00"
        if data[1] * 256 + data[2] != (args.password if name == "param" else 2222):
            return b"\x08"
        sessions[name] = True
        return b"\x00"
    if cmd == 0x22 and len(data) == 7:
        if not sessions["param"]:
            return b"\x0A"
        try:
            second, minute, hour, weekday, day, month, year = map(bcd, data)
            clock = datetime.datetime(2000 + year, month, day, hour, minute, second)
            if clock.isoweekday() != weekday:
                raise ValueError
        except ValueError:
            return b"\x04"
        print(clock.isoformat(), flush=True)
        return b"\x00"
    return b"\x04"


if __name__ == "__main__":
    main()
