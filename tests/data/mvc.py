# Makes mvc.264 from plain.264: the access units become MVC dependent-view ones (see the README).
import re, sys

def unescape(b):
    return re.sub(b'\x00\x00\x03', b'\x00\x00', b)

def escape(b):
    out = bytearray()
    for x in b:
        if len(out) >= 2 and out[-1] == 0 and out[-2] == 0 and x <= 3:
            out.append(3)
        out.append(x)
    return bytes(out)

def ue(v):
    v += 1
    return '0' * (v.bit_length() - 1) + format(v, 'b')

def subset_sps(nal):
    rbsp = unescape(nal[1:])
    bits = ''.join(format(x, '08b') for x in rbsp).rstrip('0')[:-1]  # drop rbsp_trailing_bits
    bits = format(128, '08b') + bits[8:]
    ext = ue(1) + ue(0) + ue(1)                    # num_views_minus1, view_id 0 and 1
    ext += (ue(1) + ue(0) + ue(0)) * 2             # anchor, then non-anchor refs of view 1
    ext += ue(0) + bits[16:24] + ue(0)             # one level value, the SPS's level_idc, one op
    ext += '000' + ue(0) + ue(1) + ue(1)           # temporal_id, target view 1, num_views_minus1
    bits += '1' + ext + '0' + '0' + '1'
    bits += '0' * (-len(bits) % 8)
    return b'\x6f' + escape(bytes(int(bits[i:i + 8], 2) for i in range(0, len(bits), 8)))

data = open(sys.argv[1], 'rb').read()
out = bytearray()
parts = re.split(b'(\x00?\x00\x00\x01)', data)
for start, nal in zip(parts[1::2], parts[2::2]):
    kind = nal[0] & 31
    if kind == 9:
        nal = b'\x18' + nal[1:]
    elif kind == 7:
        nal = subset_sps(nal)
    elif kind == 6:
        continue
    elif kind in (1, 5):
        nal = bytes([nal[0] & 0x60 | 20]) + (b'\x40\x00\x41' if kind == 1 else b'\x00\x00\x45') + nal[1:]
    out += start + nal
open(sys.argv[2], 'wb').write(out)
