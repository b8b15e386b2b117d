/*
 * Stand-in for the Windows user32.dll MessageBoxW that the uninstaller calls through P/Invoke
 * (004_BRANERELInstall/src/UninstallCommand.cs), for running the panel on Linux (Windows is its
 * host). .NET loads this library as libuser32.dll.so for [DllImport("user32.dll")].
 *
 * The caption and text go to the terminal (stderr); the answer is read from stdin when it is a
 * terminal. Otherwise the answer is the one that loses nothing: OK for OK/Cancel (the uninstall
 * was asked for on the command line) and No for Yes/No ("Non" keeps the panel's data).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define MB_OK 0x0
#define MB_OKCANCEL 0x1
#define MB_YESNO 0x4
#define MB_TYPEMASK 0xF
#define IDOK 1
#define IDCANCEL 2
#define IDYES 6
#define IDNO 7

/* Writes a UTF-16 string (CharSet.Unicode) to f as UTF-8. */
static void put_utf16(FILE *f, const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c <= 0xDBFF && s[1] >= 0xDC00 && s[1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        } else if (c >= 0xD800 && c <= 0xDFFF)
            c = 0xFFFD;
        if (c < 0x80) fputc((int)c, f);
        else if (c < 0x800) { fputc(0xC0 | c >> 6, f); fputc(0x80 | (c & 0x3F), f); }
        else if (c < 0x10000) {
            fputc(0xE0 | c >> 12, f); fputc(0x80 | (c >> 6 & 0x3F), f); fputc(0x80 | (c & 0x3F), f);
        } else {
            fputc(0xF0 | c >> 18, f); fputc(0x80 | (c >> 12 & 0x3F), f);
            fputc(0x80 | (c >> 6 & 0x3F), f); fputc(0x80 | (c & 0x3F), f);
        }
    }
}

/* int MessageBoxW(nint hWnd, string text, string caption, uint type) */
__attribute__((visibility("default")))
int MessageBoxW(void *hWnd, const uint16_t *text, const uint16_t *caption, uint32_t type)
{
    (void)hWnd;
    unsigned buttons = type & MB_TYPEMASK;
    int yes = buttons == MB_YESNO ? IDYES : IDOK;
    int no = buttons == MB_YESNO ? IDNO : IDCANCEL;
    int fallback = buttons == MB_OKCANCEL ? IDOK : buttons == MB_YESNO ? IDNO : IDOK;

    fputs("\n== ", stderr);
    put_utf16(stderr, caption);
    fputs(" ==\n", stderr);
    put_utf16(stderr, text);
    fputc('\n', stderr);

    if (buttons != MB_OKCANCEL && buttons != MB_YESNO) {
        fflush(stderr);
        return IDOK;
    }
    if (!isatty(STDIN_FILENO)) {
        fprintf(stderr, "(pas de terminal : réponse « %s »)\n",
                fallback == IDOK ? "OK" : fallback == IDYES ? "Oui" : "Non");
        return fallback;
    }
    for (;;) {
        fputs(buttons == MB_YESNO ? "[o = Oui / n = Non] " : "[o = OK / n = Annuler] ", stderr);
        fflush(stderr);
        char line[64];
        if (!fgets(line, sizeof line, stdin)) return fallback;
        switch (line[0]) {
        case 'o': case 'O': case 'y': case 'Y': return yes;
        case 'n': case 'N': return no;
        }
    }
}
