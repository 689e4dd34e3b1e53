/* Stand-in for Windows (only for the Linux/Mono build): sc.exe, die Dienststeuerung, nur mit den
   Befehlen, die Einrichtung für den Dienst WinTorraVo ruft (create, description, failure, start,
   stop, delete). Ob er eingerichtet ist und läuft, hält die Zustandsdatei (zustand.c); Exitcodes wie sc. */
#include "stub.h"
#include <stdio.h>
#include <string.h>

#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_SERVICE_EXISTS 1073

static int ende(const char *befehl, int code)
{
    if (code) printf("[SC] %s FEHLER %d\n", befehl, code);
    else printf("[SC] %s ERFOLG\n", befehl);
    return code;
}

int main(int argc, char **argv)
{
    if (argc < 3 || strcmp(argv[2], "WinTorraVo") != 0) {
        fprintf(stderr, "Aufruf: sc create|description|failure|start|stop|delete WinTorraVo [Optionen]\n");
        return ERROR_INVALID_PARAMETER;
    }
    const char *befehl = argv[1];
    int da = zustand_lies("dienst", 0), laeuft = da && zustand_lies("dienst_laeuft", 0);
    if (strcmp(befehl, "create") == 0) {
        if (da) return ende("CreateService", ERROR_SERVICE_EXISTS);
        zustand_schreibe("dienst", 1);
        zustand_schreibe("dienst_laeuft", 0);
        return ende("CreateService", 0);
    }
    if (!da) return ende("OpenService", ERROR_SERVICE_DOES_NOT_EXIST);
    if (strcmp(befehl, "description") == 0 || strcmp(befehl, "failure") == 0)
        return ende("ChangeServiceConfig2", 0);
    if (strcmp(befehl, "start") == 0) {
        if (laeuft) return ende("StartService", ERROR_SERVICE_ALREADY_RUNNING);
        zustand_schreibe("dienst_laeuft", 1);
        return ende("StartService", 0);
    }
    if (strcmp(befehl, "stop") == 0) {
        if (!laeuft) return ende("ControlService", ERROR_SERVICE_NOT_ACTIVE);
        zustand_schreibe("dienst_laeuft", 0);
        return ende("ControlService", 0);
    }
    if (strcmp(befehl, "delete") == 0) {
        zustand_schreibe("dienst", 0);
        zustand_schreibe("dienst_laeuft", 0);
        return ende("DeleteService", 0);
    }
    fprintf(stderr, "Unbekannter Befehl: %s\n", befehl);
    return ERROR_INVALID_PARAMETER;
}
