/* Stand-in for the two kernel32.dll functions the bootstrapper calls (Windows only), built as
 * libkernel32.so and mapped for Mono by the dllmap in the bootstrapper's .config. It answers as
 * a desktop process without package identity, with the monotonic clock as interrupt time. */
#include <stdint.h>
#include <time.h>

#define APPMODEL_ERROR_NO_PACKAGE 15700

/* Time in 100 ns units; the monotonic clock does not count time suspended, like the unbiased
 * interrupt time. */
int QueryUnbiasedInterruptTime(uint64_t *unbiasedTime)
{
    struct timespec now;
    if (clock_gettime(CLOCK_MONOTONIC, &now) != 0)
        return 0;
    *unbiasedTime = (uint64_t)now.tv_sec * 10000000u + (uint64_t)now.tv_nsec / 100u;
    return 1;
}

int GetCurrentPackageFullName(int32_t *packageFullNameLength, void *packageFullName)
{
    (void)packageFullName;
    *packageFullNameLength = 0;
    return APPMODEL_ERROR_NO_PACKAGE;
}
