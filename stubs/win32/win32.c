/* Stand-in for the Windows DLLs that the client calls through DllImport (user32, psapi, wininet),
   so that its code runs under Mono. Built into libuser32.so, libpsapi.so and libwininet.so. */
#include <stddef.h>

/* user32: there is no system menu here, so the client adds no entries. */
void *GetSystemMenu(void *hWnd, int bRevert) { return NULL; }
int AppendMenu(void *hMenu, unsigned int uFlags, size_t uIDNewItem, const void *lpNewItem) { return 1; }
int AppendMenuW(void *hMenu, unsigned int uFlags, size_t uIDNewItem, const void *lpNewItem) { return 1; }

/* psapi: nothing to trim. */
int EmptyWorkingSet(void *hProcess) { return 1; }

/* wininet: no Trident here; the cookie is accepted. */
int InternetSetCookie(const void *url, const void *name, const void *data) { return 1; }
int InternetSetCookieW(const void *url, const void *name, const void *data) { return 1; }
