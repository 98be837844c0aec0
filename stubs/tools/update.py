# Stand-in for the updater (tools/update.py) and its release server, which are not part of this
# code base: releases are VERSION.zip files in the folder that UPDATE_RELEASES names. "check"
# prints the newest version above the root's version.txt, or nothing; "install" unpacks it over
# the root, writes version.txt and prints the version.
import os, sys, zipfile

root = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))


def number(version):
    return tuple(int(part) for part in version.split("."))


releases = os.environ.get("UPDATE_RELEASES")
if not releases or not os.path.isdir(releases):
    print("No release server: set UPDATE_RELEASES to a folder of VERSION.zip files")
    sys.exit(1)
with open(os.path.join(root, "version.txt")) as file:
    current = file.read().strip()
versions = [name[:-4] for name in os.listdir(releases) if name.endswith(".zip") and name[:-4].replace(".", "").isdigit()]
newer = sorted((v for v in versions if number(v) > number(current)), key=number)
if newer:
    if sys.argv[1] == "install":
        with zipfile.ZipFile(os.path.join(releases, newer[-1] + ".zip")) as release:
            release.extractall(root)
        with open(os.path.join(root, "version.txt"), "w") as file:
            file.write(newer[-1] + "\n")
    print(newer[-1])
