/*
 * Stand-in for the Win32 entry points calteFen P/Invokes from user32.dll and gdi32.dll, which Mono
 * on Linux does not have. App.config maps those DLLs to this library (Mono's dllmap). Each call
 * returns as Windows would let it succeed; of the work itself only what the program needs is done:
 * - SendMessage: LB_SETITEMHEIGHT sets the item's height in Mono's managed ListBox and lays it out
 *   again, as Windows does, through listbox.cs (caltefen-win32-listbox.dll beside this library),
 *   called with Mono's embedding API; the mono_* symbols come from the running mono process.
 *   WM_SETREDRAW and other messages do nothing.
 * - GetIconInfo, CreateIconIndirect, DestroyIcon, DestroyCursor, DeleteObject: the page drag
 *   cursor; CreateIconIndirect hands out a real X cursor (a plain move cursor, not the drawn pill)
 *   so that Mono can show it.
 * - SetForegroundWindow, ShowWindowAsync: the window manager decides; the calls report success.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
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

#define LB_SETITEMHEIGHT 0x01A0

/* The part of Mono's embedding API used here (headers in mono/metadata), its types kept opaque. */
void *mono_domain_get(void);
void *mono_domain_assembly_open(void *domain, const char *path);
void *mono_assembly_get_image(void *assembly);
void *mono_method_desc_new(const char *name, int include_namespace);
void *mono_method_desc_search_in_image(void *desc, void *image);
void *mono_runtime_invoke(void *method, void *object, void **params, void **exception);

static void *set_item_height;

intptr_t SendMessage(intptr_t window, int32_t message, intptr_t w_param, intptr_t l_param)
{
    if (message != LB_SETITEMHEIGHT)
        return 0;
    if (set_item_height == NULL) {
        Dl_info self;
        const char *slash;
        char path[4096];
        if (!dladdr((void *)SendMessage, &self) || (slash = strrchr(self.dli_fname, '/')) == NULL)
            return 0;
        snprintf(path, sizeof path, "%.*s/caltefen-win32-listbox.dll",
                 (int)(slash - self.dli_fname), self.dli_fname);
        void *assembly = mono_domain_assembly_open(mono_domain_get(), path);
        if (assembly == NULL)
            return 0;
        set_item_height = mono_method_desc_search_in_image(
            mono_method_desc_new("ListBoxItemHeight:Set", 0), mono_assembly_get_image(assembly));
        if (set_item_height == NULL)
            return 0;
    }
    int32_t index = (int32_t)w_param, height = (int32_t)l_param;
    void *params[] = { &window, &index, &height }, *exception = NULL;
    mono_runtime_invoke(set_item_height, NULL, params, &exception);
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
