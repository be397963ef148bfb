/* Stand-in for the user32.dll functions that src/Ui/Dpi.cs calls, for running under Mono on
   Linux: one screen, drawn at the logical 96 DPI, as Mono's WinForms draws. Built as libuser32.so. */
#include <stdint.h>

typedef struct { int32_t x, y; } POINT;

uint32_t GetDpiForSystem(void) { return 96; }

/* Every point is on the one monitor there is. */
intptr_t MonitorFromPoint(POINT point, uint32_t flags) { (void)point; (void)flags; return 1; }
