/*
 * Stand-in for the device maker's native serial port library (SerialPort.dll): the same calls
 * over a POSIX tty with termios. The port name is a device path (such as a pseudo-terminal);
 * parity and stop bits take System.IO.Ports' enum values. Read waits at most the read timeout
 * for all len bytes and returns what came; StopWaiting ends a waiting Read early, and ClearBuffer
 * drops a stop that no Read took.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    int fd;
    int readTimeout;
    int writeTimeout;
    int wake[2];
} ComPort;

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

static speed_t to_speed(int baud)
{
    switch (baud) {
    case 1200: return B1200;
    case 2400: return B2400;
    case 4800: return B4800;
    case 19200: return B19200;
    case 38400: return B38400;
    case 57600: return B57600;
    case 115200: return B115200;
    default: return B9600;
    }
}

ComPort *CreateComPort(void)
{
    ComPort *p = calloc(1, sizeof *p);
    if (p == NULL)
        return NULL;
    p->fd = -1;
    p->readTimeout = 1000;
    p->writeTimeout = 1000;
    if (pipe2(p->wake, O_NONBLOCK | O_CLOEXEC) != 0)
        p->wake[0] = p->wake[1] = -1;
    return p;
}

static void drain_wake(ComPort *p)
{
    char drain[16];
    while (p->wake[0] >= 0 && read(p->wake[0], drain, sizeof drain) > 0)
        ;
}

int ClosePort(ComPort *p)
{
    if (p->fd >= 0)
        close(p->fd);
    p->fd = -1;
    return 1;
}

int DeleteComPort(ComPort *p)
{
    if (p == NULL)
        return 0;
    ClosePort(p);
    if (p->wake[0] >= 0) {
        close(p->wake[0]);
        close(p->wake[1]);
    }
    free(p);
    return 1;
}

int Open(ComPort *p, const uint16_t *name, int baud, int parity, int data, int stopBit, unsigned timeout)
{
    char path[256];
    int i;
    for (i = 0; name[i] != 0 && i < 255; i++)
        path[i] = (char)name[i];
    path[i] = 0;
    ClosePort(p);
    int fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK | O_CLOEXEC);
    if (fd < 0)
        return 0;
    struct termios t;
    if (tcgetattr(fd, &t) != 0) {
        close(fd);
        return 0;
    }
    cfmakeraw(&t);
    cfsetispeed(&t, to_speed(baud));
    cfsetospeed(&t, to_speed(baud));
    t.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB);
    t.c_cflag |= CLOCAL | CREAD | (data == 5 ? CS5 : data == 6 ? CS6 : data == 7 ? CS7 : CS8);
    if (parity == 1) /* Odd */
        t.c_cflag |= PARENB | PARODD;
    else if (parity == 2) /* Even */
        t.c_cflag |= PARENB;
    else if (parity == 3) /* Mark */
        t.c_cflag |= PARENB | PARODD | CMSPAR;
    else if (parity == 4) /* Space */
        t.c_cflag |= PARENB | CMSPAR;
    if (stopBit == 2 || stopBit == 3) /* Two, OnePointFive */
        t.c_cflag |= CSTOPB;
    if (tcsetattr(fd, TCSANOW, &t) != 0) {
        close(fd);
        return 0;
    }
    p->fd = fd;
    p->readTimeout = (int)timeout;
    return 1;
}

int SetReadTimeOut(ComPort *p, int value) { p->readTimeout = value; return 1; }
int GetReadTimeOut(ComPort *p) { return p->readTimeout; }
int SetWriteTimeOut(ComPort *p, int value) { p->writeTimeout = value; return 1; }
int GetWriteTimeOut(ComPort *p) { return p->writeTimeout; }
int IsOpened(ComPort *p) { return p->fd >= 0; }

int Read(ComPort *p, uint8_t *buffer, int offset, int len)
{
    int got = 0;
    long long end = now_ms() + p->readTimeout;
    while (p->fd >= 0 && got < len) {
        long long left = end - now_ms();
        if (left <= 0)
            break;
        struct pollfd f[2] = { { p->fd, POLLIN, 0 }, { p->wake[0], POLLIN, 0 } };
        int r = poll(f, 2, (int)left);
        if (r < 0 && errno == EINTR)
            continue;
        if (r <= 0)
            break;
        if (f[1].revents & POLLIN) {
            drain_wake(p);
            break;
        }
        ssize_t n = read(p->fd, buffer + offset + got, len - got);
        if (n > 0)
            got += (int)n;
        else if (n == 0 || (errno != EAGAIN && errno != EINTR))
            break;
    }
    return got;
}

int Write(ComPort *p, const uint8_t *buffer, int offset, int len)
{
    int put = 0;
    long long end = now_ms() + p->writeTimeout;
    while (p->fd >= 0 && put < len) {
        ssize_t n = write(p->fd, buffer + offset + put, len - put);
        if (n > 0) {
            put += (int)n;
            continue;
        }
        if (n < 0 && errno != EAGAIN && errno != EINTR)
            break;
        long long left = end - now_ms();
        struct pollfd f = { p->fd, POLLOUT, 0 };
        if (left <= 0 || poll(&f, 1, (int)left) <= 0)
            break;
    }
    return put;
}

int ClearBuffer(ComPort *p)
{
    drain_wake(p);
    return p->fd >= 0 && tcflush(p->fd, TCIOFLUSH) == 0;
}

int StopWaiting(ComPort *p) { return p->wake[1] >= 0 && write(p->wake[1], "", 1) == 1; }
