/* Stand-in for Windows (only for the Linux/Mono build): gpupdate.exe. Ohne Domäne gibt es keine
   Gruppenrichtlinien zu holen; es nennt nur, was es aktualisiert hat. */
#include <stdio.h>
#include <string.h>
#include <strings.h>

int main(int argc, char **argv)
{
    const char *ziel = "Computer- und Benutzerrichtlinie";
    int erzwungen = 0;
    for (int i = 1; i < argc; i++) {
        if (strcasecmp(argv[i], "/target:user") == 0) ziel = "Benutzerrichtlinie";
        else if (strcasecmp(argv[i], "/target:computer") == 0) ziel = "Computerrichtlinie";
        else if (strcasecmp(argv[i], "/force") == 0) erzwungen = 1;
        else if (strncasecmp(argv[i], "/wait:", 6) != 0) {
            fprintf(stderr, "Ungültiger Parameter: %s\n", argv[i]);
            return 1;
        }
    }
    printf("%s %saktualisiert.\n", ziel, erzwungen ? "erzwungen " : "");
    return 0;
}
