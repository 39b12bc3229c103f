/* Stand-in for Windows' user32.dll, which Mono looks up as libuser32.so on LD_LIBRARY_PATH.
   It holds only the three calls the Manager makes. There is no Windows session here, so a
   hotkey is accepted but never pressed (no WM_HOTKEY is ever sent), and accessibility events
   have no listener. */
int RegisterHotKey(void *window, int id, unsigned int modifiers, int key) { return 1; }
int UnregisterHotKey(void *window, int id) { return 1; }
void NotifyWinEvent(unsigned int eventId, void *window, int objectId, int childId) { }
