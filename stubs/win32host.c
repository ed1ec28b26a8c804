/*
 * Stand-in for the Windows shell and user32/gdi32, for running NetMo under Mono
 * on a machine without Windows. It is not Windows: it pretends one desktop whose
 * taskbar (Shell_TrayWnd) runs along the bottom of a 1920x1080 screen, holding a
 * ReBarWindow32 child, which holds the clock (TrayClockWClass). The DC, bitmap,
 * parenting, placement and layered-window calls accept and succeed; nothing is
 * drawn. Built and mapped in (dllmap in NetMo.exe.config) only on non-Windows builds.
 */
#include <stdint.h>
#include <string.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef struct { int cx, cy; } SIZE;

typedef struct {
    intptr_t handle;
    intptr_t parent;
    const char *class_name;
    RECT rect;
} FakeWindow;

static const FakeWindow windows[] = {
    { 0x1001, 0, "Shell_TrayWnd", { 0, 1032, 1920, 1080 } },
    { 0x1002, 0x1001, "ReBarWindow32", { 48, 1032, 1920, 1080 } },
    { 0x1003, 0x1002, "TrayClockWClass", { 1832, 1032, 1912, 1080 } },
};

#define WINDOW_COUNT (sizeof(windows) / sizeof(windows[0]))

static const FakeWindow *find(intptr_t handle)
{
    for (size_t i = 0; i < WINDOW_COUNT; i++) {
        if (windows[i].handle == handle) {
            return &windows[i];
        }
    }
    return NULL;
}

/* Window longs that SetWindowLongPtr stored, per window and index. */
static struct { intptr_t handle; int index; intptr_t value; } longs[256];
static size_t long_count;

static intptr_t *long_slot(intptr_t handle, int index, int create)
{
    for (size_t i = 0; i < long_count; i++) {
        if (longs[i].handle == handle && longs[i].index == index) {
            return &longs[i].value;
        }
    }
    if (!create || long_count == sizeof(longs) / sizeof(longs[0])) {
        return NULL;
    }
    longs[long_count].handle = handle;
    longs[long_count].index = index;
    longs[long_count].value = 0;
    return &longs[long_count++].value;
}

intptr_t FindWindow(const char *class_name, const char *window_name)
{
    (void)window_name;
    return class_name && strcmp(class_name, windows[0].class_name) == 0 ? windows[0].handle : 0;
}

intptr_t FindWindowEx(intptr_t parent, intptr_t child_after, const char *class_name, const char *window_name)
{
    (void)window_name;
    int past_after = child_after == 0;
    for (size_t i = 0; i < WINDOW_COUNT; i++) {
        if (windows[i].parent != parent) {
            continue;
        }
        if (!past_after) {
            past_after = windows[i].handle == child_after;
            continue;
        }
        if (!class_name || strcmp(class_name, windows[i].class_name) == 0) {
            return windows[i].handle;
        }
    }
    return 0;
}

int GetWindowRect(intptr_t hwnd, RECT *rect)
{
    const FakeWindow *window = find(hwnd);
    if (!window) {
        return 0;
    }
    *rect = window->rect;
    return 1;
}

int ScreenToClient(intptr_t hwnd, POINT *point)
{
    const FakeWindow *window = find(hwnd);
    if (!window) {
        return 0;
    }
    point->x -= window->rect.left;
    point->y -= window->rect.top;
    return 1;
}

int IsWindow(intptr_t hwnd)
{
    return find(hwnd) != NULL;
}

/* UTF-16, as CharSet.Unicode marshals the StringBuilder. */
int GetClassName(intptr_t hwnd, uint16_t *buffer, int max_count)
{
    const FakeWindow *window = find(hwnd);
    if (!window || max_count <= 0) {
        return 0;
    }
    int length = 0;
    while (window->class_name[length] && length < max_count - 1) {
        buffer[length] = (uint16_t)window->class_name[length];
        length++;
    }
    buffer[length] = 0;
    return length;
}

intptr_t GetWindowLongPtr(intptr_t hwnd, int index)
{
    intptr_t *slot = long_slot(hwnd, index, 0);
    return slot ? *slot : 0;
}

intptr_t SetWindowLongPtr(intptr_t hwnd, int index, intptr_t value)
{
    intptr_t *slot = long_slot(hwnd, index, 1);
    if (!slot) {
        return 0;
    }
    intptr_t previous = *slot;
    *slot = value;
    return previous;
}

int SetWindowPos(intptr_t hwnd, intptr_t insert_after, int x, int y, int cx, int cy, unsigned flags)
{
    return 1;
}

int ShowWindow(intptr_t hwnd, int command)
{
    return 1;
}

intptr_t SetParent(intptr_t child, intptr_t new_parent)
{
    return 1;
}

intptr_t GetDC(intptr_t hwnd)
{
    return 1;
}

int ReleaseDC(intptr_t hwnd, intptr_t dc)
{
    return 1;
}

intptr_t CreateCompatibleDC(intptr_t dc)
{
    return 2;
}

int DeleteDC(intptr_t dc)
{
    return 1;
}

intptr_t SelectObject(intptr_t dc, intptr_t object)
{
    return 3;
}

int DeleteObject(intptr_t object)
{
    return 1;
}

int UpdateLayeredWindow(intptr_t hwnd, intptr_t dc_dst, POINT *pt_dst, SIZE *size, intptr_t dc_src,
                        POINT *pt_src, unsigned color_key, void *blend, unsigned flags)
{
    return 1;
}
