/* Stand-in for Windows (only for the Linux/Mono build): setupapi.dll and cfgmgr32.dll.
   Es gibt genau ein Gerät, einen HID-Touchscreen; ein- und ausgeschaltet wird er über
   DIF_PROPERTYCHANGE, sein Zustand steht in der Zustandsdatei (zustand.c). */
#include "stub.h"
#include <stdlib.h>
#include <string.h>

#define DIGCF_ALLCLASSES 0x4
#define DIF_PROPERTYCHANGE 0x12
#define DICS_ENABLE 1
#define DICS_DISABLE 2
#define DICS_FLAG_GLOBAL 1
#define DICS_FLAG_CONFIGSPECIFIC 2
#define REG_SZ 1
#define REG_MULTI_SZ 7
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_INVALID_FLAGS 1004
#define ERROR_NO_CLASSINSTALL_PARAMS 0xE0000215u
#define DN_DRIVER_LOADED 0x2
#define DN_STARTED 0x8
#define DN_DISABLEABLE 0x2000
#define DN_HAS_PROBLEM 0x400
#define DN_NT_ENUMERATOR 0x800000
#define DN_NT_DRIVER 0x1000000
#define CM_PROB_DISABLED 0x16
#define CR_INVALID_POINTER 3
#define CR_INVALID_DEVNODE 5
#define KNOTEN 1                 /* DevInst des Touchscreens */

static const char HIDCLASS[] = "745a17a0-74d3-11d0-b6fe-00a0c90f57da";
static const GUID HIDCLASS_GUID = { 0x745a17a0, 0x74d3, 0x11d0, { 0xb6, 0xfe, 0x00, 0xa0, 0xc9, 0x0f, 0x57, 0xda } };
/* Mehrteilige Texte: durch \n getrennt, beim Ausgeben zu \0 */
static const char KENNUNGEN[] = "HID\\VID_04F3&PID_2A1C&REV_0001&Col01\nHID\\VID_04F3&PID_2A1C&Col01\n"
    "HID\\VID_04F3&UP:000D_U:0004\nHID_DEVICE_UP:000D_U:0004\nHID_DEVICE\n";
static const char NAME[] = "HID-konformer Touchscreen";
static const char INSTANZ[] = "HID\\VID_04F3&PID_2A1C&COL01\\5&2B4F7A1C&0&0000";

typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize, InstallFunction, StateChange, Scope, HwProfile; } SP_PROPCHANGE_PARAMS;
typedef struct { int anzahl; int hat; SP_PROPCHANGE_PARAMS p; } Liste;

int touch_an(void)
{
    return !zustand_lies("touch.aus.global", 0) && !zustand_lies("touch.aus.profil", 0);
}

static void *liste(int anzahl)
{
    Liste *l = calloc(1, sizeof *l);
    l->anzahl = anzahl;
    return l;
}

EXPORT void *SetupDiGetClassDevsW(const GUID *klasse, const WCHAR *enumerator, void *hwnd, DWORD flags)
{
    (void)enumerator; (void)hwnd;
    if (!klasse && !(flags & DIGCF_ALLCLASSES)) {
        FEHLER(ERROR_INVALID_PARAMETER);
        return (void *)-1;
    }
    return liste((flags & DIGCF_ALLCLASSES) || guid_gleich(klasse, HIDCLASS) ? 1 : 0);
}

EXPORT void *SetupDiGetClassDevs(const GUID *klasse, const WCHAR *enumerator, void *hwnd, DWORD flags)
{
    return SetupDiGetClassDevsW(klasse, enumerator, hwnd, flags);
}

/* Prüft Liste und Gerätedaten wie SetupAPI: falsche Größe, fremdes Gerät. */
static Liste *pruefe(void *set, SP_DEVINFO_DATA *d)
{
    Liste *l = set;
    if (!l || set == (void *)-1) { FEHLER(ERROR_INVALID_HANDLE); return NULL; }
    if (!d || d->cbSize != sizeof *d) { FEHLER(ERROR_INVALID_USER_BUFFER); return NULL; }
    if (d->DevInst != KNOTEN || l->anzahl == 0) { FEHLER(ERROR_INVALID_PARAMETER); return NULL; }
    return l;
}

EXPORT BOOL SetupDiEnumDeviceInfo(void *set, DWORD index, SP_DEVINFO_DATA *d)
{
    Liste *l = set;
    if (!l || set == (void *)-1) { FEHLER(ERROR_INVALID_HANDLE); return FALSE; }
    if (!d || d->cbSize != sizeof *d) { FEHLER(ERROR_INVALID_USER_BUFFER); return FALSE; }
    if (index >= (DWORD)l->anzahl) { FEHLER(ERROR_NO_MORE_ITEMS); return FALSE; }
    d->ClassGuid = HIDCLASS_GUID;
    d->DevInst = KNOTEN;
    d->Reserved = 0;
    return TRUE;
}

/* Schreibt Text (ASCII) als UTF-16 ohne Abschluss; \n wird zu \0. Rückgabe: Zeichen. */
static size_t utf16(WCHAR *ziel, size_t platz, const char *text)
{
    size_t n = strlen(text);
    for (size_t i = 0; ziel && i < n && i < platz; i++) ziel[i] = text[i] == '\n' ? 0 : (unsigned char)text[i];
    return n;
}

