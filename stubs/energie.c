/* Stand-in for Windows (only for the Linux/Mono build): powrprof.dll und GetSystemPowerStatus.
   Ein Laptop am Netzteil mit einem Energieschema, dessen geschriebene Werte in der
   Zustandsdatei (zustand.c) bleiben. */
#include "stub.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SCHEMA "381b4222-f694-41f0-9685-ff5bb260df2e"

static const struct { const char *gruppe, *einstellung, *name; long ac, dc; } WERTE[] = {
    { "4f971e89-eebd-4455-a8de-9e59040e7347", "5ca83367-6e45-459f-a27b-476b1d01c936", "deckel", 1, 1 },      /* Zuklappen: Energie sparen */
    { "238c9fa8-0aad-41ed-83f4-97be242c8f20", "29f6c1db-86da-48c5-9fdb-f2b67b1f44da", "standby", 1800, 900 }, /* Standby nach Sekunden */
};

typedef struct {
    BOOLEAN ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
    DWORD BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

EXPORT BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS *s)
{
    if (!s) { FEHLER(ERROR_INVALID_PARAMETER); return FALSE; }
    s->ACLineStatus = 1;
    s->BatteryFlag = 1 | 8;                          /* hoch, lädt */
    s->BatteryLifePercent = 80;
    s->SystemStatusFlag = 0;
    s->BatteryLifeTime = s->BatteryFullLifeTime = 0xFFFFFFFF;   /* am Netzteil unbekannt */
    return TRUE;
}

EXPORT DWORD PowerGetActiveScheme(void *wurzel, GUID **aktiv)
{
    (void)wurzel;
    if (!aktiv) return ERROR_INVALID_PARAMETER;
    GUID *g = malloc(sizeof *g);                     /* frei mit LocalFree */
    unsigned d4[8];
    sscanf(SCHEMA, "%8x-%4hx-%4hx-%2x%2x-%2x%2x%2x%2x%2x%2x", &g->d1, &g->d2, &g->d3,
           &d4[0], &d4[1], &d4[2], &d4[3], &d4[4], &d4[5], &d4[6], &d4[7]);
    for (int i = 0; i < 8; i++) g->d4[i] = (uint8_t)d4[i];
    *aktiv = g;
    return 0;
}

EXPORT DWORD PowerSetActiveScheme(void *wurzel, const GUID *schema)
{
    (void)wurzel;
    return guid_gleich(schema, SCHEMA) ? 0 : ERROR_FILE_NOT_FOUND;
}

/* Schlüssel in der Zustandsdatei, z. B. "deckel.ac"; -1 für unbekannte Werte. */
static int wert(const GUID *schema, const GUID *gruppe, const GUID *einstellung, int ac, char *schluessel)
{
    if (!guid_gleich(schema, SCHEMA)) return -1;
    for (int i = 0; i < (int)(sizeof WERTE / sizeof WERTE[0]); i++)
        if (guid_gleich(gruppe, WERTE[i].gruppe) && guid_gleich(einstellung, WERTE[i].einstellung)) {
            sprintf(schluessel, "%s.%s", WERTE[i].name, ac ? "ac" : "dc");
            return i;
        }
    return -1;
}

static DWORD lies(const GUID *schema, const GUID *gruppe, const GUID *einstellung, DWORD *ziel, int ac)
{
    char schluessel[32];
    int i = wert(schema, gruppe, einstellung, ac, schluessel);
    if (!ziel) return ERROR_INVALID_PARAMETER;
    if (i < 0) return ERROR_FILE_NOT_FOUND;
    *ziel = (DWORD)zustand_lies(schluessel, ac ? WERTE[i].ac : WERTE[i].dc);
    return 0;
}

static DWORD schreibe(const GUID *schema, const GUID *gruppe, const GUID *einstellung, DWORD neu, int ac)
{
    char schluessel[32];
    if (wert(schema, gruppe, einstellung, ac, schluessel) < 0) return ERROR_FILE_NOT_FOUND;
    zustand_schreibe(schluessel, (long)neu);
    return 0;
}

