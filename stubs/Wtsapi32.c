/* Stand-in for the Windows host's Wtsapi32.dll, for machines without Windows.
 * WTSQuerySessionInformation answers the user name (class 5) of the given session id, taken from the
 * owner of a process of this machine in that session, and the host name as the domain (class 7).
 * WTSFreeMemory frees what it handed out. */
#define _GNU_SOURCE
#include <dirent.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

enum { USER_NAME = 5, DOMAIN_NAME = 7 };

/* The owner uid of a process whose session id is sessionId, or -1. */
static long session_owner(int sessionId)
{
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    long owner = -1;
    if (!proc) return -1;
    while (owner < 0 && (entry = readdir(proc)) != NULL) {
        char path[300], line[1024];
        FILE *stat_file;
        if (entry->d_name[0] < '0' || entry->d_name[0] > '9') continue;
        snprintf(path, sizeof path, "/proc/%s/stat", entry->d_name);
        stat_file = fopen(path, "r");
        if (!stat_file) continue;
        if (fgets(line, sizeof line, stat_file)) {
            /* Fields after the command name: state ppid pgrp session ... */
            char *after_name = strrchr(line, ')');
            int session = -1;
            struct stat owner_stat;
            if (after_name && sscanf(after_name + 1, " %*c %*d %*d %d", &session) == 1 && session == sessionId) {
                snprintf(path, sizeof path, "/proc/%s", entry->d_name);
                if (stat(path, &owner_stat) == 0) owner = (long)owner_stat.st_uid;
            }
        }
        fclose(stat_file);
    }
    closedir(proc);
    return owner;
}

int WTSQuerySessionInformation(void *server, int sessionId, int infoClass, char **buffer, int *bytesReturned)
{
    char text[256] = "";
    (void)server;
    *buffer = NULL;
    *bytesReturned = 0;
    if (infoClass == USER_NAME) {
        long uid = session_owner(sessionId);
        struct passwd *user = uid < 0 ? NULL : getpwuid((uid_t)uid);
        if (!user) return 0;
        snprintf(text, sizeof text, "%s", user->pw_name);
    } else if (infoClass == DOMAIN_NAME) {
        if (gethostname(text, sizeof text - 1) != 0) return 0;
    } else {
        return 0;
    }
    *buffer = strdup(text);
    if (!*buffer) return 0;
    *bytesReturned = (int)strlen(text) + 1;
    return 1;
}

void WTSFreeMemory(void *pointer)
{
    free(pointer);
}
