/* Stand-in for the product's CWDragAndDrop native library (its binary is not in the first commit): the real one hooks file drops on the OS window, and the player here has no window to drop on. Install succeeds and the callback is kept, but no drop ever arrives. */
#include <stddef.h>

typedef void (*CWDragAndDropPathsCallback)(const char *utf8Paths);

static CWDragAndDropPathsCallback callback;
static int installed;

void CWDragAndDrop_SetCallback(CWDragAndDropPathsCallback cb)
{
    callback = cb;
}

int CWDragAndDrop_Install(void)
{
    installed = 1;
    return 1;
}

void CWDragAndDrop_Uninstall(void)
{
    installed = 0;
    callback = NULL;
}

const char *CWDragAndDrop_Version(void)
{
    return installed ? "stand-in (installed, no window)" : "stand-in (no window)";
}
