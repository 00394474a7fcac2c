/*
 * Stand-in for the SiLabs USBXpress driver library (SiUSBXp.dll), built as libSiUSBXp.so.
 * It is no driver: it offers the twelve functions CommMgr declares, one device (index 0) and
 * talks to the device stand-in of device.c in-process. SI_Write hands the packet to the device;
 * its answer waits in a receive buffer, visible a few milliseconds after the write, that
 * SI_CheckRXQueue counts and SI_Read drains.
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

#define SI_SUCCESS 0x00
#define SI_DEVICE_NOT_FOUND 0xFF
#define SI_INVALID_HANDLE 0x01
#define SI_RX_EMPTY 0x00
#define SI_RX_READY 0x02

#define DEVICE_HANDLE 1
#define DEVICE_SERIAL "WB0001"
#define ANSWER_DELAY_NS 10000000L

int device_answer(const unsigned char *pkt, int len, unsigned char *out);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static uint32_t open_handle;
static unsigned char rx[4096];
static int rx_len;
static struct timespec rx_ready;
static int32_t read_timeout, write_timeout;

/* Bytes of the receive buffer the host may see now; call with lock held. */
static int rx_visible(void)
{
    struct timespec now;

    clock_gettime(CLOCK_MONOTONIC, &now);
    if (now.tv_sec < rx_ready.tv_sec || (now.tv_sec == rx_ready.tv_sec && now.tv_nsec < rx_ready.tv_nsec))
        return 0;
    return rx_len;
}

int SI_GetNumDevices(int32_t *num)
{
    *num = 1;
    return SI_SUCCESS;
}

int SI_GetProductString(int32_t device, char *str, int32_t flags)
{
    (void)flags;
    if (device != 0)
        return SI_DEVICE_NOT_FOUND;
    strcpy(str, DEVICE_SERIAL);
    return SI_SUCCESS;
}

int SI_Open(int32_t device, uint32_t *handle)
{
    if (device != 0)
        return SI_DEVICE_NOT_FOUND;
    pthread_mutex_lock(&lock);
    open_handle = *handle = DEVICE_HANDLE;
    rx_len = 0;
    pthread_mutex_unlock(&lock);
    return SI_SUCCESS;
}

int SI_Close(uint32_t handle)
{
    if (handle != DEVICE_HANDLE || open_handle != handle)
        return SI_INVALID_HANDLE;
    open_handle = 0;
    return SI_SUCCESS;
}

int SI_Read(uint32_t handle, unsigned char *buf, int32_t count, int32_t *read, int32_t overlapped)
{
    int n;

    (void)overlapped;
    if (handle != open_handle || handle == 0)
        return SI_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    n = rx_visible();
    if (n > count)
        n = count;
    memcpy(buf, rx, n);
    memmove(rx, rx + n, rx_len - n);
    rx_len -= n;
    pthread_mutex_unlock(&lock);
    *read = n;
    return SI_SUCCESS;
}

int SI_Write(uint32_t handle, unsigned char *buf, int32_t count, int32_t *written, int32_t overlapped)
{
    unsigned char answer[1024];
    int n;

    (void)overlapped;
    if (handle != open_handle || handle == 0)
        return SI_INVALID_HANDLE;
    n = device_answer(buf, count, answer);
    pthread_mutex_lock(&lock);
    if (n > 0 && rx_len + n <= (int)sizeof(rx)) {
        memcpy(rx + rx_len, answer, n);
        rx_len += n;
        clock_gettime(CLOCK_MONOTONIC, &rx_ready);
        rx_ready.tv_nsec += ANSWER_DELAY_NS;
        if (rx_ready.tv_nsec >= 1000000000L) {
            rx_ready.tv_sec++;
            rx_ready.tv_nsec -= 1000000000L;
        }
    }
    pthread_mutex_unlock(&lock);
    *written = count;
    return SI_SUCCESS;
}

int SI_FlushBuffers(uint32_t handle, unsigned char flush_transmit, unsigned char flush_receive)
{
    (void)flush_transmit;
    if (handle != open_handle || handle == 0)
        return SI_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    if (flush_receive)
        rx_len = 0;
    pthread_mutex_unlock(&lock);
    return SI_SUCCESS;
}

int SI_SetTimeouts(int32_t read_ms, int32_t write_ms)
{
    read_timeout = read_ms;
    write_timeout = write_ms;
    return SI_SUCCESS;
}

int SI_GetTimeouts(int32_t *read_ms, int32_t *write_ms)
{
    *read_ms = read_timeout;
    *write_ms = write_timeout;
    return SI_SUCCESS;
}

int SI_CheckRXQueue(uint32_t handle, uint32_t *num_bytes, uint32_t *status)
{
    if (handle != open_handle || handle == 0)
        return SI_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    *num_bytes = rx_visible();
    pthread_mutex_unlock(&lock);
    *status = *num_bytes ? SI_RX_READY : SI_RX_EMPTY;
    return SI_SUCCESS;
}

int SI_GetDLLVersion(uint32_t *high, uint32_t *low)
{
    *high = (1 << 16) | 0;
    *low = 0;
    return SI_SUCCESS;
}

int SI_GetDriverVersion(uint32_t *high, uint32_t *low)
{
    *high = (1 << 16) | 0;
    *low = 0;
    return SI_SUCCESS;
}
