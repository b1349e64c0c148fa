/*
 * Stands in for SendMessageW of Windows' user32.dll. LabelCard sends it EM_SETCUEBANNER to set a
 * box's cue text; Mono's Windows Forms draws its own boxes and has no such message, so here it
 * does nothing and returns 0, as Windows does for a message a window doesn't handle.
 *
 * Build: gcc -shared -fPIC -o stubs/user32/libuser32.so stubs/user32/user32.c
 * Found by Mono through LD_LIBRARY_PATH, which maps "user32.dll" to libuser32.so.
 */
#include <stdint.h>

intptr_t SendMessageW(void *hWnd, int msg, intptr_t wParam, const void *lParam)
{
    (void)hWnd;
    (void)msg;
    (void)wParam;
    (void)lParam;
    return 0;
}
