/* Stand-in for the Windows Cloud Files platform (cldapi.dll) and the kernel32.dll calls TalviRix
 * makes, for the non-Windows build only; built as libcldapi.so and copied as libkernel32.so.
 * A file's Windows state is kept in extended attributes: user.attributes (FILE_ATTRIBUTE_* bits as
 * decimal text), user.identity (the placeholder's identity bytes), user.insync ("1" or "0").
 * A cloud-only placeholder holds no content: it is a sparse file of its logical size. Hydration
 * calls the connected provider's FETCH_DATA callback and waits for CfExecute to write the file, as
 * the Windows filter does for the process that opens it. Handles are file descriptors. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/xattr.h>
#include <time.h>
#include <unistd.h>

typedef int32_t HRESULT;
#define S_OK 0
#define HR(win32) ((HRESULT)(0x80070000u | (win32)))
#define HR_ERRNO() HR(win32_error(errno))

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_GEN_FAILURE 31
#define ERROR_FILE_EXISTS 80
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_CLOUD_FILE_PROVIDER_NOT_RUNNING 362
#define ERROR_NOT_A_CLOUD_FILE 376
#define ERROR_CLOUD_FILE_INVALID_REQUEST 380
#define ERROR_CLOUD_FILE_UNSUCCESSFUL 389
#define ERROR_CLOUD_FILE_REQUEST_TIMEOUT 426

#define ATTR_DIRECTORY 0x10u
#define ATTR_NORMAL 0x80u
#define ATTR_REPARSE_POINT 0x400u
#define ATTR_CLOUD_ONLY (0x1000u | 0x400000u) /* OFFLINE | RECALL_ON_DATA_ACCESS */
#define ATTR_PINNED 0x80000u
#define ATTR_UNPINNED 0x100000u
#define INVALID_FILE_ATTRIBUTES 0xFFFFFFFFu

#define CF_CALLBACK_TYPE_FETCH_DATA 0
#define CF_CALLBACK_TYPE_CANCEL_FETCH_DATA 2
#define CF_CALLBACK_TYPE_NONE 0xFFFFFFFFu
#define CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC 2
#define CF_UPDATE_FLAG_MARK_IN_SYNC 2
#define CF_UPDATE_FLAG_DEHYDRATE 4
#define CF_CONVERT_FLAG_MARK_IN_SYNC 1
#define CF_IN_SYNC_STATE_IN_SYNC 1
#define CF_PLACEHOLDER_INFO_BASIC 0
#define CF_OPERATION_TYPE_TRANSFER_DATA 0
#define MAX_IDENTITY 4096

typedef struct {
    int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
    uint32_t FileAttributes;
} FILE_BASIC_INFO;
typedef struct { FILE_BASIC_INFO BasicInfo; int64_t FileSize; } CF_FS_METADATA;
typedef struct {
    const uint16_t *RelativeFileName;
    CF_FS_METADATA FsMetadata;
    const void *FileIdentity;
    uint32_t FileIdentityLength, Flags;
    HRESULT Result;
    int64_t CreateUsn;
} CF_PLACEHOLDER_CREATE_INFO;
typedef struct {
    uint32_t StructSize;
    int64_t ConnectionKey;
    void *CallbackContext;
    const uint16_t *VolumeGuidName, *VolumeDosName;
    uint32_t VolumeSerialNumber;
    int64_t SyncRootFileId;
    const void *SyncRootIdentity;
    uint32_t SyncRootIdentityLength;
    int64_t FileId, FileSize;
    const void *FileIdentity;
    uint32_t FileIdentityLength;
    const uint16_t *NormalizedPath;
    int64_t TransferKey;
    uint8_t PriorityHint;
    void *CorrelationVector, *ProcessInfo;
    int64_t RequestKey;
} CF_CALLBACK_INFO;
typedef void (*CF_CALLBACK)(const CF_CALLBACK_INFO *, const void *);
typedef struct { uint32_t Type; CF_CALLBACK Callback; } CF_CALLBACK_REGISTRATION;
typedef struct {
    uint32_t StructSize, Type;
    int64_t ConnectionKey, TransferKey;
    void *CorrelationVector, *SyncStatus;
    int64_t RequestKey;
} CF_OPERATION_INFO;
typedef struct {
    uint32_t ParamSize, Padding; /* the parameter union is 8-aligned */
    uint32_t Flags;
    int32_t CompletionStatus;
    const void *Buffer;
    int64_t Offset, Length;
} CF_OPERATION_PARAMETERS_TRANSFER;
typedef struct {
    uint32_t PinState, InSyncState;
    int64_t FileId, SyncRootFileId;
    uint32_t FileIdentityLength;
    uint8_t FileIdentity[];
} CF_PLACEHOLDER_BASIC_INFO;

