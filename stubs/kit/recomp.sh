#!/bin/sh
# Stand-in for the kit's recompiler: reads the cartridge and writes the C sources that kit.json
# lists into the stage folder, from the ROM's header (title, serial) and its checksum.
# Usage: recomp.sh ROM STAGE
set -e
PATH=/usr/bin:/bin   # the launcher hands on a Windows-style PATH
rom=$1 stage=$2
field() { dd if="$rom" bs=1 skip=$(($1)) count=$2 2>/dev/null | tr -cd ' -~' | tr -d '"\\' | sed 's/ *$//'; }
printf 'const char rom_title[] = "%s";\nconst char rom_serial[] = "%s";\n' \
    "$(field 0x150 48)" "$(field 0x180 14)" > "$stage/rom_data.c"
printf 'unsigned long rom_sum(void) { return %sUL; }\n' "$(cksum < "$rom" | cut -d' ' -f1)" > "$stage/rom_code.c"
echo "recompiled $rom"
