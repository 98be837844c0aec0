# Stand-in for the game's build pipeline (tools/build_game.py), which is not part of this code
# base: it reads the Disc 2 ISO, prints its progress, copies the game's music archive out of the
# ISO to private/play-disc/DOA2/bgm.afs, and writes two scripts where the build's programs go: a
# runner for the built game's executable (private/game/game.exe) that logs each start to
# private/runner.log, and a Voice Editor (VoiceEditor.exe beside Launcher.exe) that logs each
# start to private/voice-editor.log.
import mmap, os, stat, struct, sys

root = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))


# The AFS archive runs from its "AFS\0" header to the end of its name table, whose offset and
# size follow the file entries; None when the ISO holds none.
def archive(data):
    at = data.find(b"AFS\0")
    while at >= 0:
        count = struct.unpack_from("<I", data, at + 4)[0] if at + 8 <= len(data) else 0
        if count and at + 16 + 8 * count <= len(data):
            names, size = struct.unpack_from("<II", data, at + 8 + 8 * count)
            if at + names + size <= len(data):
                return data[at:at + names + size]
        at = data.find(b"AFS\0", at + 4)
    return None


def script(path, what, command):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w") as file:
        file.write("#!/bin/sh\n# Stand-in for %s, written by the build's stand-in.\n%s\n" % (what, command))
    os.chmod(path, os.stat(path).st_mode | stat.S_IXUSR | stat.S_IXGRP | stat.S_IXOTH)


try:
    with open(sys.argv[1], "rb") as iso, mmap.mmap(iso.fileno(), 0, access=mmap.ACCESS_READ) as data:
        size, music = len(data), archive(data)
except (IndexError, OSError, ValueError) as error:
    print("Cannot read the ISO: %s" % error)
    sys.exit(1)
print("Read %d bytes of %s" % (size, os.path.basename(sys.argv[1])))
print("Lifting the game")
if music:
    bgm = os.path.join(root, "private", "play-disc", "DOA2", "bgm.afs")
    os.makedirs(os.path.dirname(bgm), exist_ok=True)
    with open(bgm, "wb") as file:
        file.write(music)
    print("Copied the music archive, %d bytes" % len(music))
print("Compiling")
runner = os.path.join(root, "private", "game", "game.exe")
script(runner, "the built game", 'echo "$(date) $(pwd)" >> "$(dirname "$0")/../runner.log"')
script(os.path.join(root, "VoiceEditor.exe"), "the Voice Editor", 'date >> "$(dirname "$0")/private/voice-editor.log"')
print("Built %s" % runner)
