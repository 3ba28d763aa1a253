/*
 * Stand-in for the two kernel32 calls that VJoy makes and for the joystick driver's control
 * device behind them, which can't be had off Windows. Mono reaches it through
 * vJoyWrapper.dll.config. The device is the file named by JOYSTICK_DEVICE: it is there only
 * while that file exists, and each update writes the state at its start. Under Mono the last
 * error of a SetLastError call is errno, so errno carries the Win32 error codes. Like the real
 * call, a successful DeviceIoControl leaves the last error as it was.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define INVALID_HANDLE_VALUE ((intptr_t)-1)
#define JOYSTICK_UPDATE 2320
#define JOYSTICK_STATE_SIZE 77

static const char device_name[] = "\\\\.\\PPJoyIOCTL1";

static int is_device_name(const uint16_t *name)
{
    size_t i;
    for (i = 0; device_name[i] != '\0'; i++)
    {
        if (name[i] != (uint16_t)device_name[i])
        {
            return 0;
        }
    }
    return name[i] == 0;
}

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t attributes, intptr_t template_file)
{
    const char *path = getenv("JOYSTICK_DEVICE");
    int fd = -1;
    if (name != NULL && is_device_name(name) && path != NULL)
    {
        fd = open(path, O_RDWR);
    }
    if (fd < 0)
    {
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }
    errno = 0;
    return fd;
}

int DeviceIoControl(intptr_t device, uint32_t code, const void *in, uint32_t in_size, void *out,
                    uint32_t out_size, uint32_t *bytes_returned, void *overlapped)
{
    if (device == INVALID_HANDLE_VALUE)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (code != JOYSTICK_UPDATE)
    {
        errno = ERROR_INVALID_FUNCTION;
        return 0;
    }
    if (in_size != JOYSTICK_STATE_SIZE)
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (pwrite((int)device, in, in_size, 0) != (ssize_t)in_size)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    *bytes_returned = 0;
    return 1;
}
