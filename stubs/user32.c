/* Stand-in for the Windows host's user32.dll, for machines without Windows.
 * It does not lock anything: LockWorkStation only reports the lock on stderr and returns success. */
#include <stdio.h>

int LockWorkStation(void)
{
    fprintf(stderr, "LockWorkStation: workstation locked (stand-in)\n");
    return 1;
}
