/*
 * Stand-in for Windows' hid.dll and the kernel32 file calls that HidReader makes, and for the
 * reader behind them; also the ioctl shim that lets Mono's SerialPort open a pseudo-terminal.
 * Loaded with LD_PRELOAD (Mono maps kernel32 imports to the process's own symbols) and found
 * for hid.dll by its soname, libhid.so.
 *
 * The device path is a FIFO: what a writer puts into it arrives as input reports, and the
 * writer going away is the reader being unplugged. Feature reports answer as the reader would.
 * The reader's settings come from the environment:
 *   HID_STANDIN_INPUT_LENGTH    input report length (bytes, report id included)
 *   HID_STANDIN_FEATURE_LENGTH  feature report length
 *   HID_STANDIN_SECURITY_LEVEL  the level that SetSecurityLevel with no data answers
 *   HID_STANDIN_SOFTWARE_ID     the text that GetProperty(SoftwareId) answers
 *   HID_STANDIN_DEVICE_KEY      the key: a challenge reply is each challenge byte XOR a key byte
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define ERROR_OPERATION_ABORTED 995
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define HIDP_STATUS_SUCCESS 0x00110000
#define MAX_FD 1024
#define CHALLENGE_LENGTH 8

enum { GetProperty = 0, ActivateAuthenticatedMode = 16, ActivationChallengeReply = 17,
       DeactivateAuthenticatedMode = 18, SetSecurityLevel = 21 };
enum { StatusOk = 0, StatusFailure = 1, StatusBadParameter = 2 };

typedef struct {
    uint16_t Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
    uint16_t Reserved[17];
    uint16_t Counts[10];
} HIDP_CAPS;

static volatile int cancelled[MAX_FD];
static uint8_t reply[256];
static uint8_t challenge[CHALLENGE_LENGTH];
static int have_challenge;
static char preparsed;

static int setting(const char *name)
{
    const char *value = getenv(name);
    return value ? atoi(value) : 0;
}

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, void *template_file)
{
    char path[4096];
    size_t i;
    for (i = 0; name[i] && i < sizeof path - 1; i++)
        path[i] = (char)name[i];
    path[i] = 0;
    int fd = open(path, O_RDONLY | O_NONBLOCK);
    if (fd >= 0 && fd < MAX_FD)
        cancelled[fd] = 0;
    return fd;
}

/* Blocks until a whole report arrives, the writer goes away, or CancelIoEx is called. */
int ReadFile(intptr_t handle, void *buffer, uint32_t length, uint32_t *read_count, void *overlapped)
{
    int fd = (int)handle;
    for (;;) {
        if (cancelled[fd]) {
            cancelled[fd] = 0;
            errno = ERROR_OPERATION_ABORTED;
            return 0;
        }
        struct pollfd p = { fd, POLLIN, 0 };
        if (poll(&p, 1, 50) <= 0)
            continue;
        ssize_t n = read(fd, buffer, length);
        if (n > 0) {
            *read_count = (uint32_t)n;
            return 1;
        }
        if (n == 0) {
            errno = ERROR_DEVICE_NOT_CONNECTED;
            return 0;
        }
        if (errno != EAGAIN && errno != EINTR)
            return 0;
    }
}

int CancelIoEx(intptr_t handle, void *overlapped)
{
    cancelled[(int)handle] = 1;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}

uint8_t HidD_GetPreparsedData(intptr_t handle, void **data)
{
    *data = &preparsed;
    return 1;
}

uint8_t HidD_FreePreparsedData(void *data)
{
    return 1;
}

int32_t HidP_GetCaps(void *data, HIDP_CAPS *caps)
{
    caps->InputReportByteLength = (uint16_t)setting("HID_STANDIN_INPUT_LENGTH");
    caps->FeatureReportByteLength = (uint16_t)setting("HID_STANDIN_FEATURE_LENGTH");
    return HIDP_STATUS_SUCCESS;
}

static int reply_matches_challenge(const uint8_t *data, int length)
{
    const char *key = getenv("HID_STANDIN_DEVICE_KEY");
    if (!have_challenge || !key || !*key || length != CHALLENGE_LENGTH)
        return 0;
    have_challenge = 0;
    for (int i = 0; i < CHALLENGE_LENGTH; i++)
        if (data[i] != (uint8_t)(challenge[i] ^ key[i % strlen(key)]))
            return 0;
    return 1;
}

/* Byte 1 holds the command, byte 2 the data length, data from byte 3; the reply puts the
 * status where the command was. */
uint8_t HidD_SetFeature(intptr_t handle, uint8_t *report, int length)
{
    const char *software_id = getenv("HID_STANDIN_SOFTWARE_ID");
    uint8_t command = report[1], count = report[2], *data = report + 3;
    memset(reply, 0, sizeof reply);
    reply[1] = StatusOk;
    switch (command) {
    case GetProperty:
        if (count == 1 && data[0] == 0 && software_id) {
            reply[2] = (uint8_t)strlen(software_id);
            memcpy(reply + 3, software_id, reply[2]);
        } else
            reply[1] = StatusBadParameter;
        break;
    case SetSecurityLevel:
        if (count == 0) {
            reply[2] = 1;
            reply[3] = (uint8_t)setting("HID_STANDIN_SECURITY_LEVEL");
        } else
            reply[1] = StatusBadParameter;
        break;
    case ActivateAuthenticatedMode: {
        int random = open("/dev/urandom", O_RDONLY);
        have_challenge = read(random, challenge, CHALLENGE_LENGTH) == CHALLENGE_LENGTH;
        close(random);
        reply[2] = CHALLENGE_LENGTH;
        memcpy(reply + 3, challenge, CHALLENGE_LENGTH);
        break;
    }
    case ActivationChallengeReply:
    case DeactivateAuthenticatedMode:
        reply[1] = reply_matches_challenge(data, count) ? StatusOk : StatusFailure;
        break;
    default:
        reply[1] = StatusFailure;
    }
    return 1;
}

uint8_t HidD_GetFeature(intptr_t handle, uint8_t *report, int length)
{
    memcpy(report, reply, length);
    return 1;
}

/* A pseudo-terminal refuses the modem-line requests that Mono's SerialPort makes on Open. */
int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
