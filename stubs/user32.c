/* Stand-in for user32.dll (Windows input calls), built to libuser32.so beside the add-in.
   Mono loads it for "user32.dll". It answers from state that the SolidWorks stand-in sets:
   the foreground window, the tick of the last user input and the left mouse button. */
#include <stdint.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

static uint32_t last_input_tick;
static intptr_t foreground_window;
static int left_button_down;

int GetLastInputInfo(LASTINPUTINFO *info)
{
    if (!info) return 0;
    info->dwTime = last_input_tick;
    return 1;
}

intptr_t GetForegroundWindow(void) { return foreground_window; }

short GetAsyncKeyState(int vKey)
{
    return (vKey == 0x01 && left_button_down) ? (short)0x8000 : 0;
}

void StandInSetForeground(intptr_t hwnd) { foreground_window = hwnd; }

void StandInSetInput(uint32_t tick, int leftButtonDown)
{
    last_input_tick = tick;
    left_button_down = leftButtonDown;
}
