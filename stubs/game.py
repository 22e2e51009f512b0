#!/usr/bin/env python3
# Stand-in for the console game copy the setup installs from: an invented game of 115 files
# (default.xex first, data/xenon/index.ind, data/xenon/WAVEBANK.ARC with two sound banks of
# 4-bit ADPCM chords at the offsets Music.cs reads), written as a folder, a ZIP and an XDVDFS
# disc image, plus the Disc.manifest ("HASH BYTES path") that the build embeds in the setup.
# Usage: game.py <out>  ->  <out>/game/, <out>/game.zip, <out>/game.iso, <out>/Disc.manifest
import hashlib, math, os, random, struct, sys, zipfile

STEP = [7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97,
        107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
        876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871,
        5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623,
        27086, 29794, 32767]
INC = [-1, -1, -1, -1, 2, 4, 6, 8]
BANKS = (27711304, 65726026)
RATE, SECONDS, CLIPS = 8000, 4, 20


def encode(left, right):
    """Packs stereo samples into 72-byte blocks: per channel a 16-bit start sample and a step
    index, then 63 nibbles per channel, interleaved in 4-byte groups, low nibble first."""
    out, index = bytearray(), [20, 20]
    for at in range(0, len(left), 64):
        block = bytearray(72)
        for ch, samples in enumerate((left, right)):
            part = samples[at:at + 64]
            sm, ix = part[0], index[ch]
            struct.pack_into("<hB", block, ch * 4, sm, ix)
            for j, want in enumerate(part[1:]):
                d, diff, nib = STEP[ix], want - sm, 0
                if diff < 0: nib, diff = 8, -diff
                for bit, size in ((4, d), (2, d >> 1), (1, d >> 2)):
                    if diff >= size: nib |= bit; diff -= size
                q = (d >> 3) + (nib & 1) * (d >> 2) + (nib >> 1 & 1) * (d >> 1) + (nib >> 2 & 1) * d
                sm = max(-32768, min(32767, sm - q if nib & 8 else sm + q))
                ix = max(0, min(88, ix + INC[nib & 7]))
                block[8 + j // 8 * 8 + ch * 4 + j // 2 % 4] |= nib << (j % 2 * 4)
            index[ch] = ix
        out += block
    return bytes(out)


def bank(seed):
    """An FSB3-style bank: count at +4, header-table size at +8, 80-byte clip headers from +24
    (header size +0, name +2, frames +32, data length +36, rate +52, channels +62), then data."""
    headers, data = bytearray(), bytearray()
    for clip in range(CLIPS):
        notes = [110 * 2 ** ((seed + clip * 5 + k) % 24 / 12) for k in (0, 4, 7)]
        frames = RATE * SECONDS
        wave = [int(6000 * math.exp(-t / (RATE * 1.5)) * sum(math.sin(2 * math.pi * f * t / RATE) for f in notes))
                for t in range(frames)]
        pcm = encode(wave, [int(v * 0.8) for v in wave])
        header = bytearray(80)
        struct.pack_into("<H30sII", header, 0, 80, b"chord%02d" % clip, frames, len(pcm))
        struct.pack_into("<I", header, 52, RATE)
        struct.pack_into("<H", header, 62, 2)
        headers += header; data += pcm
    return b"FSB3" + struct.pack("<IIIII", CLIPS, len(headers), len(data), 0x30000, 0) + headers + data


def files(rng):
    yield "default.xex", b"XEX2" + rng.randbytes(65532)
    names = ["data/xenon/%s/%s%02d.pak" % (kind, kind[0].upper(), i) for kind in ("levels", "textures") for i in range(56)]
    yield "data/xenon/index.ind", "".join(n + "\r\n" for n in names).encode()
    arc = bytearray(BANKS[1])
    arc[0:4] = b"ARC1"
    first = bank(0)
    arc[BANKS[0]:BANKS[0] + len(first)] = first
    yield "data/xenon/WAVEBANK.ARC", bytes(arc) + bank(3)
    for name in names:
        yield name, rng.randbytes(rng.randrange(512, 32768))


def iso(path, tree):
    """XDVDFS: volume descriptor at sector 32 (magic, root table sector, root table size), one
    sector-padded table per folder with entries chained through their right offsets, and each
    file starting on its own 2048-byte sector."""
    sectors = bytearray(34 * 2048)
    def add(data):
        at = len(sectors) // 2048
        sectors.extend(data + b"\0" * (-len(data) % 2048))
        return at
    def table(folder):
        entries = []
        for name in sorted(folder, key=str.upper):
            item = folder[name]
            if isinstance(item, dict): entries.append((name, *table(item), 16))
            else: entries.append((name, add(item), len(item), 128))
        offsets, pos = [], 0
        for name, *_ in entries:
            length = 14 + len(name) + (-(14 + len(name)) % 4)
            if pos // 2048 != (pos + length - 1) // 2048: pos += -pos % 2048
            offsets.append(pos); pos += length
        body = bytearray(b"\xff" * (pos + -pos % 2048))
        for k, (name, sector, size, attr) in enumerate(entries):
            right = offsets[k + 1] // 4 if k + 1 < len(entries) else 0
            struct.pack_into("<HHIIBB", body, offsets[k], 0, right, sector, size, attr, len(name))
            body[offsets[k] + 14:offsets[k] + 14 + len(name)] = name.encode()
        return add(bytes(body)), len(body)
    root, size = table(tree)
    sectors[65536:65564] = b"MICROSOFT*XBOX*MEDIA" + struct.pack("<II", root, size)
    sectors[65536 + 2028:65536 + 2048] = b"MICROSOFT*XBOX*MEDIA"
    with open(path, "wb") as f: f.write(sectors)


def main(out):
    rng, tree, lines = random.Random(1000), {}, []
    os.makedirs(out, exist_ok=True)
    with zipfile.ZipFile(os.path.join(out, "game.zip"), "w", zipfile.ZIP_DEFLATED) as z:
        for name, data in files(rng):
            lines.append("%s %d %s\n" % (hashlib.sha256(data).hexdigest().upper(), len(data), name))
            path = os.path.join(out, "game", *name.split("/"))
            os.makedirs(os.path.dirname(path), exist_ok=True)
            with open(path, "wb") as f: f.write(data)
            z.writestr("game/" + name, data)
            node = tree
            for part in name.split("/")[:-1]: node = node.setdefault(part, {})
            node[name.split("/")[-1]] = data
    iso(os.path.join(out, "game.iso"), tree)
    with open(os.path.join(out, "Disc.manifest"), "w", newline="") as f: f.writelines(lines)


main(sys.argv[1])
