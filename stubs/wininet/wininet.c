/*
 * Stand-in for Windows' wininet.dll on Linux, for tests and tries on this machine: the one
 * function that Helpers/NetworkHelper.cs calls. Built into libwininet.dll.so beside the test
 * assembly, where DllImport("wininet.dll") finds it. Reports a connection unless the
 * environment variable SLIDESHOW_OFFLINE is set. Never used on Windows.
 */
#include <stdlib.h>

int InternetGetConnectedState(int *description, int reserved)
{
    (void)reserved;
    *description = 0;
    return getenv("SLIDESHOW_OFFLINE") == NULL;
}
