/* Stand-in for Windows' user32.dll, the Windows desktop's window calls, which this machine lacks.
 * A plain stand-in, not a rebuild: each of the seven calls that User32API declares writes one line
 * to standard error naming the call and its arguments, and returns what the call returns on
 * success. No window here has a title. */
#include <stdint.h>
#include <stdio.h>

typedef int (*WindowEnumProc)(void *hwnd, void *lparam);

int ShowWindow(void *hwnd, int nCmdShow)
{
    fprintf(stderr, "user32 ShowWindow(%p, %d)\n", hwnd, nCmdShow);
    return 1;
}

int MoveWindow(void *handle, int x, int y, int width, int height, int redraw)
{
    fprintf(stderr, "user32 MoveWindow(%p, %d, %d, %d, %d, %d)\n", handle, x, y, width, height, redraw);
    return 1;
}

int EnumChildWindows(void *hwnd, WindowEnumProc func, void *lParam)
{
    fprintf(stderr, "user32 EnumChildWindows(%p, %p, %p)\n", hwnd, (void *)func, lParam);
    return 1;
}

int SendMessage(void *hWnd, int msg, intptr_t wParam, intptr_t lParam)
{
    fprintf(stderr, "user32 SendMessage(%p, 0x%x, %ld, %ld)\n", hWnd, msg, (long)wParam, (long)lParam);
    return 0;
}

int SetParent(void *hWnd, void *hWndNewParent)
{
    fprintf(stderr, "user32 SetParent(%p, %p)\n", hWnd, hWndNewParent);
    return 1;
}

int GetWindowText(void *hWnd, char *text, int nMaxCount)
{
    fprintf(stderr, "user32 GetWindowText(%p, %p, %d)\n", hWnd, (void *)text, nMaxCount);
    if (nMaxCount > 0)
        text[0] = '\0';
    return 0;
}

int GetWindowTextLength(void *hWnd)
{
    fprintf(stderr, "user32 GetWindowTextLength(%p)\n", hWnd);
    return 0;
}
