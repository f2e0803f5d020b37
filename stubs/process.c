/* Stands in for OBS Studio and FiveM (copied as obs64.exe or FiveM.exe): runs until it is ended. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
