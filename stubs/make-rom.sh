#!/bin/sh
# ROM maker: writes the deterministic 1 MiB test cartridge, with a Mega Drive header, that the
# stand-in kit (stubs/kit/kit.json) expects.  It stands in for the user's own dump.
# Usage: sh stubs/make-rom.sh OUT.md
set -e
out=${1:?usage: make-rom.sh OUT.md}
head -c 1048576 /dev/zero > "$out"
put() { printf '%s' "$2" | dd of="$out" bs=1 seek=$(($1)) conv=notrunc 2>/dev/null; }
put 0x100 'SEGA MEGA DRIVE (C)TEST 2026.DEC'
put 0x120 "$(printf '%-48s' 'TEST CARTRIDGE')"
put 0x150 "$(printf '%-48s' 'TEST CARTRIDGE')"
put 0x180 'GM 00001234-00'
put 0x200 "$(seq 1 100000)"
