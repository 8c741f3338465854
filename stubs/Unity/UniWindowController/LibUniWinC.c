/* Stand-in for Kirurobo UniWindowController's native plug-in LibUniWinC: there is no desktop window here,
   so the client rectangle is unknown and callers fall back to the input system's cursor position. */
#include <stdbool.h>

bool GetClientRectangle(float *x, float *y, float *width, float *height)
{
    *x = 0; *y = 0; *width = 0; *height = 0;
    return false;
}
