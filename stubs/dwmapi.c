/* Stand-in for Windows' dwmapi.dll: the desktop window manager that colours the title bar is
   Windows' own, so here DwmSetWindowAttribute changes nothing and reports success (S_OK). */
int DwmSetWindowAttribute(void *hwnd, int attribute, const void *value, int size)
{
    return 0;
}
