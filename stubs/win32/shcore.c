/* Stand-in for shcore.dll's GetDpiForMonitor, which src/Ui/Dpi.cs imports, for running under Mono on
   Linux: the one monitor is at the logical 96 DPI. Built as libshcore.so. */
#include <stdint.h>

int32_t GetDpiForMonitor(intptr_t monitor, int32_t type, uint32_t *dpi_x, uint32_t *dpi_y)
{
    (void)monitor; (void)type;
    *dpi_x = 96;
    *dpi_y = 96;
    return 0;
}
