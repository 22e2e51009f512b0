/* Stand-in for Windows user32 under Mono: window calls that report success. */
#include <stdint.h>
int SetProcessDPIAware(void) { return 1; }
int SetForegroundWindow(void *w) { return 1; }
int ShowWindowAsync(void *w, int n) { return 1; }
int IsIconic(void *w) { return 0; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *w, int m, intptr_t wp, intptr_t lp) { return 0; }
