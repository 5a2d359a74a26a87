/*
 * Stand-in for libucc.dll, the adapter's USB driver library (001 usbmanaged.cs P/Invokes it), and
 * for the three Windows calls the USB layer makes (user32 RegisterDeviceNotification /
 * UnregisterDeviceNotification, Cfgmgr32 CMP_WaitNoPendingInstallEvents). The service's .config
 * maps those DLL names here (Mono dllmap).
 *
 * It carries the USB bulk transfers to the device stand-in (stubs/Device) over loopback TCP, at
 * LIBUCC_DEVICE ("host:port", default 127.0.0.1:5500; loopback addresses only). Each bulk transfer
 * travels as one message in the framing the device speaks: an int32 little-endian length, then the
 * transfer's bytes (raw CLD frames). A read returns one whole message, so frames stay whole.
 *
 * Return values follow what the managed callers read: Initialise, ReadData, Shutdown give 0 on
 * success; ReadData gives -0x78 on timeout and -5 when the link is gone; WriteData gives the count
 * written; FindDevice and IsConnected give a BOOL.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define UCC_ERROR_IO (-1)
#define UCC_ERROR_LINK_DROPPED (-5)
#define UCC_ERROR_TIMEOUT (-0x78)
#define UCC_MAX_MESSAGE (4 * 65536)

typedef struct
{
    int fd;
    int connected;
    int ioTimeout;
    int xferSize;
    pthread_mutex_t writeLock;
    /* A message longer than the caller's buffer is handed out over several reads. */
    unsigned char *pending;
    int pendingLen;
    int pendingPos;
} ucc_handle;

/* The device address: LIBUCC_DEVICE as "a.b.c.d:port"; only loopback addresses are used. */
static int device_address(struct sockaddr_in *addr)
{
    const char *env = getenv("LIBUCC_DEVICE");
    char host[64] = "127.0.0.1";
    int port = 5500;
    if (env != NULL && *env != '\0')
    {
        const char *colon = strrchr(env, ':');
        if (colon != NULL && colon - env < (int)sizeof(host))
        {
            memcpy(host, env, colon - env);
            host[colon - env] = '\0';
            port = atoi(colon + 1);
        }
        else
        {
            port = atoi(env);
        }
    }
    memset(addr, 0, sizeof(*addr));
    addr->sin_family = AF_INET;
    addr->sin_port = htons((uint16_t)port);
    if (inet_pton(AF_INET, host, &addr->sin_addr) != 1 || (ntohl(addr->sin_addr.s_addr) >> 24) != 127)
    {
        return -1;
    }
    return 0;
}

static int open_link(void)
{
    struct sockaddr_in addr;
    int fd;
    int one = 1;
    if (device_address(&addr) != 0)
    {
        return -1;
    }
    fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0)
    {
        return -1;
    }
    if (connect(fd, (struct sockaddr *)&addr, sizeof(addr)) != 0)
    {
        close(fd);
        return -1;
    }
    setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof(one));
    return fd;
}

/* Reads exactly len bytes; 0 on success, -1 when the link closed or failed. */
static int read_exactly(int fd, unsigned char *buf, int len)
{
    int got = 0;
    while (got < len)
    {
        ssize_t n = recv(fd, buf + got, len - got, 0);
        if (n <= 0)
        {
            if (n < 0 && errno == EINTR)
            {
                continue;
            }
            return -1;
        }
        got += (int)n;
    }
    return 0;
}

static int write_all(int fd, const unsigned char *buf, int len)
{
    int sent = 0;
    while (sent < len)
    {
        ssize_t n = send(fd, buf + sent, len - sent, MSG_NOSIGNAL);
        if (n <= 0)
        {
            if (n < 0 && errno == EINTR)
            {
                continue;
            }
            return -1;
        }
        sent += (int)n;
    }
    return 0;
}

/* The device is present when its stand-in accepts a connection; vid and pid are not checked. */
int FindDevice(uint32_t vid, uint32_t pid)
{
    int fd = open_link();
    (void)vid;
    (void)pid;
    if (fd < 0)
    {
        return 0;
    }
    close(fd);
    return 1;
}

int Initialise(void *deviceGuid, void **handle, int ioTimeout, int xferPayloadSize)
{
    ucc_handle *h;
    int fd;
    (void)deviceGuid;
    if (handle == NULL)
    {
        return UCC_ERROR_IO;
    }
    fd = open_link();
    if (fd < 0)
    {
        return UCC_ERROR_IO;
    }
    h = calloc(1, sizeof(*h));
    if (h == NULL)
    {
        close(fd);
        return UCC_ERROR_IO;
    }
    h->fd = fd;
    h->connected = 1;
    h->ioTimeout = ioTimeout;
    h->xferSize = xferPayloadSize;
    pthread_mutex_init(&h->writeLock, NULL);
    *handle = h;
    return 0;
}

