/* Stand-in for Windows (only for the Linux/Mono build): user32.dll, shell32.dll und dwmapi.dll.
   Mauszeiger und Bildschirmgröße kommen vom X-Server ($DISPLAY), sonst gibt es kein Fenstersystem. */
#include "stub.h"
#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>

#define S_OK 0
#define E_FAIL 0x80004005u
#define E_INVALIDARG 0x80070057u
#define E_HANDLE 0x80070006u

typedef struct { int x, y; } POINT;
typedef struct { int l, t, r, b; } RECT;

/* libX11 wird erst bei Bedarf geladen; ohne X-Server bleibt die Anzeige leer.
   Die eigene Verbindung wird nur unter der Sperre benutzt. */
static pthread_mutex_t sperre = PTHREAD_MUTEX_INITIALIZER;
static void *anzeige;
static void *(*x_open)(const char *);
static unsigned long (*x_wurzel)(void *);
static int (*x_zeiger)(void *, unsigned long, unsigned long *, unsigned long *, int *, int *, int *, int *, unsigned *);
static int (*x_breite)(void *, int), (*x_hoehe)(void *, int);

static void *x11(void)
{
    static int versucht;
    void *lib;
    if (versucht++) return anzeige;
    if (!(lib = dlopen("libX11.so.6", RTLD_NOW))) return NULL;
    x_open = (void *(*)(const char *))dlsym(lib, "XOpenDisplay");
    x_wurzel = (unsigned long (*)(void *))dlsym(lib, "XDefaultRootWindow");
    x_zeiger = (int (*)(void *, unsigned long, unsigned long *, unsigned long *, int *, int *, int *, int *, unsigned *))dlsym(lib, "XQueryPointer");
    x_breite = (int (*)(void *, int))dlsym(lib, "XDisplayWidth");
    x_hoehe = (int (*)(void *, int))dlsym(lib, "XDisplayHeight");
    if (x_open && x_wurzel && x_zeiger && x_breite && x_hoehe) anzeige = x_open(NULL);
    return anzeige;
}

static int bildschirm(int hoehe)
{
    pthread_mutex_lock(&sperre);
    int n = !x11() ? 0 : hoehe ? x_hoehe(anzeige, 0) : x_breite(anzeige, 0);
    pthread_mutex_unlock(&sperre);
    return n;
}

EXPORT int GetSystemMetrics(int n)
{
    switch (n) {
    case 0: case 78: return bildschirm(0);                      /* SM_CXSCREEN, SM_CXVIRTUALSCREEN */
    case 1: case 79: return bildschirm(1);                      /* SM_CYSCREEN, SM_CYVIRTUALSCREEN */
    case 11: case 12: case 13: case 14: return 32;              /* Symbol, Mauszeiger */
    case 19: return 1;                                          /* SM_MOUSEPRESENT */
    case 43: return 3;                                          /* SM_CMOUSEBUTTONS */
    case 49: case 50: return 16;                                /* SM_CXSMICON, SM_CYSMICON */
    case 80: return 1;                                          /* SM_CMONITORS */
    case 94: return touch_an() ? 0xC1 : 0;                      /* SM_DIGITIZER: bereit, eingebaut, mehrfach */
    case 95: return touch_an() ? 10 : 0;                        /* SM_MAXIMUMTOUCHES */
    }
    return 0;
}

EXPORT BOOL GetCursorPos(POINT *p)
{
    unsigned long w, k;
    int x, y, fx, fy;
    unsigned maske;
    pthread_mutex_lock(&sperre);
    int ok = p && x11() && x_zeiger(anzeige, x_wurzel(anzeige), &w, &k, &x, &y, &fx, &fy, &maske);
    pthread_mutex_unlock(&sperre);
    if (!ok) {
        FEHLER(ERROR_ACCESS_DENIED);                            /* wie auf einem nicht sichtbaren Desktop */
        return FALSE;
    }
    p->x = x;
    p->y = y;
    return TRUE;
}

