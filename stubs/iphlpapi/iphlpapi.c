/*
 * Stand-in for Windows' IP Helper API (iphlpapi.dll), built with gcc as iphlpapi.dll.so so that
 * the DllImport of "iphlpapi.dll" finds it on Linux. It exports GetExtendedTcpTable for AF_INET
 * and TCP_TABLE_OWNER_PID_ALL only: one MIB_TCPROW_OWNER_PID row per line of /proc/net/tcp, with
 * the owning pid found by matching the line's inode to a socket:[inode] link under /proc/<pid>/fd.
 * bOrder is ignored; rows come in the kernel's order.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define AF_INET_WIN 2
#define TCP_TABLE_OWNER_PID_ALL 5

typedef unsigned int DWORD;

typedef struct
{
    DWORD dwState;
    DWORD dwLocalAddr;
    DWORD dwLocalPort;
    DWORD dwRemoteAddr;
    DWORD dwRemotePort;
    DWORD dwOwningPid;
} MIB_TCPROW_OWNER_PID;

typedef struct
{
    DWORD dwNumEntries;
    MIB_TCPROW_OWNER_PID table[1];
} MIB_TCPTABLE_OWNER_PID;

/* MIB_TCP_STATE for each Linux TCP state number (1 ESTABLISHED ... 11 CLOSING). */
static const DWORD states[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

/* The port in network byte order in the low 16 bits, as the Windows table holds it. */
static DWORD port_to_network(unsigned int port)
{
    unsigned char bytes[4] = { (unsigned char)(port >> 8), (unsigned char)port, 0, 0 };
    DWORD value;
    memcpy(&value, bytes, sizeof value);
    return value;
}

/* One pass over every process's descriptors: a socket:[inode] link gives its row that pid. */
static void set_owners(MIB_TCPROW_OWNER_PID *rows, const unsigned long *inodes, DWORD count)
{
    char link[64], path[600];
    DIR *proc, *fds;
    struct dirent *p, *f;
    unsigned long inode;

    if ((proc = opendir("/proc")) == NULL)
        return;
    while ((p = readdir(proc)) != NULL)
    {
        if (p->d_name[0] < '0' || p->d_name[0] > '9')
            continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        if ((fds = opendir(path)) == NULL)
            continue;
        while ((f = readdir(fds)) != NULL)
        {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            if (n <= 0)
                continue;
            link[n] = 0;
            if (sscanf(link, "socket:[%lu]", &inode) != 1)
                continue;
            for (DWORD i = 0; i < count; i++)
                if (inodes[i] == inode)
                    rows[i].dwOwningPid = (DWORD)strtoul(p->d_name, NULL, 10);
        }
        closedir(fds);
    }
    closedir(proc);
}

DWORD GetExtendedTcpTable(void *pTcpTable, DWORD *pdwSize, int bOrder, DWORD ulAf, int TableClass, DWORD Reserved)
{
    char line[512];
    MIB_TCPROW_OWNER_PID *rows = NULL;
    unsigned long *inodes = NULL;
    DWORD count = 0, capacity = 0, needed;
    FILE *file;

    (void)bOrder;
    (void)Reserved;
    if (pdwSize == NULL || ulAf != AF_INET_WIN || TableClass != TCP_TABLE_OWNER_PID_ALL)
        return ERROR_INVALID_PARAMETER;
    if ((file = fopen("/proc/net/tcp", "r")) == NULL)
        return ERROR_INVALID_PARAMETER;

    fgets(line, sizeof line, file); /* column headings */
    while (fgets(line, sizeof line, file) != NULL)
    {
        unsigned int localAddr, localPort, remoteAddr, remotePort, state;
        unsigned long inode;
        if (sscanf(line, " %*d: %8X:%4X %8X:%4X %2X %*s %*s %*s %*s %*s %lu",
                   &localAddr, &localPort, &remoteAddr, &remotePort, &state, &inode) != 6)
            continue;
        if (count == capacity)
        {
            capacity = capacity ? capacity * 2 : 64;
            rows = realloc(rows, capacity * sizeof *rows);
            inodes = realloc(inodes, capacity * sizeof *inodes);
        }
        /* /proc prints each address as the 32-bit value as it lies in memory, i.e. network order. */
        rows[count].dwState = state < sizeof states / sizeof *states ? states[state] : 0;
        rows[count].dwLocalAddr = localAddr;
        rows[count].dwLocalPort = port_to_network(localPort);
        rows[count].dwRemoteAddr = remoteAddr;
        rows[count].dwRemotePort = port_to_network(remotePort);
        rows[count].dwOwningPid = 0;
        inodes[count] = inode;
        count++;
    }
    fclose(file);

    needed = sizeof(DWORD) + count * sizeof(MIB_TCPROW_OWNER_PID);
    if (pTcpTable == NULL || *pdwSize < needed)
    {
        *pdwSize = needed;
        free(rows);
        free(inodes);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    set_owners(rows, inodes, count);
    ((MIB_TCPTABLE_OWNER_PID *)pTcpTable)->dwNumEntries = count;
    if (count > 0)
        memcpy(((MIB_TCPTABLE_OWNER_PID *)pTcpTable)->table, rows, count * sizeof *rows);
    free(rows);
    free(inodes);
    return NO_ERROR;
}
