# Stand-in for the soundtrack import (tools/import_soundtrack.py), which is not part of this code
# base. "--detect ISO" prints doa3, doa4 or unknown, from an id text "doa3" or "doa4" in the ISO's
# first MiB. "ISO" cuts each ADX stream in a doa3 or doa4 ISO into jukebox/<id>/NN.adx and lists
# them in jukebox/<id>/tracks.txt.
import mmap, os, sys

root = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))


def detect(path):
    with open(path, "rb") as iso:
        head = iso.read(1 << 20)
    return "doa4" if b"doa4" in head else "doa3" if b"doa3" in head else "unknown"


def be16(data, at):
    return (data[at] << 8) | data[at + 1]


# Each stream runs from its 0x80 0x00 header, whose data offset follows "(c)CRI", to the end of
# its 0x80 0x01 end frame.
def streams(data):
    found = data.find(b"(c)CRI")
    while found >= 0:
        start = data.rfind(b"\x80\x00", max(0, found - 0x1000), found)
        while start >= 0 and start + be16(data, start + 2) + 4 != found + 6:
            start = data.rfind(b"\x80\x00", max(0, found - 0x1000), start)
        if start >= 0:
            frame, at = 18 * max(1, data[start + 7]), found + 6
            while at + 4 <= len(data) and data[at:at + 2] != b"\x80\x01":
                at += frame
            if at + 4 <= len(data):
                yield data[start:at + 4 + be16(data, at + 2)]
        found = data.find(b"(c)CRI", found + 6)


if __name__ == "__main__":
    if sys.argv[1] == "--detect":
        print(detect(sys.argv[2]))
        sys.exit(0)
    game = detect(sys.argv[1])
    if game == "unknown":
        print("Not a Dead or Alive 3 or 4 disc")
        sys.exit(1)
    folder = os.path.join(root, "jukebox", game)
    os.makedirs(folder, exist_ok=True)
    lines = []
    with open(sys.argv[1], "rb") as iso, mmap.mmap(iso.fileno(), 0, access=mmap.ACCESS_READ) as data:
        for number, stream in enumerate(streams(data), 1):
            name = "%02d.adx" % number
            with open(os.path.join(folder, name), "wb") as track:
                track.write(stream)
            lines.append("%s\t%s\t%d\tTrack %d\n" % (name, game, len(stream), number))
            print("Imported %s" % name)
    with open(os.path.join(folder, "tracks.txt"), "w") as tracks:
        tracks.writelines(lines)
    print("Imported %d tracks" % len(lines))
