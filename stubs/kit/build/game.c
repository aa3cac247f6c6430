/* Stand-in for the kit's compiled game library: the game's main, which runs what the
   recompiler made of the cartridge.  It prints the title, serial and checksum taken from the
   ROM and exits with the checksum's low 7 bits, so a caller can see its exit code. */
#include <stdio.h>

extern const char rom_title[], rom_serial[];
unsigned long rom_sum(void);

int main(void)
{
    unsigned long sum = rom_sum();
    printf("game: %s [%s] checksum %lu\n", rom_title, rom_serial, sum);
    return (int)(sum & 0x7F);
}
