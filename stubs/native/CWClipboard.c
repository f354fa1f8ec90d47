/* Stand-in for the product's CWClipboard native library (its binary is not in the first commit): a clipboard kept inside the process, so an image copied in the app can be pasted back; no desktop clipboard is reached. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static uint8_t *held;
static int heldWidth, heldHeight;

int CWClipboard_HasImage(void)
{
    pthread_mutex_lock(&lock);
    int has = held != NULL;
    pthread_mutex_unlock(&lock);
    return has;
}

/* Hands out a copy of the held top-down BGRA rows; the caller returns it through CWClipboard_FreeImage. */
int CWClipboard_GetImageBGRA(uint8_t **data, int *width, int *height)
{
    *data = NULL;
    *width = 0;
    *height = 0;
    pthread_mutex_lock(&lock);
    int ok = 0;
    if (held)
    {
        size_t size = (size_t)heldWidth * heldHeight * 4;
        *data = malloc(size);
        if (*data)
        {
            memcpy(*data, held, size);
            *width = heldWidth;
            *height = heldHeight;
            ok = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

void CWClipboard_FreeImage(uint8_t *data)
{
    free(data);
}

int CWClipboard_SetImageBGRA(const uint8_t *data, int width, int height)
{
    if (!data || width <= 0 || height <= 0) return 0;
    size_t size = (size_t)width * height * 4;
    uint8_t *copy = malloc(size);
    if (!copy) return 0;
    memcpy(copy, data, size);
    pthread_mutex_lock(&lock);
    free(held);
    held = copy;
    heldWidth = width;
    heldHeight = height;
    pthread_mutex_unlock(&lock);
    return 1;
}

const char *CWClipboard_Version(void)
{
    return "CWClipboard 1.0 (C stand-in, in-process clipboard)";
}
