/*
 * Stand-in for user32.dll under Mono: the two calls Program.cs makes that Mono's own user32
 * mapping lacks. Not a window system; Windows Forms itself runs on Mono's implementation.
 *
 * RegisterWindowMessage gives every string a stable id in 0xC000-0xFFFF, the same in every
 * process; PostMessage accepts the message and reports success.
 */
#include <stdint.h>

int RegisterWindowMessage(const char *name)
{
    uint32_t hash = 2166136261u;
    if (name == 0 || *name == 0) return 0;
    for (const unsigned char *p = (const unsigned char *)name; *p; p++)
    {
        hash ^= *p;
        hash *= 16777619u;
    }
    return (int)(0xC000u + hash % 0x4000u);
}

int RegisterWindowMessageA(const char *name) { return RegisterWindowMessage(name); }

int PostMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 1;
}
