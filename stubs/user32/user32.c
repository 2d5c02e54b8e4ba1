/* Stand-in for the two user32.dll calls the converter makes (FindWindow, SendMessage), which Mono
   does not have. Built into libuser32.so beside TorteDex.exe: FindWindow finds no window and
   SendMessage does nothing. */
void *FindWindow(void *className, const void *windowName)
{
    return 0;
}

void *SendMessage(void *window, unsigned int message, void *wParam, void *lParam)
{
    return 0;
}
