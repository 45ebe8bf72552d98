/*
 * Stand-in for the one Kernel32.dll call that TopClientSdk declares, SetStdHandle, which Mono does
 * not have. The devices -10, -11 and -12 (standard input, output and error) take the given handle,
 * a file descriptor under Mono, with dup2; any other device fails with 0 and sets errno, which
 * Marshal.GetLastWin32Error reads. Built with gcc into libKernel32.so; TaoBao.dll.config maps
 * Kernel32.dll to it.
 */
#include <errno.h>
#include <stdint.h>
#include <unistd.h>

int SetStdHandle(int device, intptr_t handle)
{
    if (device < -12 || device > -10) {
        errno = EBADF;
        return 0;
    }
    return dup2((int)handle, -10 - device) < 0 ? 0 : 1;
}
