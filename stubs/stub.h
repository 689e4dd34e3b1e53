/* Stand-in for Windows (only for the Linux/Mono build): common types of the stand-in DLLs. */
#ifndef STUB_H
#define STUB_H
#include <stdint.h>
#include <stddef.h>
#include <errno.h>

typedef int32_t BOOL;
typedef uint8_t BOOLEAN;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;          /* UTF-16 wie unter Windows, nicht wchar_t */
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define TRUE 1
#define FALSE 0
#define EXPORT __attribute__((visibility("default")))

/* Mono liest Marshal.GetLastWin32Error() nach dem Aufruf aus errno. */
#define FEHLER(n) (errno = (n))
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_WINDOW_HANDLE 1400

/* Zustand des Stellvertreters in einer kleinen Datei, damit Tray, Dienst und
   erhöhter Helfer dasselbe Gerät und dieselben Energiewerte sehen. */
long zustand_lies(const char *schluessel, long vorgabe);
void zustand_schreibe(const char *schluessel, long wert);

int guid_gleich(const GUID *g, const char *text);
void guid_text(const GUID *g, char *text);   /* 37 Zeichen */
int touch_an(void);
#endif
