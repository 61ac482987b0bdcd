/*
 * Part of the scale stand-in (scale.py). A pseudo-terminal has no modem-control lines, so the DTR
 * and RTS that SerialPortScaleService raises when it opens the port (DtrEnable, RtsEnable) fail on
 * it with ENOTTY, where a serial port takes them. The tests load this library in place of .NET's
 * libSystem.IO.Ports.Native (which it links, so every other call reaches that library unchanged);
 * on a pseudo-terminal it takes the setting of those lines and reads them as low.
 *
 *   cc -shared -fPIC -o modemlines.so modemlines.c -Wl,--no-as-needed -L<dir> -l:libSystem.IO.Ports.Native.so \
 *      -Wl,-rpath,<dir> -ldl      (<dir>: the folder of that library, runtimes/<rid>/native)
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>

int32_t SystemIoPortsNative_TermiosSetSignal(intptr_t fd, int32_t signal, int32_t set)
{
    static int32_t (*real)(intptr_t, int32_t, int32_t);
    if (!real) real = (int32_t (*)(intptr_t, int32_t, int32_t))dlsym(RTLD_NEXT, __func__);
    int32_t result = real(fd, signal, set);
    return result != 0 && errno == ENOTTY ? 0 : result;
}

int32_t SystemIoPortsNative_TermiosGetSignal(intptr_t fd, int32_t signal)
{
    static int32_t (*real)(intptr_t, int32_t);
    if (!real) real = (int32_t (*)(intptr_t, int32_t))dlsym(RTLD_NEXT, __func__);
    int32_t result = real(fd, signal);
    return result < 0 && errno == ENOTTY ? 0 : result;
}
