/* Stand-in for the four advapi32 functions the client's ServiceHelper imports (stubs/WindowsHost):
   ChangeServiceConfig's start type goes to the SCM stand-in (127.0.0.1, port SCM_STANDIN_PORT or
   7135) as SETSTARTMODE; the other settings are left as they are, as with SERVICE_NO_CHANGE. */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef struct { char name[256]; } handle_t;

static int scm_request(const char *request, char *answer, size_t size)
{
    const char *env = getenv("SCM_STANDIN_PORT");
    struct sockaddr_in addr;
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    ssize_t n, total = 0;
    if (fd < 0) return -1;
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_port = htons(env ? atoi(env) : 7135);
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (connect(fd, (struct sockaddr *)&addr, sizeof addr) < 0 || write(fd, request, strlen(request)) < 0) { close(fd); return -1; }
    while (total < (ssize_t)size - 1 && (n = read(fd, answer + total, size - 1 - total)) > 0) total += n;
    answer[total] = 0;
    close(fd);
    return 0;
}

void *OpenSCManagerW(const uint16_t *machine, const uint16_t *database, uint32_t access)
{
    (void)machine; (void)database; (void)access;
    return calloc(1, sizeof(handle_t));
}

/* The client declares OpenService with CharSet.Auto: Mono passes UTF-8 here. */
void *OpenService(void *manager, const char *name, uint32_t access)
{
    handle_t *h;
    (void)access;
    if (manager == NULL || name == NULL) return NULL;
    h = calloc(1, sizeof(handle_t));
    strncpy(h->name, name, sizeof h->name - 1);
    return h;
}

void *OpenServiceA(void *manager, const char *name, uint32_t access) { return OpenService(manager, name, access); }

int ChangeServiceConfigW(void *service, uint32_t type, uint32_t start, uint32_t error, const uint16_t *path,
                         const uint16_t *group, void *tag, const uint16_t *dependencies, const uint16_t *user,
                         const uint16_t *password, const uint16_t *display)
{
    char request[400], answer[400];
    handle_t *h = service;
    (void)type; (void)error; (void)path; (void)group; (void)tag; (void)dependencies; (void)user; (void)password; (void)display;
    if (h == NULL || start == 0xFFFFFFFFu) return h != NULL;
    snprintf(request, sizeof request, "SETSTARTMODE\t%s\t%u\n", h->name, start);
    return scm_request(request, answer, sizeof answer) == 0 && strncmp(answer, "OK", 2) == 0;
}

int ChangeServiceConfig(void *service, uint32_t type, uint32_t start, uint32_t error, const uint16_t *path,
                        const uint16_t *group, void *tag, const uint16_t *dependencies, const uint16_t *user,
                        const uint16_t *password, const uint16_t *display)
{
    return ChangeServiceConfigW(service, type, start, error, path, group, tag, dependencies, user, password, display);
}

int CloseServiceHandle(void *handle)
{
    free(handle);
    return 1;
}
