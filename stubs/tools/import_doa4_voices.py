# Stand-in for the hit voice import (tools/import_doa4_voices.py), which is not part of this code
# base: a doa4 disc prints its progress and succeeds; any other disc fails.
import sys
from import_soundtrack import detect

if detect(sys.argv[1]) != "doa4":
    print("Not a Dead or Alive 4 disc")
    sys.exit(1)
print("Reading the voices")
print("Imported the hit voices")
