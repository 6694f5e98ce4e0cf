/* Stand-in for Windows' user32, built as libuser32.so next to CaldeRa.exe, where
 * Mono looks for the "user32" that Form1 imports. Only SetForegroundWindow, which
 * CaldeRa calls when it shows its window. No window manager runs here to bring a
 * window to the front: it answers whether it was given a window. */
int SetForegroundWindow(void *window)
{
    return window != 0;
}
