/*
 * Stand-in for the Windows calls that ReLauncher imports, for running it under Mono on Linux.
 * It is not Windows and not the real driver: it answers ProcessMonitorManager's kernel32
 * imports (events, the process-observer driver's device and its four IOCTLs, session ids,
 * debugger attach) and ServiceInstaller's advapi32 imports (the driver's service), doing the
 * work with this machine's processes (/proc), signals and threads.
 * Loaded as LD_PRELOAD for kernel32.dll (which Mono maps to the loaded symbols) and as
 * libadvapi32.so on LD_LIBRARY_PATH for advapi32.dll; stubs/run builds and loads it.
 * With STUB_SERVICE_MISSING set in the environment, the driver's service is not installed.
 */
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_IO_PENDING 997
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DOES_NOT_EXIST 1060

#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu

#define IOCTL_ACTIVATE 0x22E000
#define IOCTL_GET_PROCINFO 0x22E004
#define IOCTL_ADD_CLIENT 0x22E008
#define IOCTL_REM_CLIENT 0x22E00C

#define DRIVER_PATH "\\\\.\\ProcObsrv"
#define DRIVER_SERVICE "brisatec_proc_info"
#define KERNEL_PREFIX "\\BaseNamedObjects\\"

/* ClientInfo as Mono marshals it: Windows' offsets, one byte per char. */
#define MAX_PROC 260
#define MAX_INFO_LENGTH 5
#define EVENT_NAME_SIZE 128
#define PROCINFO_OFFSET 264
#define PROCINFO_SIZE 1080
#define CLIENTINFO_SIZE (PROCINFO_OFFSET + MAX_INFO_LENGTH * PROCINFO_SIZE)

#define SERVICE_STOPPED 1
#define SERVICE_RUNNING 4

#define MAX_CLIENTS 16

enum kind { FREE, EVENT, DRIVER, SC_MANAGER, SERVICE };

struct object {
    enum kind kind;
    int manual, signalled;
    char name[EVENT_NAME_SIZE];
};

struct change {
    unsigned long long pid, ppid;
    char path[MAX_PROC], parent_path[MAX_PROC];
    int create;
    struct change *next;
};

struct client {
    unsigned index;
    struct object *event;
    struct change *head, *tail;
};

enum report { PENDING, REPORTED, SILENT };

