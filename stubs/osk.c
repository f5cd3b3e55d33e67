/*
 * Stand-in for Windows' on-screen keyboard program, osk. It is not Windows code: it draws no
 * keyboard; it only runs, as DisplayUtils expects, until it is closed.
 */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
