/* Stands in for Windows' Restart Manager (rstrtmgr.dll) under Mono, for src/WindowsFileHolders.cs:
 * the holders of a file are the processes with a link in /proc/<pid>/fd that points at it. */
#include <dirent.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* Laid out as WindowsFileHolders' RmProcessInfo: 668 bytes, text in UTF-16. */
typedef struct {
    int32_t pid;
    uint32_t start_time[2];
    uint16_t app_name[256], service_name[64];
    uint32_t application_type, app_status, session_id, restartable;
} RmProcessInfo;

/* One session at a time is enough: WindowsFileHolders ends each before it opens the next. It keeps the
 * canonical paths it asks about. */
static int open_session;
static char **files;
static size_t nfiles;
#define BAD(s) ((s) != 1 || !open_session)

int RmStartSession(uint32_t *session, int reserved, const uint16_t *key)
{
    if (open_session)
        return 353; /* ERROR_MAX_SESSIONS_REACHED */
    open_session = *session = 1;
    return 0;
}

int RmRegisterResources(uint32_t s, uint32_t count, const uint16_t **names,
                        uint32_t napps, void *apps, uint32_t nservices, const uint16_t **services)
{
    if (BAD(s))
        return 87; /* ERROR_INVALID_PARAMETER */
    files = realloc(files, (nfiles + count) * sizeof(char *));
    for (uint32_t i = 0; i < count; i++) {
        /* Mono hands over UTF-16 (Linux's wchar_t is 4 bytes); paths here are UTF-8. */
        size_t n = 0;
        while (names[i][n])
            n++;
        size_t in = 2 * n, out = 4 * n + 1;
        char *path = calloc(out, 1), *src = (char *)names[i], *dst = path;
        iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
        iconv(cd, &src, &in, &dst, &out);
        iconv_close(cd);
        /* fd links hold canonical paths; a file that does not exist cannot be held. */
        char *real = realpath(path, NULL);
        free(path);
        if (real)
            files[nfiles++] = real;
    }
    return 0;
}

static int holds(const char *pid)
{
    char dir[300], target[4096];
    snprintf(dir, sizeof dir, "/proc/%s/fd", pid);
    DIR *d = opendir(dir);
    struct dirent *e;
    int found = 0;
    while (d && !found && (e = readdir(d))) {
        snprintf(dir, sizeof dir, "/proc/%s/fd/%s", pid, e->d_name);
        ssize_t n = readlink(dir, target, sizeof target - 1);
        target[n < 0 ? 0 : n] = 0;
        for (size_t i = 0; i < nfiles && !found; i++)
            found = strcmp(target, files[i]) == 0;
    }
    if (d)
        closedir(d);
    return found;
}

int RmGetList(uint32_t s, uint32_t *needed, uint32_t *listed, RmProcessInfo *info, uint32_t *reboot_reasons)
{
    if (BAD(s))
        return 87;
    uint32_t count = 0;
    DIR *proc = opendir("/proc");
    struct dirent *e;
    while ((e = readdir(proc))) {
        if (atoi(e->d_name) <= 0 || !holds(e->d_name))
            continue;
        if (count < *listed) {
            RmProcessInfo *r = memset(&info[count], 0, sizeof *info);
            char path[300], comm[32] = "";
            snprintf(path, sizeof path, "/proc/%s/comm", e->d_name);
            FILE *f = fopen(path, "r");
            if (f && !fgets(comm, sizeof comm, f))
                comm[0] = 0;
            if (f)
                fclose(f);
            r->pid = atoi(e->d_name);
            r->app_status = 1; /* RmStatusRunning */
            /* comm is at most 15 bytes; each byte widens to one UTF-16 unit. */
            for (int i = 0; comm[i] && comm[i] != '\n'; i++)
                r->app_name[i] = (unsigned char)comm[i];
        }
        count++;
    }
    closedir(proc);
    *needed = count;
    *reboot_reasons = 0;
    /* Too small a buffer answers ERROR_MORE_DATA with the count, so the caller can ask again. */
    if (count > *listed)
        return 234;
    *listed = count;
    return 0;
}

int RmEndSession(uint32_t s)
{
    if (BAD(s))
        return 87;
    while (nfiles)
        free(files[--nfiles]);
    free(files);
    files = NULL;
    open_session = 0;
    return 0;
}
