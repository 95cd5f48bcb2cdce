/* Stand-in for the maker's native device-id libraries (Config/DeviceBase64.dll and
   Config/DoudouBase32.dll), which can't be had here. GetDeviceId returns a 64-bit FNV-1a hash
   of this machine's /etc/machine-id, or 0 when that file can't be read. */
#include <stdio.h>

unsigned long long GetDeviceId(void)
{
    unsigned long long hash = 14695981039346656037ULL;
    int c;
    FILE *file = fopen("/etc/machine-id", "r");
    if (!file)
        return 0;
    while ((c = fgetc(file)) != EOF && c != '\n')
    {
        hash ^= (unsigned char)c;
        hash *= 1099511628211ULL;
    }
    fclose(file);
    return hash;
}
