# Stand-in for the game's build pipeline (tools/build_game.py), which is not part of this code
# base: it reads the Disc 2 ISO, prints its progress and writes a runner script where the built
# game's executable goes (private/game/game.exe); the runner logs each start to private/runner.log.
import os, stat, sys

root = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
try:
    with open(sys.argv[1], "rb") as iso:
        size = sum(len(block) for block in iter(lambda: iso.read(1 << 20), b""))
except (IndexError, OSError) as error:
    print("Cannot read the ISO: %s" % error)
    sys.exit(1)
print("Read %d bytes of %s" % (size, os.path.basename(sys.argv[1])))
print("Lifting the game")
print("Compiling")
runner = os.path.join(root, "private", "game", "game.exe")
os.makedirs(os.path.dirname(runner), exist_ok=True)
with open(runner, "w") as script:
    script.write('#!/bin/sh\necho "$(date) $(pwd)" >> "$(dirname "$0")/../runner.log"\n')
os.chmod(runner, os.stat(runner).st_mode | stat.S_IXUSR | stat.S_IXGRP | stat.S_IXOTH)
print("Built %s" % runner)
