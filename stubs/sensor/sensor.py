#!/usr/bin/env python3
"""Stand-in for the field detector: a Modbus RTU slave on a serial line.

It answers functions 3 and 4 (read holding / input registers), 6 (write one register) and
16 (write several) at one unit address, from a register image in a text file, and keeps what
is written. Each line of the image is "ADDRESS TYPE VALUE":
  ascii TEXT | hex BYTES... | ipv4 A.B.C.D | int N | uint N | float X | uint32 N | time SECONDS
"time" is a clock that runs SECONDS off the PC's clock (6 bytes: year-2000, month, day, hour,
minute, second). Values are laid out as the program decodes them: bytes two to a register,
the lower one in the register's low byte; 32-bit values low word first.

Usage: sensor.py PORT IMAGE [UNIT]
"""
import datetime, os, select, struct, sys, time, tty


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def with_crc(frame):
    return frame + struct.pack('<H', crc16(frame))


def to_registers(data):
    if len(data) % 2:
        data += b'\0'
    return list(struct.unpack('<%dH' % (len(data) // 2), data))


def clock_bytes(offset):
    t = datetime.datetime.now() + datetime.timedelta(seconds=offset)
    return bytes([t.year - 2000, t.month, t.day, t.hour, t.minute, t.second])


class Sensor:
    def __init__(self, image):
        self.registers = {}
        self.clocks = {}
        for line in open(image):
            line = line.split('#')[0].strip()
            if not line:
                continue
            addr, kind, value = (line.split(None, 2) + [''])[:3]
            self.load(int(addr), kind, value)

    def load(self, addr, kind, value):
        if kind == 'time':
            self.clocks[addr] = float(value)
            return
        data = {
            'ascii': lambda v: v.encode('ascii'),
            'hex': lambda v: bytes.fromhex(v),
            'ipv4': lambda v: bytes(int(p) for p in v.split('.')),
            'int': lambda v: struct.pack('<h', int(v)),
            'uint': lambda v: struct.pack('<H', int(v)),
            'float': lambda v: struct.pack('<f', float(v)),
            'uint32': lambda v: struct.pack('<I', int(v)),
        }[kind](value)
        for i, reg in enumerate(to_registers(data)):
            self.registers[addr + i] = reg

    def read(self, addr, count):
        regs = dict(self.registers)
        for start, offset in self.clocks.items():
            for i, reg in enumerate(to_registers(clock_bytes(offset))):
                regs[start + i] = reg
        return [regs.get(addr + i, 0) for i in range(count)]

    def write(self, addr, values):
        for i, v in enumerate(values):
            self.registers[addr + i] = v
        print('wrote %d: %s' % (addr, values), flush=True)
        for start in self.clocks:
            if addr <= start < addr + len(values):
                b = struct.pack('<3H', *[self.registers.pop(start + i, 0) for i in range(3)])
                t = datetime.datetime(2000 + b[0], b[1], b[2], b[3], b[4], b[5])
                self.clocks[start] = (t - datetime.datetime.now()).total_seconds()

    def answer(self, frame):
        unit, fc = frame[0], frame[1]
        addr, arg = struct.unpack('>HH', frame[2:6])
        if fc in (3, 4):
            regs = self.read(addr, arg)
            return bytes([unit, fc, arg * 2]) + struct.pack('>%dH' % arg, *regs)
        if fc == 6:
            self.write(addr, [arg])
            return frame[:6]
        values = list(struct.unpack('>%dH' % arg, frame[7:7 + arg * 2]))
        self.write(addr, values)
        return frame[:6]


def frame_length(buf):
    if len(buf) < 2:
        return None
    if buf[1] in (3, 4, 6):
        return 8
    if buf[1] == 16:
        return 9 + buf[6] if len(buf) >= 7 else None
    return -1


def main():
    port, image = sys.argv[1], sys.argv[2]
    unit = int(sys.argv[3]) if len(sys.argv) > 3 else 1
    sensor = Sensor(image)
    fd = os.open(port, os.O_RDWR | os.O_NOCTTY)
    tty.setraw(fd)
    print('sensor at unit %d on %s' % (unit, port), flush=True)
    buf = b''
    while True:
        ready = select.select([fd], [], [], 0.05)[0]
        if not ready:
            buf = b''  # a silence ends a frame
            continue
        buf += os.read(fd, 256)
        n = frame_length(buf)
        if n == -1:
            buf = b''
        if n is None or n < 0 or len(buf) < n:
            continue
        frame, buf = buf[:n], buf[n:]
        if crc16(frame[:-2]) != struct.unpack('<H', frame[-2:])[0] or frame[0] != unit:
            continue
        os.write(fd, with_crc(sensor.answer(frame)))


if __name__ == '__main__':
    main()