_Static_assert(sizeof(CF_PLACEHOLDER_CREATE_INFO) == 88, "cfapi.h layout");
_Static_assert(sizeof(CF_CALLBACK_INFO) == 152, "cfapi.h layout");
_Static_assert(sizeof(CF_OPERATION_INFO) == 48, "cfapi.h layout");
_Static_assert(sizeof(CF_OPERATION_PARAMETERS_TRANSFER) == 40, "cfapi.h layout");

typedef struct Connection {
    int64_t key;
    char *root; /* resolved path */
    CF_CALLBACK fetch, cancel;
    struct Connection *next;
} Connection;

enum { PENDING, DONE, FAILED };
/* A hydration in progress; it lives on the stack of the CfHydratePlaceholder call that waits. */
typedef struct Transfer {
    int64_t key, connection, size, written;
    const char *path;
    int state;
    struct Transfer *next;
} Transfer;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static Connection *connections;
static Transfer *transfers;
static int64_t last_key;

static uint32_t win32_error(int e)
{
    return e == ENOENT || e == ENOTDIR ? ERROR_FILE_NOT_FOUND
         : e == EEXIST ? ERROR_FILE_EXISTS
         : e == EACCES || e == EPERM ? ERROR_ACCESS_DENIED : ERROR_GEN_FAILURE;
}

/* Windows passes UTF-16 strings; the file system here takes UTF-8. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else {
            *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return s;
}

/* A handle's file by path, so that the path helpers below serve handles too. */
#define HANDLE_PATH(buf, h) snprintf(buf, sizeof buf, "/proc/self/fd/%d", (int)(h))

static uint32_t attributes(const char *path)
{
    struct stat st;
    char text[16];
    if (stat(path, &st) != 0) return INVALID_FILE_ATTRIBUTES;
    ssize_t n = getxattr(path, "user.attributes", text, sizeof text - 1);
    if (n > 0) { text[n] = 0; return strtoul(text, NULL, 10); }
    return S_ISDIR(st.st_mode) ? ATTR_DIRECTORY : ATTR_NORMAL;
}

static int set_attributes(const char *path, uint32_t a)
{
    char text[16];
    return setxattr(path, "user.attributes", text, snprintf(text, sizeof text, "%u", a), 0);
}

static int set_identity(const char *path, const void *id, uint32_t length)
{
    return setxattr(path, "user.identity", id ? id : "", id ? length : 0, 0);
}

static int set_in_sync(const char *path, int in_sync)
{
    return setxattr(path, "user.insync", in_sync ? "1" : "0", 1, 0);
}

/* The identity's length; a placeholder without one has length 0. */
static uint32_t identity(const char *path, uint8_t id[MAX_IDENTITY])
{
    ssize_t n = getxattr(path, "user.identity", id, MAX_IDENTITY);
    return n < 0 ? 0 : n;
}

static int is_placeholder(const char *path)
{
    uint32_t a = attributes(path);
    return a != INVALID_FILE_ATTRIBUTES && (a & ATTR_REPARSE_POINT);
}

/* A FILETIME of 0 leaves that time as it is. */
static struct timespec unix_time(int64_t filetime)
{
    if (!filetime) return (struct timespec){ .tv_nsec = UTIME_OMIT };
    filetime -= 116444736000000000LL;
    return (struct timespec){ filetime / 10000000, filetime % 10000000 * 100 };
}

static int set_times(const char *path, const FILE_BASIC_INFO *b)
{
    struct timespec t[2] = { unix_time(b->LastAccessTime), unix_time(b->LastWriteTime) };
    return utimensat(AT_FDCWD, path, t, 0);
}

