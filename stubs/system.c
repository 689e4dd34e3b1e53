/* Stand-in for Windows (only for the Linux/Mono build): kernel32.dll, advapi32.dll,
   wtsapi32.dll, secur32.dll und winhttp.dll. Werte dieses Rechners, eine lokale Sitzung, kein Proxy. */
#define _GNU_SOURCE
#include "stub.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <signal.h>
#include <time.h>
#include <unistd.h>
#include <sys/socket.h>
#include <sys/sysinfo.h>

#define SITZUNG 1                /* die lokale Konsolensitzung */
#define ERROR_NONE_MAPPED 1332

typedef struct {
    DWORD dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* Ein Wert aus /proc/meminfo in Bytes, -1 wenn er fehlt. */
static long long meminfo(const char *name)
{
    char zeile[128];
    long long kb = -1;
    size_t n = strlen(name);
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return -1;
    while (fgets(zeile, sizeof zeile, f))
        if (strncmp(zeile, name, n) == 0 && zeile[n] == ':') { sscanf(zeile + n + 1, "%lld", &kb); break; }
    fclose(f);
    return kb < 0 ? -1 : kb * 1024;
}

EXPORT BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    struct sysinfo s;
    if (!m || m->dwLength != sizeof *m || sysinfo(&s) != 0) { FEHLER(ERROR_INVALID_PARAMETER); return FALSE; }
    uint64_t einheit = s.mem_unit, gesamt = s.totalram * einheit;
    long long frei = meminfo("MemAvailable");
    m->ullTotalPhys = gesamt;
    m->ullAvailPhys = frei >= 0 ? (uint64_t)frei : (s.freeram + s.bufferram) * einheit;
    m->dwMemoryLoad = gesamt ? (DWORD)(100 - m->ullAvailPhys * 100 / gesamt) : 0;
    m->ullTotalPageFile = gesamt + s.totalswap * einheit;
    m->ullAvailPageFile = m->ullAvailPhys + s.freeswap * einheit;
    m->ullTotalVirtual = 0x7FFFFFFE0000ULL;      /* Adressraum eines 64-Bit-Prozesses */
    m->ullAvailVirtual = m->ullTotalVirtual;
    m->ullAvailExtendedVirtual = 0;
    return TRUE;
}

/* Millisekunden seit dem Start, einschließlich Ruhezeiten wie unter Windows. */
EXPORT uint64_t GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

EXPORT BOOL ProcessIdToSessionId(DWORD pid, DWORD *sitzung)
{
    if (!sitzung || (kill((pid_t)pid, 0) != 0 && errno != EPERM)) { FEHLER(ERROR_INVALID_PARAMETER); return FALSE; }
    *sitzung = SITZUNG;
    return TRUE;
}

/* Das Rohr ist unter Mono ein Unix-Socket: der Prozess der Gegenseite. */
EXPORT BOOL GetNamedPipeClientProcessId(void *rohr, DWORD *pid)
{
    struct ucred c;
    socklen_t n = sizeof c;
    if (!pid || getsockopt((int)(intptr_t)rohr, SOL_SOCKET, SO_PEERCRED, &c, &n) != 0) {
        FEHLER(ERROR_INVALID_HANDLE);
        return FALSE;
    }
    *pid = (DWORD)c.pid;
    return TRUE;
}

EXPORT void *GlobalFree(void *p) { free(p); return NULL; }
EXPORT void *LocalFree(void *p) { free(p); return NULL; }

/* TokenElevationType (18) und TokenElevation (20) nach der Kennung des Prozesses. */
EXPORT BOOL GetTokenInformation(void *token, int klasse, void *info, DWORD laenge, DWORD *noetig)
{
    (void)token;
    if (klasse != 18 && klasse != 20) { FEHLER(ERROR_INVALID_PARAMETER); return FALSE; }
    if (noetig) *noetig = 4;
    if (!info || laenge < 4) { FEHLER(ERROR_INSUFFICIENT_BUFFER); return FALSE; }
    int erhoeht = geteuid() == 0;
    *(DWORD *)info = klasse == 18 ? (erhoeht ? 2 : 1) : erhoeht;   /* Full : Default */
    return TRUE;
}

/* WTS_SESSION_INFOA: Sitzung 0 (Dienste, getrennt) und die aktive Konsolensitzung. */
typedef struct { DWORD SessionId; char *WinStationName; int State; } WTS_SESSION_INFO;

EXPORT BOOL WTSEnumerateSessions(void *server, DWORD reserviert, DWORD version, WTS_SESSION_INFO **info, DWORD *anzahl)
{
    if (server || reserviert != 0 || version != 1 || !info || !anzahl) { FEHLER(ERROR_INVALID_PARAMETER); return FALSE; }
    WTS_SESSION_INFO *s = calloc(1, 2 * sizeof *s + 20);
    char *namen = (char *)(s + 2);
    strcpy(namen, "Services");
    strcpy(namen + 9, "Console");
    s[0].SessionId = 0; s[0].WinStationName = namen; s[0].State = 4;          /* WTSDisconnected */
    s[1].SessionId = SITZUNG; s[1].WinStationName = namen + 9; s[1].State = 0; /* WTSActive */
    *info = s;
    *anzahl = 2;
    return TRUE;
}

EXPORT void WTSFreeMemory(void *p) { free(p); }

/* Die lokale Konsolensitzung: kein Clientname, keine Clientadresse, Protokoll 0 (Konsole). */
EXPORT BOOL WTSQuerySessionInformationW(void *server, DWORD sitzung, int klasse, void **puffer, DWORD *bytes)
{
    if (server || (sitzung != (DWORD)-1 && sitzung != SITZUNG) || !puffer || !bytes
        || (klasse != 10 && klasse != 14 && klasse != 16)) { FEHLER(ERROR_INVALID_PARAMETER); return FALSE; }
    /* WTSClientName: leerer Text; WTSClientAddress: AF_UNSPEC; WTSClientProtocolType: 0 */
    *bytes = klasse == 10 ? 2 : klasse == 14 ? 24 : 2;
    *puffer = calloc(1, 24);
    return TRUE;
}

/* Lokales Konto: kein UPN. */
EXPORT BOOL GetUserNameExW(int format, WCHAR *name, DWORD *laenge)
{
    (void)format; (void)name; (void)laenge;
    FEHLER(ERROR_NONE_MAPPED);
    return FALSE;
}

typedef struct { DWORD dwAccessType; WCHAR *lpszProxy, *lpszProxyBypass; } WINHTTP_PROXY_INFO;

EXPORT BOOL WinHttpGetDefaultProxyConfiguration(WINHTTP_PROXY_INFO *i)
{
    if (!i) { FEHLER(ERROR_INVALID_PARAMETER); return FALSE; }
    i->dwAccessType = 1;                               /* WINHTTP_ACCESS_TYPE_NO_PROXY */
    i->lpszProxy = i->lpszProxyBypass = NULL;
    return TRUE;
}
