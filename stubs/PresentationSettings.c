/* Stand-in for Windows (only for the Linux/Mono build): PresentationSettings.exe, das den
   Präsentationsmodus mit /start ein- und mit /stop ausschaltet. Er steht in der Zustandsdatei
   (zustand.c), SHQueryUserNotificationState (fenster.c) meldet ihn. */
#include "stub.h"
#include <strings.h>

int main(int argc, char **argv)
{
    if (argc != 2) return ERROR_INVALID_PARAMETER;
    if (strcasecmp(argv[1], "/start") == 0) zustand_schreibe("praesentation", 1);
    else if (strcasecmp(argv[1], "/stop") == 0) zustand_schreibe("praesentation", 0);
    else return ERROR_INVALID_PARAMETER;
    return 0;
}
