/* Stand-in for the Win32 libraries user32.dll and psapi.dll, which do not exist here.
   Each export XBook calls reports success and does no window management.
   XBook.exe.config maps both DLL names to this library with Mono dllmap entries. */
int ShowWindow(void *hwnd, int cmd) { return 1; }
int ShowWindowAsync(void *hwnd, int cmd) { return 1; }
int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned flags) { return 1; }
int SetWindowText(void *hwnd, const char *text) { return 1; }
int SetForegroundWindow(void *hwnd) { return 1; }
int IsIconic(void *hwnd) { return 0; }
int SendMessage(void *hwnd, int msg, int wparam, void *lparam) { return 1; }
int EmptyWorkingSet(void *process) { return 1; }
