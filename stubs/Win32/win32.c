/*
 * Stand-in for the Win32 entry points calteFen P/Invokes from user32.dll and gdi32.dll, which Mono
 * on Linux does not have. App.config maps those DLLs to this library (Mono's dllmap). Each call
 * returns as Windows would let it succeed; the work itself belongs to Windows and is not rebuilt:
 * - SendMessage (WM_SETREDRAW, LB_SETITEMHEIGHT): Mono's list box keeps its own item heights.
 * - GetIconInfo, CreateIconIndirect, DestroyIcon, DestroyCursor, DeleteObject: the page drag
 *   cursor; CreateIconIndirect hands out a real X cursor (a plain move cursor, not the drawn pill)
 *   so that Mono can show it.
 * - SetForegroundWindow, ShowWindowAsync: the window manager decides; the calls report success.
 */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/cursorfont.h>

typedef struct {
    int32_t is_icon;
    uint32_t x_hotspot;
    uint32_t y_hotspot;
    intptr_t mask;
    intptr_t color;
} icon_info;

static Display *display;

intptr_t SendMessage(intptr_t window, int32_t message, intptr_t w_param, intptr_t l_param)
{
    return 0;
}

int32_t GetIconInfo(intptr_t icon, icon_info *info)
{
    memset(info, 0, sizeof *info);
    info->is_icon = 1;
    return icon != 0;
}

intptr_t CreateIconIndirect(icon_info *info)
{
    if (display == NULL)
        display = XOpenDisplay(NULL);
    if (display == NULL)
        return 0;
    Cursor cursor = XCreateFontCursor(display, XC_fleur);
    XFlush(display);
    return (intptr_t)cursor;
}

int32_t DestroyCursor(intptr_t cursor)
{
    if (display == NULL || cursor == 0)
        return 0;
    XFreeCursor(display, (Cursor)cursor);
    XFlush(display);
    return 1;
}

int32_t DestroyIcon(intptr_t icon)
{
    return 1;
}

int32_t DeleteObject(intptr_t object)
{
    return 1;
}

int32_t SetForegroundWindow(intptr_t window)
{
    return 1;
}

int32_t ShowWindowAsync(intptr_t window, int32_t command)
{
    return 1;
}
