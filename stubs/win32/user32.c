/* Stand-in for the one user32.dll call that SettingsForm makes, for Mono on Linux: the display is a
 * device these machines lack, so no display modes are reported and the dialog offers its own
 * fallback list. Built into libuser32.so beside PelmeNex.exe, where Mono looks for user32.dll. */
int EnumDisplaySettingsA(const char *device, int mode, void *devmode)
{
    (void)device; (void)mode; (void)devmode;
    return 0;
}