/* Drops the content, keeps the logical size (or sets a new one) and the times: cloud-only again. */
static int dehydrate(const char *path, int64_t size)
{
    struct stat st;
    if (stat(path, &st) != 0) return -1;
    struct timespec t[2] = { st.st_atim, st.st_mtim };
    return truncate(path, 0) || truncate(path, size < 0 ? st.st_size : size) ||
           utimensat(AT_FDCWD, path, t, 0) ||
           set_attributes(path, attributes(path) | ATTR_CLOUD_ONLY);
}

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, void *template_file)
{
    /* Only opening an existing file or folder, as Program does, is modelled. */
    char *path = utf8(name);
    int fd = open(path, O_RDONLY | O_CLOEXEC), e = errno;
    free(path);
    if (fd < 0) { errno = win32_error(e); return -1; }
    return fd;
}

uint32_t GetFileAttributesW(const uint16_t *name)
{
    char *path = utf8(name);
    uint32_t a = attributes(path);
    free(path);
    return a;
}

int CloseHandle(intptr_t handle) { return close((int)handle) == 0; }

HRESULT CfConnectSyncRoot(const uint16_t *root, const CF_CALLBACK_REGISTRATION *table,
                          const void *context, uint32_t flags, int64_t *key)
{
    char *path = utf8(root), *resolved = realpath(path, NULL);
    int e = errno;
    free(path);
    if (!resolved) return HR(win32_error(e));
    Connection *c = calloc(1, sizeof *c);
    c->root = resolved;
    for (; table->Type != CF_CALLBACK_TYPE_NONE; table++)
        if (table->Type == CF_CALLBACK_TYPE_FETCH_DATA) c->fetch = table->Callback;
        else if (table->Type == CF_CALLBACK_TYPE_CANCEL_FETCH_DATA) c->cancel = table->Callback;
    pthread_mutex_lock(&lock);
    *key = c->key = ++last_key;
    c->next = connections;
    connections = c;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

HRESULT CfDisconnectSyncRoot(int64_t key)
{
    pthread_mutex_lock(&lock);
    Connection **at = &connections, *c;
    while ((c = *at) && c->key != key) at = &c->next;
    if (c) *at = c->next;
    /* Hydrations still waiting on this provider can never complete now. */
    for (Transfer *t = transfers; t; t = t->next)
        if (t->connection == key && t->state == PENDING) t->state = FAILED;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    if (!c) return HR(ERROR_INVALID_PARAMETER);
    free(c->root);
    free(c);
    return S_OK;
}

static HRESULT create_placeholder(const char *path, const CF_PLACEHOLDER_CREATE_INFO *info)
{
    const CF_FS_METADATA *m = &info->FsMetadata;
    int fd = open(path, O_WRONLY | O_CREAT | O_EXCL | O_CLOEXEC, 0644);
    if (fd < 0) return HR_ERRNO();
    int failed = ftruncate(fd, m->FileSize);
    close(fd);
    if (failed || set_times(path, &m->BasicInfo) ||
        set_attributes(path, (m->BasicInfo.FileAttributes & ~ATTR_NORMAL) | ATTR_REPARSE_POINT |
                                 ATTR_CLOUD_ONLY) ||
        set_identity(path, info->FileIdentity, info->FileIdentityLength) ||
        set_in_sync(path, info->Flags & CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC)) {
        int e = errno;
        unlink(path);
        return HR(win32_error(e));
    }
    return S_OK;
}

/* A failed entry reports in its own Result; the call itself succeeds. */
HRESULT CfCreatePlaceholders(const uint16_t *base, CF_PLACEHOLDER_CREATE_INFO *infos,
                             uint32_t count, uint32_t flags, uint32_t *processed)
{
    char *dir = utf8(base);
    for (uint32_t i = 0; i < count; i++) {
        char *name = utf8(infos[i].RelativeFileName), *path;
        if (asprintf(&path, "%s/%s", dir, name) < 0) return HR(ERROR_GEN_FAILURE);
        infos[i].Result = create_placeholder(path, &infos[i]);
        free(name);
        free(path);
    }
    free(dir);
    *processed = count;
    return S_OK;
}

HRESULT CfConvertToPlaceholder(intptr_t handle, const void *id, uint32_t id_length, uint32_t flags,
                               int64_t *usn, void *overlapped)
{
    char path[32];
    HANDLE_PATH(path, handle);
    /* The content stays: the new placeholder is hydrated. */
    if (set_attributes(path, (attributes(path) & ~ATTR_NORMAL) | ATTR_REPARSE_POINT) ||
        set_identity(path, id, id_length) || set_in_sync(path, flags & CF_CONVERT_FLAG_MARK_IN_SYNC))
        return HR_ERRNO();
    return S_OK;
}

HRESULT CfUpdatePlaceholder(intptr_t handle, const CF_FS_METADATA *m, const void *id,
                            uint32_t id_length, const void *ranges, uint32_t range_count,
                            uint32_t flags, int64_t *usn, void *overlapped)
{
    char path[32];
    HANDLE_PATH(path, handle);
    if (!is_placeholder(path)) return HR(ERROR_NOT_A_CLOUD_FILE);
    if ((id && set_identity(path, id, id_length)) ||
        ((flags & CF_UPDATE_FLAG_DEHYDRATE) ? dehydrate(path, m ? m->FileSize : -1)
                                           : m && truncate(path, m->FileSize)) ||
        (m && set_times(path, &m->BasicInfo)) ||
        ((flags & CF_UPDATE_FLAG_MARK_IN_SYNC) && set_in_sync(path, 1)))
        return HR_ERRNO();
    return S_OK;
}

HRESULT CfSetInSyncState(intptr_t handle, uint32_t state, uint32_t flags, int64_t *usn)
{
    char path[32];
    HANDLE_PATH(path, handle);
    if (!is_placeholder(path)) return HR(ERROR_NOT_A_CLOUD_FILE);
    return set_in_sync(path, state == CF_IN_SYNC_STATE_IN_SYNC) ? HR_ERRNO() : S_OK;
}

HRESULT CfGetPlaceholderInfo(intptr_t handle, uint32_t info_class, void *buffer, uint32_t length,
                             uint32_t *returned)
{
    char path[32], in_sync = 0;
    HANDLE_PATH(path, handle);
    if (!is_placeholder(path)) return HR(ERROR_NOT_A_CLOUD_FILE);
    if (info_class != CF_PLACEHOLDER_INFO_BASIC) return HR(ERROR_INVALID_PARAMETER);
    uint8_t id[MAX_IDENTITY];
    uint32_t n = identity(path, id);
    *returned = sizeof(CF_PLACEHOLDER_BASIC_INFO) + n;
    if (length < *returned) return HR(ERROR_MORE_DATA);
    struct stat st;
    stat(path, &st);
    getxattr(path, "user.insync", &in_sync, 1);
    uint32_t a = attributes(path);
    CF_PLACEHOLDER_BASIC_INFO *info = buffer;
    info->PinState = a & ATTR_PINNED ? 1 : a & ATTR_UNPINNED ? 2 : 0;
    info->InSyncState = in_sync == '1';
    info->FileId = st.st_ino;
    info->SyncRootFileId = 0;
    info->FileIdentityLength = n;
    memcpy(info->FileIdentity, id, n);
    return S_OK;
}

HRESULT CfHydratePlaceholder(intptr_t handle, int64_t offset, int64_t length, uint32_t flags,
                             void *overlapped)
{
    char path[32];
    HANDLE_PATH(path, handle);
    if (!is_placeholder(path)) return HR(ERROR_NOT_A_CLOUD_FILE);
    uint32_t a = attributes(path);
    if (!(a & ATTR_CLOUD_ONLY)) return S_OK;

    struct stat st;
    uint8_t id[MAX_IDENTITY];
    uint32_t n = identity(path, id);
    char *resolved = realpath(path, NULL);
    if (!resolved || stat(path, &st) != 0) { free(resolved); return HR_ERRNO(); }
    CF_CALLBACK_INFO info = { .StructSize = sizeof info, .FileId = st.st_ino, .FileSize = st.st_size,
                              .FileIdentity = id, .FileIdentityLength = n };
    Transfer t = { .size = st.st_size, .path = path, .state = PENDING };
    CF_CALLBACK fetch = NULL, cancel = NULL;

    pthread_mutex_lock(&lock);
    for (Connection *c = connections; c && !fetch; c = c->next) {
        size_t len = strlen(c->root);
        if (strncmp(resolved, c->root, len) == 0 && resolved[len] == '/' && c->fetch) {
            t.connection = info.ConnectionKey = c->key;
            fetch = c->fetch;
            cancel = c->cancel;
        }
    }
    if (fetch) {
        t.key = info.TransferKey = info.RequestKey = ++last_key;
        t.next = transfers;
        transfers = &t;
    }
    pthread_mutex_unlock(&lock);
    free(resolved);
    if (!fetch) return HR(ERROR_CLOUD_FILE_PROVIDER_NOT_RUNNING);

    /* The provider may answer from within the callback, so no lock is held while it runs. */
    fetch(&info, NULL);
    const char *limit = getenv("CLDAPI_TIMEOUT_MS");
    long ms = limit ? atol(limit) : 60000;
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    long long ns = deadline.tv_nsec + ms % 1000 * 1000000LL;
    deadline.tv_sec += ms / 1000 + ns / 1000000000;
    deadline.tv_nsec = ns % 1000000000;

    pthread_mutex_lock(&lock);
    int waited = 0;
    while (t.state == PENDING && waited != ETIMEDOUT)
        waited = pthread_cond_timedwait(&changed, &lock, &deadline);
    Transfer **at = &transfers;
    while (*at != &t) at = &(*at)->next;
    *at = t.next;
    pthread_mutex_unlock(&lock);

    if (t.state == PENDING && cancel) cancel(&info, NULL);
    /* Writing the content is no local edit, and a failed transfer leaves no partial content.
     * An untouched file stays so: a change here would look like a new pin to the provider. */
    if (t.written > 0) {
        struct timespec times[2] = { st.st_atim, st.st_mtim };
        if (t.state != DONE && truncate(path, 0) == 0) truncate(path, t.size);
        utimensat(AT_FDCWD, path, times, 0);
    }
    if (t.state == PENDING) return HR(ERROR_CLOUD_FILE_REQUEST_TIMEOUT);
    if (t.state == FAILED) return HR(ERROR_CLOUD_FILE_UNSUCCESSFUL);
    return set_attributes(path, attributes(path) & ~ATTR_CLOUD_ONLY) ? HR_ERRNO() : S_OK;
}

HRESULT CfDehydratePlaceholder(intptr_t handle, int64_t offset, int64_t length, uint32_t flags,
                               void *overlapped)
{
    char path[32];
    HANDLE_PATH(path, handle);
    if (!is_placeholder(path)) return HR(ERROR_NOT_A_CLOUD_FILE);
    uint32_t a = attributes(path);
    return (a & ATTR_CLOUD_ONLY) || dehydrate(path, -1) == 0 ? S_OK : HR_ERRNO();
}

HRESULT CfExecute(const CF_OPERATION_INFO *op, const CF_OPERATION_PARAMETERS_TRANSFER *p)
{
    if (op->Type != CF_OPERATION_TYPE_TRANSFER_DATA) return HR(ERROR_INVALID_PARAMETER);
    HRESULT hr = S_OK;
    pthread_mutex_lock(&lock);
    Transfer *t = transfers;
    while (t && t->key != op->TransferKey) t = t->next;
    if (!t || t->state != PENDING) hr = HR(ERROR_CLOUD_FILE_INVALID_REQUEST);
    else if (p->CompletionStatus != 0) t->state = FAILED;
    else {
        int fd = open(t->path, O_WRONLY | O_CLOEXEC);
        ssize_t n = fd < 0 ? -1 : pwrite(fd, p->Buffer, p->Length, p->Offset);
        if (n != p->Length) { hr = HR_ERRNO(); t->state = FAILED; }
        else if ((t->written += n) >= t->size) t->state = DONE;
        if (fd >= 0) close(fd);
    }
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return hr;
}
