/* Stand-in for the Windows common dialog library comdlg32 (absent here), which the Gaussian-splat loader calls for its Open dialog: no window can be shown, so GetOpenFileName answers with the first path in the environment variable JALNONOR_FILE_DIALOG (paths separated by ':'), as the SFB file-dialog stand-in does, else as cancelled. */
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define OFN_FILEMUSTEXIST 0x1000

/* OPENFILENAME as the loader marshals it (strings as char*). */
typedef struct
{
    int structSize;
    void *dlgOwner;
    void *instance;
    char *filter;
    char *customFilter;
    int maxCustFilter;
    int filterIndex;
    char *file;
    int maxFile;
    char *fileTitle;
    int maxFileTitle;
    char *initialDir;
    char *title;
    int flags;
    short fileOffset;
    short fileExtension;
    char *defExt;
    void *custData;
    void *hook;
    char *templateName;
    void *reservedPtr;
    int reservedInt;
    int flagsEx;
} OpenFileName;

/* Returns 1 with the chosen path in ofn->file, or 0 when cancelled (no path, a missing file the
   flags require, or a path longer than the buffer). */
int GetOpenFileName(OpenFileName *ofn)
{
    const char *value = getenv("JALNONOR_FILE_DIALOG");
    if (ofn == NULL || ofn->file == NULL || value == NULL || *value == '\0')
    {
        return 0;
    }
    size_t length = strcspn(value, ":");
    if (length == 0 || (int)length >= ofn->maxFile)
    {
        return 0;
    }
    memcpy(ofn->file, value, length);
    ofn->file[length] = '\0';
    struct stat info;
    if ((ofn->flags & OFN_FILEMUSTEXIST) && (stat(ofn->file, &info) != 0 || !S_ISREG(info.st_mode)))
    {
        ofn->file[0] = '\0';
        return 0;
    }
    const char *name = strrchr(ofn->file, '/');
    name = name != NULL ? name + 1 : ofn->file;
    const char *dot = strrchr(name, '.');
    ofn->fileOffset = (short)(name - ofn->file);
    ofn->fileExtension = (short)(dot != NULL ? dot + 1 - ofn->file : 0);
    if (ofn->fileTitle != NULL && ofn->maxFileTitle > 0)
    {
        strncpy(ofn->fileTitle, name, (size_t)ofn->maxFileTitle - 1);
        ofn->fileTitle[ofn->maxFileTitle - 1] = '\0';
    }
    return 1;
}
