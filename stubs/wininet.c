/* Stand-in for Windows' wininet.dll, for NavaConnection.isConnected under Mono on Linux.
 * Built as libwininet.so; Mono finds it for "wininet.dll" when its folder is on LD_LIBRARY_PATH.
 * InternetGetConnectedState reports a LAN connection (flag 0x2) and returns true when an
 * interface other than loopback is up and running; otherwise it sets no flag and returns false. */
#include <ifaddrs.h>
#include <net/if.h>

int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list, *i;
    int connected = 0;
    (void)reserved;
    *flags = 0;
    if (getifaddrs(&list) != 0)
        return 0;
    for (i = list; i; i = i->ifa_next)
        if ((i->ifa_flags & IFF_UP) && (i->ifa_flags & IFF_RUNNING) && !(i->ifa_flags & IFF_LOOPBACK))
            connected = 1;
    freeifaddrs(list);
    if (connected)
        *flags = 0x2;
    return connected;
}
