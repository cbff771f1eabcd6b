/* Stand-in for Windows' user32.dll under Mono on Linux/macOS, built into libuser32.so beside VeldeMex.exe.
   The launcher calls these for window dragging, the splash's game-window check and the combo's posted clicks;
   here they do nothing, so a press on the window raises no EntryPointNotFoundException. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t w, intptr_t l) { return 0; }
int IsWindowVisible(void *hwnd) { return 0; }
int PostMessage(void *hwnd, int msg, intptr_t w, intptr_t l) { return 0; }
