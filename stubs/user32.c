/*
 * Stand-in for Windows' user32.dll, which Mono on Linux does not have. It holds only the two
 * functions that 基础窗口类 imports. GetWindowDC answers "no DC" (NULL), so 布局框's own zero
 * check skips drawing its border; ReleaseDC releases nothing and says so (0).
 * Built with cc into libuser32.so; Mono finds it through LD_LIBRARY_PATH.
 */
#include <stddef.h>

void *GetWindowDC(void *hwnd)
{
    (void)hwnd;
    return NULL;
}

int ReleaseDC(void *hwnd, void *hdc)
{
    (void)hwnd;
    (void)hdc;
    return 0;
}
