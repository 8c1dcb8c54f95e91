/*
 * Stand-in for the two user32.dll functions the program calls (AnimateWindow and SendMessage),
 * for Mono on Linux, where user32.dll does not exist. Mono loads it through the
 * <dllmap dll="user32.dll" target="libuser32.so"/> line of Copy2Call.exe.config. Neither
 * function does anything: AnimateWindow reports failure, so the program shows or hides the
 * window itself, and SendMessage (e.g. EM_SETCUEBANNER) returns 0.
 */
#include <stdint.h>

/* AnimateWindow(hwnd, time, flags): no animation here; returns FALSE. */
int AnimateWindow(void *hwnd, int time, int flags)
{
    (void)hwnd; (void)time; (void)flags;
    return 0;
}

/* SendMessageW(hwnd, msg, wParam, lParam): no window messages here; returns 0. */
intptr_t SendMessageW(void *hwnd, int msg, intptr_t wParam, const void *lParam)
{
    (void)hwnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}

/* SendMessage: the same, under the name without the W suffix. */
intptr_t SendMessage(void *hwnd, int msg, intptr_t wParam, const void *lParam)
{
    return SendMessageW(hwnd, msg, wParam, lParam);
}
