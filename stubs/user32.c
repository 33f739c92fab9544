/* Stand-in for Windows' user32.dll, built as libuser32.so beside each program: only the functions
 * the code imports. There are no Win32 windows on this host, so enumeration finds none and a
 * posted or sent message reaches none. RegisterWindowMessage gives every process the same id for
 * the same string (compared without regard to ASCII case), from 0xC000 to 0xFFFF. */
#include <stdint.h>

typedef int (*EnumProc)(void *window, void *data);

unsigned RegisterWindowMessage(const uint16_t *text)
{
    uint32_t hash = 2166136261u;
    for (; text && *text; text++)
        hash = (hash ^ (*text >= 'a' && *text <= 'z' ? *text - 32 : *text)) * 16777619u;
    return 0xC000u + hash % 0x4000u;
}

int EnumWindows(EnumProc proc, void *data) { (void)proc; (void)data; return 1; }

unsigned GetWindowThreadProcessId(void *window, uint32_t *pid)
{
    (void)window;
    if (pid) *pid = 0;
    return 0;
}

void *GetWindow(void *window, unsigned command) { (void)window; (void)command; return 0; }

int GetWindowText(void *window, uint16_t *text, int count)
{
    (void)window;
    if (text && count > 0) text[0] = 0;
    return 0;
}

int PostMessage(void *window, unsigned message, void *wp, void *lp) { (void)window; (void)message; (void)wp; (void)lp; return 0; }

int PostThreadMessage(unsigned thread, unsigned message, void *wp, void *lp) { (void)thread; (void)message; (void)wp; (void)lp; return 0; }

void *SendMessageTimeout(void *window, unsigned message, uintptr_t wp, void *lp, unsigned flags, unsigned timeout, uintptr_t *result)
{
    (void)window; (void)message; (void)wp; (void)lp; (void)flags; (void)timeout;
    if (result) *result = 0;
    return 0;
}
