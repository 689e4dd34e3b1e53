/* Stand-in for Windows (only for the Linux/Mono build): the state file shared by all processes.
   Datei: $WINTORRAVO_STUB_ZUSTAND, sonst /tmp/wintorravo-stub-zustand; Zeilen "schluessel wert". */
#include "stub.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <fcntl.h>
#include <unistd.h>
#include <sys/file.h>

#define ANZAHL 32
struct eintrag { char schluessel[64]; long wert; };

static const char *pfad(void)
{
    const char *p = getenv("WINTORRAVO_STUB_ZUSTAND");
    return p && *p ? p : "/tmp/wintorravo-stub-zustand";
}

/* Öffnet und sperrt die Datei, liest alle Einträge; Rückgabe: Dateinummer. */
static int oeffne(struct eintrag *e, int *n, int sperre)
{
    char zeile[128];
    int fd = open(pfad(), O_RDWR | O_CREAT, 0666);
    *n = 0;
    if (fd < 0) return -1;
    flock(fd, sperre);
    FILE *f = fdopen(dup(fd), "r");
    if (f) {
        while (*n < ANZAHL && fgets(zeile, sizeof zeile, f))
            if (sscanf(zeile, "%63s %ld", e[*n].schluessel, &e[*n].wert) == 2) (*n)++;
        fclose(f);
    }
    return fd;
}

long zustand_lies(const char *schluessel, long vorgabe)
{
    struct eintrag e[ANZAHL];
    int n, fd = oeffne(e, &n, LOCK_SH);
    for (int i = 0; i < n; i++)
        if (strcmp(e[i].schluessel, schluessel) == 0) vorgabe = e[i].wert;
    if (fd >= 0) close(fd);
    return vorgabe;
}

void zustand_schreibe(const char *schluessel, long wert)
{
    struct eintrag e[ANZAHL];
    char text[ANZAHL * 96];
    size_t laenge = 0;
    int i, n, fd = oeffne(e, &n, LOCK_EX);
    if (fd < 0) return;
    for (i = 0; i < n && strcmp(e[i].schluessel, schluessel) != 0; i++) ;
    if (i == n && n < ANZAHL) snprintf(e[n++].schluessel, 64, "%s", schluessel);
    if (i < n) e[i].wert = wert;
    for (i = 0; i < n; i++)
        laenge += snprintf(text + laenge, sizeof text - laenge, "%s %ld\n", e[i].schluessel, e[i].wert);
    if (ftruncate(fd, 0) == 0 && pwrite(fd, text, laenge, 0) < 0) perror(pfad());
    close(fd);
}

void guid_text(const GUID *g, char *t)
{
    sprintf(t, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->d1, g->d2, g->d3,
            g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
}

int guid_gleich(const GUID *g, const char *text)
{
    char t[40];
    if (!g) return 0;
    guid_text(g, t);
    return strcasecmp(t, text) == 0;
}
