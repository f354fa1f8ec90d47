/* Stand-in for the Windows user32 library (absent here), for the one call the Gaussian-splat loader makes before its Open dialog: there is no window, so GetActiveWindow answers with none (NULL). Other user32 entry points are not here; their callers' own error paths stand. */
#include <stddef.h>

void *GetActiveWindow(void)
{
    return NULL;
}