EXPORT BOOL SetupDiGetDeviceRegistryProperty(void *set, SP_DEVINFO_DATA *d, DWORD prop, DWORD *typ,
                                             uint8_t *puffer, DWORD groesse, DWORD *noetig)
{
    const char *text;
    if (!pruefe(set, d)) return FALSE;
    switch (prop) {
    case 0x0: case 0xC: text = NAME; break;          /* SPDRP_DEVICEDESC, SPDRP_FRIENDLYNAME */
    case 0x1: text = KENNUNGEN; break;               /* SPDRP_HARDWAREID */
    case 0x7: text = "HIDClass"; break;              /* SPDRP_CLASS */
    case 0x8: text = "{745a17a0-74d3-11d0-b6fe-00a0c90f57da}"; break;   /* SPDRP_CLASSGUID */
    default: FEHLER(ERROR_INVALID_DATA); return FALSE;                  /* Eigenschaft fehlt */
    }
    int mehrteilig = prop == 0x1;
    DWORD bytes = (DWORD)(strlen(text) + 1) * 2;    /* mit Abschluss, mehrteilig mit doppeltem */
    if (typ) *typ = mehrteilig ? REG_MULTI_SZ : REG_SZ;
    if (noetig) *noetig = bytes;
    if (!puffer || groesse < bytes) { FEHLER(ERROR_INSUFFICIENT_BUFFER); return FALSE; }
    size_t n = utf16((WCHAR *)puffer, groesse / 2, text);
    ((WCHAR *)puffer)[n] = 0;
    return TRUE;
}

EXPORT BOOL SetupDiGetDeviceInstanceId(void *set, SP_DEVINFO_DATA *d, WCHAR *kennung, DWORD groesse, DWORD *noetig)
{
    if (!pruefe(set, d)) return FALSE;
    DWORD n = sizeof INSTANZ;                          /* Zeichen mit Abschluss */
    if (noetig) *noetig = n;
    if (!kennung || groesse < n) { FEHLER(ERROR_INSUFFICIENT_BUFFER); return FALSE; }
    kennung[utf16(kennung, groesse, INSTANZ)] = 0;
    return TRUE;
}

EXPORT BOOL SetupDiSetClassInstallParams(void *set, SP_DEVINFO_DATA *d, const SP_PROPCHANGE_PARAMS *p, DWORD groesse)
{
    Liste *l = pruefe(set, d);
    if (!l) return FALSE;
    if (!p) { l->hat = 0; return TRUE; }
    if (p->cbSize != 8 || p->InstallFunction != DIF_PROPERTYCHANGE || groesse != sizeof *p) {
        FEHLER(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    l->p = *p;
    l->hat = 1;
    return TRUE;
}

EXPORT BOOL SetupDiCallClassInstaller(DWORD funktion, void *set, SP_DEVINFO_DATA *d)
{
    Liste *l = pruefe(set, d);
    if (!l) return FALSE;
    if (funktion != DIF_PROPERTYCHANGE || !l->hat) { FEHLER(ERROR_NO_CLASSINSTALL_PARAMS); return FALSE; }
    if (l->p.StateChange != DICS_ENABLE && l->p.StateChange != DICS_DISABLE) { FEHLER(ERROR_INVALID_PARAMETER); return FALSE; }
    if (l->p.Scope != DICS_FLAG_GLOBAL && l->p.Scope != DICS_FLAG_CONFIGSPECIFIC) { FEHLER(ERROR_INVALID_FLAGS); return FALSE; }
    zustand_schreibe(l->p.Scope == DICS_FLAG_GLOBAL ? "touch.aus.global" : "touch.aus.profil",
                     l->p.StateChange == DICS_DISABLE);
    return TRUE;
}

/* SP_DEVINSTALL_PARAMS_W: kein Neustart nötig, die Flags bleiben leer. */
EXPORT BOOL SetupDiGetDeviceInstallParams(void *set, SP_DEVINFO_DATA *d, uint32_t *p)
{
    if (!pruefe(set, d)) return FALSE;
    if (!p) { FEHLER(ERROR_INVALID_PARAMETER); return FALSE; }
    p[1] = p[2] = 0;
    return TRUE;
}

EXPORT BOOL SetupDiDestroyDeviceInfoList(void *set)
{
    if (!set || set == (void *)-1) { FEHLER(ERROR_INVALID_HANDLE); return FALSE; }
    free(set);
    return TRUE;
}

EXPORT DWORD CM_Get_DevNode_Status(DWORD *status, DWORD *problem, DWORD knoten, DWORD flags)
{
    (void)flags;
    if (!status || !problem) return CR_INVALID_POINTER;
    if (knoten != KNOTEN) return CR_INVALID_DEVNODE;
    *status = DN_DISABLEABLE | DN_NT_ENUMERATOR | DN_NT_DRIVER;
    *problem = 0;
    if (touch_an()) *status |= DN_DRIVER_LOADED | DN_STARTED;
    else { *status |= DN_HAS_PROBLEM; *problem = CM_PROB_DISABLED; }
    return 0;
}
