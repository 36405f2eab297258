/* Stand-in for Windows' kernel32 GetACP, which is not here: loaded with LD_PRELOAD, so Mono's
   kernel32.dll import finds it in the process. It gives the ANSI code page that fits the codeset
   of the process's locale (LC_ALL, else LC_CTYPE, else LANG), e.g. ko_KR.EUC-KR gives 949. */
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static const struct { const char *set; unsigned cp; } pages[] = {
    { "EUC-KR", 949 }, { "EUCKR", 949 }, { "CP949", 949 }, { "UHC", 949 },
    { "UTF-8", 65001 }, { "UTF8", 65001 },
    { "EUC-JP", 932 }, { "EUCJP", 932 }, { "SJIS", 932 }, { "SHIFT_JIS", 932 }, { "CP932", 932 },
    { "GB2312", 936 }, { "GBK", 936 }, { "GB18030", 936 }, { "CP936", 936 },
    { "BIG5", 950 }, { "BIG5-HKSCS", 950 }, { "CP950", 950 },
    { "ISO-8859-1", 1252 }, { "ISO8859-1", 1252 }, { "ISO-8859-15", 1252 }, { "ISO8859-15", 1252 }, { "CP1252", 1252 },
};

unsigned int GetACP(void)
{
    const char *names[] = { "LC_ALL", "LC_CTYPE", "LANG" };
    const char *loc = NULL;
    for (int i = 0; i < 3 && !loc; i++) { loc = getenv(names[i]); if (loc && !*loc) loc = NULL; }
    const char *dot = loc ? strchr(loc, '.') : NULL;
    if (!dot) return 20127;                     /* C, POSIX or no codeset: US-ASCII */
    char set[32]; size_t n = strcspn(dot + 1, "@");
    if (n >= sizeof set) n = sizeof set - 1;
    memcpy(set, dot + 1, n); set[n] = 0;
    for (size_t i = 0; i < sizeof pages / sizeof pages[0]; i++)
        if (!strcasecmp(set, pages[i].set)) return pages[i].cp;
    return 20127;
}
