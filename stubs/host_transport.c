/*
 * Stand-in for the host transport library (host_transport32.dll / host_transport64.dll), which
 * reaches a device's serial debug port. The device is not rebuilt: this is a plain loopback
 * device. CreateFile gives a handle for any port name; what is written to a handle is what
 * GetReceiveSize counts and ReadFile hands back; CloseHandle frees it. Like the Win32 calls they
 * stand for, Write, Read and Close answer nonzero for success and 0 for failure, CreateFile -1.
 */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

#define HANDLE_NUM 64

typedef struct {
    int used;
    unsigned char *data;
    size_t size;
} port;

static port ports[HANDLE_NUM];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static port *get(int handle)
{
    return handle >= 0 && handle < HANDLE_NUM && ports[handle].used ? &ports[handle] : NULL;
}

int scePsmHTCreateFile(int src, const char *comname)
{
    int h, rc = -1;
    (void)src;
    (void)comname;
    pthread_mutex_lock(&lock);
    for (h = 0; h < HANDLE_NUM && rc < 0; h++) {
        if (!ports[h].used) {
            ports[h].used = 1;
            rc = h;
        }
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int scePsmHTWriteFile(int src, int handle, const void *buf, unsigned int size, unsigned int *written)
{
    port *p;
    unsigned char *grown;
    int rc = 0;
    (void)src;
    *written = 0;
    pthread_mutex_lock(&lock);
    if ((p = get(handle)) && (grown = realloc(p->data, p->size + size + 1))) {
        memcpy(grown + p->size, buf, size);
        p->data = grown;
        p->size += size;
        *written = size;
        rc = 1;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int scePsmHTReadFile(int src, int handle, void *buf, unsigned int size, unsigned int *read)
{
    port *p;
    int rc = 0;
    (void)src;
    *read = 0;
    pthread_mutex_lock(&lock);
    if ((p = get(handle))) {
        size_t n = size < p->size ? size : p->size;
        memcpy(buf, p->data, n);
        memmove(p->data, p->data + n, p->size - n);
        p->size -= n;
        *read = (unsigned int)n;
        rc = 1;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int scePsmHTGetReceiveSize(int src, int handle)
{
    port *p;
    int rc;
    (void)src;
    pthread_mutex_lock(&lock);
    rc = (p = get(handle)) ? (int)p->size : -1;
    pthread_mutex_unlock(&lock);
    return rc;
}

int scePsmHTCloseHandle(int src, int handle)
{
    port *p;
    int rc = 0;
    (void)src;
    pthread_mutex_lock(&lock);
    if ((p = get(handle))) {
        free(p->data);
        memset(p, 0, sizeof *p);
        rc = 1;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}