struct proc {
    int pid, alive;
    enum report report;
    unsigned long long ppid;
    char path[MAX_PROC];
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t signalled = PTHREAD_COND_INITIALIZER;
static struct object **objects;
static int object_count;
static struct client clients[MAX_CLIENTS];
static unsigned next_client_index = 1;
static int service_state = SERVICE_STOPPED;
static int monitoring, watcher_running;

/* Handles are multiples of 4 from 4 on, so neither 0 nor INVALID_HANDLE_VALUE is one. */
static void *new_handle(enum kind kind)
{
    int i;
    for (i = 0; i < object_count && objects[i]; i++)
        ;
    if (i == object_count)
        objects = realloc(objects, ++object_count * sizeof *objects);
    objects[i] = calloc(1, sizeof **objects);
    objects[i]->kind = kind;
    return (void *)(long)((i + 1) * 4);
}

static struct object *object_of(void *handle, enum kind kind)
{
    long i = (long)handle / 4 - 1;
    if ((long)handle % 4 || i < 0 || i >= object_count || !objects[i] || objects[i]->kind != kind)
        return NULL;
    return objects[i];
}

static int fail(int error)
{
    errno = error;
    return 0;
}

static int service_installed(void)
{
    return getenv("STUB_SERVICE_MISSING") == NULL;
}

static struct client *client_of(unsigned index)
{
    for (int i = 0; i < MAX_CLIENTS; i++)
        if (clients[i].index && clients[i].index == index)
            return &clients[i];
    return NULL;
}

static void set_event(struct object *event)
{
    event->signalled = 1;
    pthread_cond_broadcast(&signalled);
}

/* Events */

void *CreateEventA(void *attributes, int manual_reset, int initial_state, const char *name)
{
    pthread_mutex_lock(&lock);
    void *handle = new_handle(EVENT);
    struct object *event = object_of(handle, EVENT);
    event->manual = manual_reset;
    event->signalled = initial_state;
    if (name)
        snprintf(event->name, sizeof event->name, "%s", name);
    pthread_mutex_unlock(&lock);
    return handle;
}

int SetEvent(void *handle)
{
    pthread_mutex_lock(&lock);
    struct object *event = object_of(handle, EVENT);
    if (event)
        set_event(event);
    pthread_mutex_unlock(&lock);
    return event ? 1 : fail(ERROR_INVALID_HANDLE);
}

/* Waits for any one of the handles; an auto-reset event is reset when it ends the wait. */
unsigned WaitForMultipleObjects(unsigned count, void **handles, int wait_all, unsigned milliseconds)
{
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += (milliseconds % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }
    unsigned result = WAIT_TIMEOUT;
    pthread_mutex_lock(&lock);
    for (;;) {
        for (unsigned i = 0; i < count && result == WAIT_TIMEOUT; i++) {
            struct object *event = object_of(handles[i], EVENT);
            if (!event) {
                errno = ERROR_INVALID_HANDLE;
                result = WAIT_FAILED;
            } else if (event->signalled) {
                event->signalled = event->manual;
                result = i;
            }
        }
        if (result != WAIT_TIMEOUT)
            break;
        if (milliseconds == INFINITE)
            pthread_cond_wait(&signalled, &lock);
        else if (pthread_cond_timedwait(&signalled, &lock, &deadline) == ETIMEDOUT)
            break;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Closes a handle of either kind; a client whose event is closed is no longer signalled. */
static int close_handle(void *handle, enum kind kind, enum kind other_kind)
{
    pthread_mutex_lock(&lock);
    struct object *object = object_of(handle, kind);
    if (!object)
        object = object_of(handle, other_kind);
    if (object) {
        for (int i = 0; i < MAX_CLIENTS; i++)
            if (clients[i].event == object)
                clients[i].event = NULL;
        objects[(long)handle / 4 - 1] = NULL;
        free(object);
    }
    pthread_mutex_unlock(&lock);
    return object ? 1 : fail(ERROR_INVALID_HANDLE);
}

int CloseHandle(void *handle)
{
    return close_handle(handle, EVENT, DRIVER);
}

/* The driver's device opens while its service runs. */
void *CreateFileA(const char *name, unsigned access, unsigned share, void *security,
                  unsigned disposition, unsigned flags, void *template_file)
{
    void *handle = (void *)-1L;
    pthread_mutex_lock(&lock);
    if (strcmp(name, DRIVER_PATH) == 0 && service_installed() && service_state == SERVICE_RUNNING)
        handle = new_handle(DRIVER);
    pthread_mutex_unlock(&lock);
    if (handle == (void *)-1L)
        errno = ERROR_FILE_NOT_FOUND;
    return handle;
}

/* The driver's process watch: polls /proc and queues a change for every client. */

static void read_process(int pid, unsigned long long *ppid, char *path)
{
    char file[64], line[512];
    *ppid = 0;
    path[0] = 0;
    snprintf(file, sizeof file, "/proc/%d/stat", pid);
    FILE *stat = fopen(file, "r");
    if (stat) {
        if (fgets(line, sizeof line, stat) && strrchr(line, ')'))
            sscanf(strrchr(line, ')') + 2, "%*c %llu", ppid);
        fclose(stat);
    }
    snprintf(file, sizeof file, "/proc/%d/exe", pid);
    ssize_t length = readlink(file, path, MAX_PROC - 1);
    path[length > 0 ? length : 0] = 0;
    for (char *c = path; *c; c++)
        if (*c == '/')
            *c = '\\';
}

static void queue_change(struct proc *process, int create, struct proc *known, int known_count)
{
    struct change change = { .pid = process->pid, .ppid = process->ppid, .create = create };
    strcpy(change.path, process->path);
    for (int i = 0; i < known_count; i++)
        if ((unsigned long long)known[i].pid == process->ppid)
            strcpy(change.parent_path, known[i].path);
    for (int i = 0; i < MAX_CLIENTS; i++) {
        if (!clients[i].index)
            continue;
        struct change *copy = malloc(sizeof *copy);
        *copy = change;
        copy->next = NULL;
        if (clients[i].tail)
            clients[i].tail->next = copy;
        else
            clients[i].head = copy;
        clients[i].tail = copy;
        if (clients[i].event)
            set_event(clients[i].event);
    }
}

/* Lists /proc's processes, carrying over what the last scan knew of each and marking those
 * of the last scan that are still alive. */
static int scan(struct proc **processes, struct proc *known, int known_count)
{
    int count = 0, size = 256;
    *processes = malloc(size * sizeof **processes);
    DIR *dir = opendir("/proc");
    struct dirent *entry;
    while (dir && (entry = readdir(dir))) {
        int pid = atoi(entry->d_name);
        if (pid <= 0)
            continue;
        if (count == size)
            *processes = realloc(*processes, (size *= 2) * sizeof **processes);
        struct proc *process = &(*processes)[count++];
        memset(process, 0, sizeof *process);
        process->pid = pid;
        for (int i = 0; i < known_count; i++)
            if (known[i].pid == pid) {
                known[i].alive = 1;
                *process = known[i];
            }
    }
    if (dir)
        closedir(dir);
    return count;
}

/*
 * Processes running at activation are only noted, so that their end is reported. A new
 * process is reported once two scans in a row have seen it, so that the image read is the one
 * it runs after fork and exec; one with no image (a kernel thread) is never reported. An ended
 * process is reported with the path it was seen with.
 */
static void *watch(void *unused)
{
    struct proc *known = NULL, *now;
    int known_count = 0, first = 1;
    pthread_mutex_lock(&lock);
    while (monitoring) {
        pthread_mutex_unlock(&lock);
        int count = scan(&now, known, known_count);
        for (int i = 0; i < count; i++)
            if (now[i].report == PENDING && (first || now[i].alive)) {
                read_process(now[i].pid, &now[i].ppid, now[i].path);
                if (!now[i].path[0])
                    now[i].report = SILENT;
                else if (first)
                    now[i].report = REPORTED;
            }
        pthread_mutex_lock(&lock);
        for (int i = 0; i < count; i++)
            if (now[i].report == PENDING && now[i].path[0]) {
                now[i].report = REPORTED;
                queue_change(&now[i], 1, now, count);
            }
        for (int j = 0; j < known_count; j++)
            if (!known[j].alive && known[j].report == REPORTED)
                queue_change(&known[j], 0, known, known_count);
        pthread_mutex_unlock(&lock);
        for (int i = 0; i < count; i++)
            now[i].alive = 0;
        free(known);
        known = now;
        known_count = count;
        first = 0;
        usleep(50000);
        pthread_mutex_lock(&lock);
    }
    watcher_running = 0;
    pthread_mutex_unlock(&lock);
    free(known);
    return unused;
}

static int activate(const char *in, int in_size)
{
    if (in_size < 4)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    int on;
    memcpy(&on, in, 4);
    monitoring = on != 0;
    if (monitoring && !watcher_running) {
        pthread_t thread;
        watcher_running = 1;
        pthread_create(&thread, NULL, watch, NULL);
        pthread_detach(thread);
    }
    return 1;
}

static int add_client(const char *in, int in_size, char *out, int out_size, unsigned *returned)
{
    if (in_size < 4 + EVENT_NAME_SIZE || out_size < 4)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    char name[EVENT_NAME_SIZE + 1] = { 0 };
    memcpy(name, in + 4, EVENT_NAME_SIZE);
    if (strncmp(name, KERNEL_PREFIX, strlen(KERNEL_PREFIX)) != 0)
        return fail(ERROR_INVALID_PARAMETER);
    struct object *event = NULL;
    for (int i = 0; i < object_count && !event; i++)
        if (objects[i] && objects[i]->kind == EVENT
            && strcmp(objects[i]->name, name + strlen(KERNEL_PREFIX)) == 0)
            event = objects[i];
    struct client *client = NULL;
    for (int i = 0; i < MAX_CLIENTS && !client; i++)
        if (!clients[i].index)
            client = &clients[i];
    if (!event || !client)
        return fail(ERROR_INVALID_PARAMETER);
    client->index = next_client_index++;
    client->event = event;
    memcpy(out, &client->index, 4);
    *returned = 4;
    return 1;
}

static int get_process_info(const char *in, int in_size, char *out, int out_size, unsigned *returned)
{
    unsigned index;
    if (in_size < 4 || out_size < CLIENTINFO_SIZE)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(&index, in, 4);
    struct client *client = client_of(index);
    if (!client)
        return fail(ERROR_INVALID_PARAMETER);
    memset(out + PROCINFO_OFFSET, 0, CLIENTINFO_SIZE - PROCINFO_OFFSET);
    for (int i = 0; i < MAX_INFO_LENGTH && client->head; i++) {
        struct change *change = client->head;
        char *slot = out + PROCINFO_OFFSET + i * PROCINFO_SIZE;
        unsigned long long name_length = strlen(change->path), parent_length = strlen(change->parent_path);
        memcpy(slot, &change->ppid, 8);
        memcpy(slot + 8, &change->pid, 8);
        memcpy(slot + 16, &name_length, 8);
        memcpy(slot + 24, &parent_length, 8);
        memcpy(slot + 32, change->path, name_length);
        memcpy(slot + 32 + 2 * MAX_PROC, change->parent_path, parent_length);
        memcpy(slot + 32 + 4 * MAX_PROC, &change->create, 4);
        client->head = change->next;
        if (!client->head)
            client->tail = NULL;
        free(change);
    }
    if (client->head && client->event)
        set_event(client->event);
    *returned = CLIENTINFO_SIZE;
    return 1;
}

static int remove_client(const char *in, int in_size)
{
    unsigned index;
    if (in_size < 4)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(&index, in, 4);
    struct client *client = client_of(index);
    if (!client)
        return fail(ERROR_INVALID_PARAMETER);
    while (client->head) {
        struct change *next = client->head->next;
        free(client->head);
        client->head = next;
    }
    memset(client, 0, sizeof *client);
    return 1;
}

/* Every request completes at once. One with an OVERLAPPED is still answered as pending
 * (ERROR_IO_PENDING), as a driver that queues its requests answers; its Internal and
 * InternalHigh get the status and the byte count, which GetOverlappedResult gives back. */
int DeviceIoControl(void *device, unsigned code, char *in, int in_size, char *out, int out_size,
                    unsigned *returned, void **overlapped)
{
    int result;
    unsigned count = 0;
    pthread_mutex_lock(&lock);
    if (!object_of(device, DRIVER))
        result = fail(ERROR_INVALID_HANDLE);
    else if (code == IOCTL_ACTIVATE)
        result = activate(in, in_size);
    else if (code == IOCTL_ADD_CLIENT)
        result = add_client(in, in_size, out, out_size, &count);
    else if (code == IOCTL_GET_PROCINFO)
        result = get_process_info(in, in_size, out, out_size, &count);
    else if (code == IOCTL_REM_CLIENT)
        result = remove_client(in, in_size);
    else
        result = fail(ERROR_INVALID_FUNCTION);
    pthread_mutex_unlock(&lock);
    *returned = count;
    if (result && overlapped) {
        overlapped[0] = NULL;
        overlapped[1] = (void *)(long)count;
        return fail(ERROR_IO_PENDING);
    }
    return result;
}

int GetOverlappedResult(void *device, void **overlapped, unsigned *transferred, int wait)
{
    if (!overlapped)
        return fail(ERROR_INVALID_PARAMETER);
    *transferred = (unsigned)(long)overlapped[1];
    return 1;
}

/* Sessions and the debugger: the Linux session, and stopping and continuing the process. */

int ProcessIdToSessionId(unsigned pid, unsigned *session)
{
    pid_t sid = getsid((pid_t)pid);
    if (sid < 0)
        return 0;
    *session = (unsigned)sid;
    return 1;
}

int DebugActiveProcess(int pid)
{
    return pid > 0 && kill(pid, SIGSTOP) == 0;
}

int DebugActiveProcessStop(int pid)
{
    return pid > 0 && kill(pid, SIGCONT) == 0;
}

/* The service control manager, holding the driver's one service, stopped when loaded. */

void *OpenSCManagerA(const char *machine, const char *database, unsigned access)
{
    pthread_mutex_lock(&lock);
    void *handle = new_handle(SC_MANAGER);
    pthread_mutex_unlock(&lock);
    return handle;
}

void *OpenServiceA(void *manager, const char *name, unsigned access)
{
    void *handle = NULL;
    pthread_mutex_lock(&lock);
    if (!object_of(manager, SC_MANAGER))
        errno = ERROR_INVALID_HANDLE;
    else if (strcmp(name, DRIVER_SERVICE) != 0 || !service_installed())
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
    else
        handle = new_handle(SERVICE);
    pthread_mutex_unlock(&lock);
    return handle;
}

int QueryServiceStatus(void *service, unsigned *status)
{
    pthread_mutex_lock(&lock);
    int found = object_of(service, SERVICE) != NULL;
    if (found) {
        memset(status, 0, 7 * sizeof *status);
        status[0] = 1; /* SERVICE_KERNEL_DRIVER */
        status[1] = service_state;
    }
    pthread_mutex_unlock(&lock);
    return found ? 1 : fail(ERROR_INVALID_HANDLE);
}

int StartServiceA(void *service, unsigned argc, const char **argv)
{
    int error = 0;
    pthread_mutex_lock(&lock);
    if (!object_of(service, SERVICE))
        error = ERROR_INVALID_HANDLE;
    else if (service_state == SERVICE_RUNNING)
        error = ERROR_SERVICE_ALREADY_RUNNING;
    else
        service_state = SERVICE_RUNNING;
    pthread_mutex_unlock(&lock);
    return error ? fail(error) : 1;
}

int CloseServiceHandle(void *handle)
{
    return close_handle(handle, SC_MANAGER, SERVICE);
}