/* SPI_GETMESSAGEDURATION: Windows' Vorgabe 5 Sekunden */
EXPORT BOOL SystemParametersInfo(int aktion, int param, int *wert, int winini)
{
    (void)param; (void)winini;
    if (aktion != 0x2016 || !wert) { FEHLER(ERROR_INVALID_PARAMETER); return FALSE; }
    *wert = 5;
    return TRUE;
}

/* Eine feste Kennung je Name (ohne Groß/Klein) im Bereich 0xC000–0xFFFF */
EXPORT DWORD RegisterWindowMessage(const WCHAR *name)
{
    uint32_t h = 2166136261u;
    if (!name || !*name) { FEHLER(ERROR_INVALID_PARAMETER); return 0; }
    for (; *name; name++) h = (h ^ (*name >= 'a' && *name <= 'z' ? *name - 32 : *name)) * 16777619u;
    return 0xC000 + h % 0x4000;
}

/* Die Fenster gehören Monos Fenstersystem; der Stellvertreter kennt sie nicht. */
EXPORT BOOL SetForegroundWindow(void *h) { return h != NULL; }
EXPORT BOOL PostMessage(void *h, DWORD msg, void *w, void *l)
{
    (void)h; (void)msg; (void)w; (void)l;
    FEHLER(ERROR_INVALID_WINDOW_HANDLE);
    return FALSE;
}
EXPORT BOOL GetWindowRect(void *h, RECT *r)
{
    (void)h; (void)r;
    FEHLER(ERROR_INVALID_WINDOW_HANDLE);
    return FALSE;
}
EXPORT BOOL PrintWindow(void *h, void *dc, int flags) { (void)h; (void)dc; (void)flags; return FALSE; }
EXPORT BOOL RegisterHotKey(void *h, int id, DWORD modifier, DWORD taste) { (void)h; (void)id; (void)modifier; (void)taste; return TRUE; }
EXPORT BOOL UnregisterHotKey(void *h, int id) { (void)h; (void)id; return TRUE; }
EXPORT BOOL DestroyIcon(void *h) { return h != NULL; }

/* Meldungen über Energieeinstellungen: angemeldet, aber es wird nie etwas gemeldet. */
EXPORT void *RegisterPowerSettingNotification(void *empfaenger, const GUID *einstellung, DWORD flags)
{
    (void)flags;
    if (!empfaenger || !einstellung) { FEHLER(ERROR_INVALID_PARAMETER); return NULL; }
    return malloc(1);
}
EXPORT BOOL UnregisterPowerSettingNotification(void *h)
{
    if (!h) { FEHLER(ERROR_INVALID_HANDLE); return FALSE; }
    free(h);
    return TRUE;
}

/* shell32: das Symbol im Infobereich wird angenommen, seine Lage ist unbekannt. */
EXPORT BOOL Shell_NotifyIcon(DWORD nachricht, void *daten) { (void)nachricht; return daten != NULL; }
EXPORT uint32_t Shell_NotifyIconGetRect(const void *kennung, RECT *r) { (void)kennung; (void)r; return E_FAIL; }
EXPORT uint32_t SHQueryUserNotificationState(int *zustand)
{
    if (!zustand) return E_INVALIDARG;
    *zustand = zustand_lies("praesentation", 0) ? 4 : 5;        /* QUNS_PRESENTATION_MODE, sonst QUNS_ACCEPTS_NOTIFICATIONS */
    return S_OK;
}

/* dwmapi: Ecken und Rahmenfarbe (Windows 11) werden angenommen. */
EXPORT uint32_t DwmSetWindowAttribute(void *h, int attr, const void *wert, DWORD laenge)
{
    if (!h || !wert || (attr != 33 && attr != 34) || laenge != 4) return E_INVALIDARG;
    return S_OK;
}
EXPORT uint32_t DwmGetWindowAttribute(void *h, int attr, void *wert, DWORD laenge)
{
    (void)attr; (void)wert; (void)laenge;
    return h ? E_HANDLE : E_INVALIDARG;
}
