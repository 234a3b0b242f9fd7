/*
 * Stand-in for the desktop client app, which can't be had here, under the exe
 * name the helper looks for. It only starts and keeps running until it is
 * ended, so that the helper's Launch and CloseApp act on a real process.
 * Built with the machine's cc by stubs/sample.py into an install folder.
 */
#include <unistd.h>

int main(void)
{
    for (;;)
    {
        pause();
    }
    return 0;
}
