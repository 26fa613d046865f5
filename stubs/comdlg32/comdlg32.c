/* Stand-in for the Windows file dialog (comdlg32.dll's GetOpenFileNameW) and user32.dll's
 * GetActiveWindow, for a machine without them. The dialog prints its title and reads one line
 * from standard input, a byte at a time so that nothing after that line is taken: the line is
 * the chosen path, and an empty line (or the end of the input) is Cancel. Built by the project
 * into both comdlg32.dll and user32.dll beside the program. */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

typedef uint16_t wchar16;

/* OPENFILENAMEW, laid out as FileBrowser.OpenFileName marshals it. */
typedef struct {
    int32_t lStructSize;
    void *hwndOwner, *hInstance;
    const wchar16 *lpstrFilter;
    wchar16 *lpstrCustomFilter;
    int32_t nMaxCustFilter, nFilterIndex;
    wchar16 *lpstrFile;
    int32_t nMaxFile;
    wchar16 *lpstrFileTitle;
    int32_t nMaxFileTitle;
    const wchar16 *lpstrInitialDir, *lpstrTitle;
    int32_t Flags;
    int16_t nFileOffset, nFileExtension;
    const wchar16 *lpstrDefExt;
    intptr_t lCustData;
    void *lpfnHook;
    const wchar16 *lpTemplateName;
    void *pvReserved;
    int32_t dwReserved, FlagsEx;
} OPENFILENAMEW;

static void put_utf8(uint32_t c)
{
    if (c < 0x80) putchar((int)c);
    else if (c < 0x800) { putchar(0xC0 | (c >> 6)); putchar(0x80 | (c & 0x3F)); }
    else if (c < 0x10000) { putchar(0xE0 | (c >> 12)); putchar(0x80 | ((c >> 6) & 0x3F)); putchar(0x80 | (c & 0x3F)); }
    else { putchar(0xF0 | (c >> 18)); putchar(0x80 | ((c >> 12) & 0x3F)); putchar(0x80 | ((c >> 6) & 0x3F)); putchar(0x80 | (c & 0x3F)); }
}

int32_t GetOpenFileNameW(OPENFILENAMEW *ofn)
{
    const wchar16 *t = ofn->lpstrTitle;
    for (; t && *t; t++) {
        uint32_t c = *t;
        if (c >= 0xD800 && c < 0xDC00 && t[1] >= 0xDC00 && t[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (t[1] - 0xDC00); t++; }
        put_utf8(c);
    }
    fputs(" (type a path, or an empty line to cancel)\n", stdout);
    fflush(stdout);

    unsigned char line[4096];
    size_t n = 0;
    unsigned char b;
    while (read(0, &b, 1) == 1 && b != '\n')
        if (n < sizeof line) line[n++] = b;
    if (n > 0 && line[n - 1] == '\r') n--;
    if (n == 0) return 0;

    /* UTF-8 to UTF-16, within nMaxFile characters including the terminating zero. */
    int32_t out = 0;
    for (size_t i = 0; i < n;) {
        uint32_t c = line[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        if (i + extra >= n) return 0;
        for (int k = 1; k <= extra; k++) c = (c << 6) | (line[i + k] & 0x3F);
        i += extra + 1;
        if (c >= 0x10000) {
            if (out + 2 >= ofn->nMaxFile) return 0;
            c -= 0x10000;
            ofn->lpstrFile[out++] = (wchar16)(0xD800 + (c >> 10));
            ofn->lpstrFile[out++] = (wchar16)(0xDC00 + (c & 0x3FF));
        } else {
            if (out + 1 >= ofn->nMaxFile) return 0;
            ofn->lpstrFile[out++] = (wchar16)c;
        }
    }
    ofn->lpstrFile[out] = 0;
    return 1;
}

void *GetActiveWindow(void)
{
    return 0;
}