EXPORT DWORD PowerReadACValueIndex(void *w, const GUID *s, const GUID *g, const GUID *e, DWORD *v) { (void)w; return lies(s, g, e, v, 1); }
EXPORT DWORD PowerReadDCValueIndex(void *w, const GUID *s, const GUID *g, const GUID *e, DWORD *v) { (void)w; return lies(s, g, e, v, 0); }
EXPORT DWORD PowerWriteACValueIndex(void *w, const GUID *s, const GUID *g, const GUID *e, DWORD v) { (void)w; return schreibe(s, g, e, v, 1); }
EXPORT DWORD PowerWriteDCValueIndex(void *w, const GUID *s, const GUID *g, const GUID *e, DWORD v) { (void)w; return schreibe(s, g, e, v, 0); }

/* Nichts schläft hier ein; der Wunsch wird nur gemeldet. */
EXPORT BOOLEAN SetSuspendState(BOOLEAN ruhezustand, BOOLEAN erzwingen, BOOLEAN ohneWecker)
{
    fprintf(stderr, "SetSuspendState(%d, %d, %d): Stellvertreter, kein %s\n",
            ruhezustand, erzwingen, ohneWecker, ruhezustand ? "Ruhezustand" : "Energiesparen");
    return TRUE;
}

typedef struct { DWORD Granularity, Capacity; } BATTERY_REPORTING_SCALE;
typedef struct {
    BOOLEAN PowerButtonPresent, SleepButtonPresent, LidPresent, SystemS1, SystemS2, SystemS3, SystemS4,
            SystemS5, HiberFilePresent, FullWake, VideoDimPresent, ApmPresent, UpsPresent, ThermalControl,
            ProcessorThrottle;
    uint8_t ProcessorMinThrottle, ProcessorMaxThrottle;
    BOOLEAN FastSystemS4, Hiberboot, WakeAlarmPresent, AoAc, DiskSpinDown;
    uint8_t HiberFileType;
    BOOLEAN AoAcConnectivitySupported;
    uint8_t spare3[6];
    BOOLEAN SystemBatteriesPresent, BatteriesAreShortTerm;
    BATTERY_REPORTING_SCALE BatteryScale[3];
    int AcOnLineWake, SoftLidWake, RtcWake, MinDeviceWakeState, DefaultLowLatencyWake;
} SYSTEM_POWER_CAPABILITIES;                         /* 76 Bytes wie unter Windows */

EXPORT BOOLEAN GetPwrCapabilities(SYSTEM_POWER_CAPABILITIES *c)
{
    if (!c) { FEHLER(ERROR_INVALID_PARAMETER); return FALSE; }
    memset(c, 0, sizeof *c);
    c->PowerButtonPresent = c->LidPresent = 1;
    c->SystemS3 = c->SystemS4 = c->SystemS5 = c->HiberFilePresent = 1;
    c->FullWake = c->VideoDimPresent = c->ThermalControl = c->ProcessorThrottle = 1;
    c->ProcessorMaxThrottle = 100;
    c->FastSystemS4 = c->Hiberboot = c->WakeAlarmPresent = c->DiskSpinDown = 1;
    c->HiberFileType = 2;                            /* vollständig */
    c->SystemBatteriesPresent = 1;
    c->BatteryScale[0].Granularity = 1;
    c->BatteryScale[0].Capacity = 50000;             /* mWh */
    c->RtcWake = c->MinDeviceWakeState = 4;          /* PowerSystemSleeping3 */
    return TRUE;
}

_Static_assert(sizeof(SYSTEM_POWER_CAPABILITIES) == 76, "Windows-Layout");
_Static_assert(sizeof(SYSTEM_POWER_STATUS) == 12, "Windows-Layout");
