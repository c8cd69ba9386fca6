/* STAND-IN for Windows' user32.dll under Mono: the two calls StatusPanel makes to start a
 * window drag. There is no window manager message to send, so both do nothing and report success. */
int SendMessage(void *hWnd, int msg, int wParam, int lParam) { (void)hWnd; (void)msg; (void)wParam; (void)lParam; return 0; }
int ReleaseCapture(void) { return 1; }
