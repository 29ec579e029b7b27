/*
 * Stand-in for StrCmpLogicalW from Windows' shlwapi.dll, for the tests on Linux only.
 * The app on Windows calls the real one. Built by tests/RenameFine.Tests.csproj into the
 * test output as libshlwapi.dll.so, the name .NET probes for "shlwapi.dll" on Linux.
 *
 * Natural order: runs of digits compare as numbers ("img2" before "img10"), other
 * characters compare one by one with letters folded to one case.
 */
#include <stdint.h>

static int is_digit(uint16_t c) { return c >= '0' && c <= '9'; }

static uint16_t fold(uint16_t c) { return c >= 'A' && c <= 'Z' ? (uint16_t)(c - 'A' + 'a') : c; }

int StrCmpLogicalW(const uint16_t *x, const uint16_t *y)
{
    while (*x && *y) {
        if (is_digit(*x) && is_digit(*y)) {
            const uint16_t *xs, *ys;
            while (*x == '0') x++;
            while (*y == '0') y++;
            xs = x;
            ys = y;
            while (is_digit(*x)) x++;
            while (is_digit(*y)) y++;
            /* The longer run without leading zeros is the larger number. */
            if (x - xs != y - ys) return x - xs < y - ys ? -1 : 1;
            for (; xs < x; xs++, ys++) {
                if (*xs != *ys) return *xs < *ys ? -1 : 1;
            }
            continue;
        }
        if (fold(*x) != fold(*y)) return fold(*x) < fold(*y) ? -1 : 1;
        x++;
        y++;
    }
    return *x ? 1 : *y ? -1 : 0;
}
