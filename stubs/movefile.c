/*
 * Stand-in for one Windows call, kernel32's MoveFileExW, for running the uninstaller under Mono,
 * where no kernel32 exists; load it with LD_PRELOAD. With a null target and flag 4
 * (MOVEFILE_DELAY_UNTIL_REBOOT) it appends the path, as UTF-8, one a line, to the list of paths
 * scheduled for removal at restart, the file pending-removals.txt in the working folder, and
 * returns TRUE, as Windows does. Every other call returns FALSE. No restart is simulated.
 */
#include <stdio.h>
#include <stdint.h>

static void put(FILE *f, const uint16_t *s)
{
  for (; *s; s++) {
    uint32_t c = *s;
    if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
    if (c < 0x80) fputc(c, f);
    else if (c < 0x800) { fputc(0xC0 | c >> 6, f); fputc(0x80 | (c & 63), f); }
    else if (c < 0x10000) { fputc(0xE0 | c >> 12, f); fputc(0x80 | (c >> 6 & 63), f); fputc(0x80 | (c & 63), f); }
    else { fputc(0xF0 | c >> 18, f); fputc(0x80 | (c >> 12 & 63), f); fputc(0x80 | (c >> 6 & 63), f); fputc(0x80 | (c & 63), f); }
  }
}

int MoveFileExW(const uint16_t *from, const uint16_t *to, uint32_t flags)
{
  if (from == NULL || to != NULL || flags != 4) return 0;
  FILE *f = fopen("pending-removals.txt", "a");
  if (f == NULL) return 0;
  put(f, from); fputc('\n', f);
  return fclose(f) == 0;
}