int ReadData(void *handle, unsigned char *buffer, int bufferLen, int *dataLen, int timeout)
{
    ucc_handle *h = handle;
    unsigned char prefix[4];
    struct pollfd p;
    int length;
    int r;
    *dataLen = 0;
    if (h == NULL || !h->connected)
    {
        return UCC_ERROR_LINK_DROPPED;
    }
    if (h->pending == NULL)
    {
        p.fd = h->fd;
        p.events = POLLIN;
        p.revents = 0;
        r = poll(&p, 1, timeout);
        if (r == 0)
        {
            return UCC_ERROR_TIMEOUT;
        }
        if (r < 0)
        {
            return errno == EINTR ? UCC_ERROR_TIMEOUT : UCC_ERROR_IO;
        }
        if (read_exactly(h->fd, prefix, 4) != 0)
        {
            h->connected = 0;
            return UCC_ERROR_LINK_DROPPED;
        }
        length = prefix[0] | (prefix[1] << 8) | (prefix[2] << 16) | (prefix[3] << 24);
        if (length <= 0 || length > UCC_MAX_MESSAGE)
        {
            h->connected = 0;
            return UCC_ERROR_LINK_DROPPED;
        }
        h->pending = malloc(length);
        if (h->pending == NULL || read_exactly(h->fd, h->pending, length) != 0)
        {
            free(h->pending);
            h->pending = NULL;
            h->connected = 0;
            return UCC_ERROR_LINK_DROPPED;
        }
        h->pendingLen = length;
        h->pendingPos = 0;
    }
    length = h->pendingLen - h->pendingPos;
    if (length > bufferLen)
    {
        length = bufferLen;
    }
    memcpy(buffer, h->pending + h->pendingPos, length);
    h->pendingPos += length;
    if (h->pendingPos == h->pendingLen)
    {
        free(h->pending);
        h->pending = NULL;
    }
    *dataLen = length;
    return 0;
}

int WriteData(void *handle, const unsigned char *buffer, int dataLen)
{
    ucc_handle *h = handle;
    unsigned char prefix[4];
    int r = UCC_ERROR_LINK_DROPPED;
    if (h == NULL || !h->connected || dataLen < 0)
    {
        return UCC_ERROR_LINK_DROPPED;
    }
    if (dataLen == 0)
    {
        return 0;
    }
    prefix[0] = dataLen & 0xFF;
    prefix[1] = (dataLen >> 8) & 0xFF;
    prefix[2] = (dataLen >> 16) & 0xFF;
    prefix[3] = (dataLen >> 24) & 0xFF;
    pthread_mutex_lock(&h->writeLock);
    if (write_all(h->fd, prefix, 4) == 0 && write_all(h->fd, buffer, dataLen) == 0)
    {
        r = dataLen;
    }
    else
    {
        h->connected = 0;
    }
    pthread_mutex_unlock(&h->writeLock);
    return r;
}

/* Connected while the link is open: a closed peer shows as a readable socket with nothing to read. */
int IsConnected(void *handle)
{
    ucc_handle *h = handle;
    unsigned char b;
    ssize_t n;
    if (h == NULL || !h->connected)
    {
        return 0;
    }
    n = recv(h->fd, &b, 1, MSG_PEEK | MSG_DONTWAIT);
    if (n == 0 || (n < 0 && errno != EAGAIN && errno != EWOULDBLOCK && errno != EINTR))
    {
        h->connected = 0;
    }
    return h->connected;
}

int Shutdown(void *handle)
{
    ucc_handle *h = handle;
    if (h == NULL)
    {
        return UCC_ERROR_IO;
    }
    shutdown(h->fd, SHUT_RDWR);
    close(h->fd);
    pthread_mutex_destroy(&h->writeLock);
    free(h->pending);
    free(h);
    return 0;
}

/* user32: no device broadcasts reach this process, so registration only returns a handle. */
void *RegisterDeviceNotification(void *recipient, void *notificationFilter, int flags)
{
    static int registration;
    (void)recipient;
    (void)notificationFilter;
    (void)flags;
    return &registration;
}

int UnregisterDeviceNotification(void *handle)
{
    return handle != NULL;
}

/* Cfgmgr32: no driver installs are ever pending here: WAIT_OBJECT_0. */
uint32_t CMP_WaitNoPendingInstallEvents(uint32_t timeout)
{
    (void)timeout;
    return 0;
}
