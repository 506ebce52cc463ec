/* Stand-in for Windows' Remote Desktop Services API (wtsapi32.dll), with only the calls that cli.cs makes.
   The sessions come from a plain session table, a line a session: id station [user [domain]]
   (no user: nobody holds it). Its path is $WTS_SESSIONS, by default "sessions" in the working folder. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* laid out as cli.cs declares it */
typedef struct
{
    int SessionID;
    char *pWinStationName;
    int State;
} WTS_SESSION_INFO;

enum { WTSActive = 0, WTSConnected = 1 };
enum { WTSUserName = 5, WTSDomainName = 7 };

#define FIELD 128

/* reads the next row of the table; fields it lacks are left empty */
static int next_row(FILE *table, int *id, char *station, char *user, char *domain)
{
    char line[4 * FIELD];

    while (fgets(line, sizeof line, table))
    {
        station[0] = user[0] = domain[0] = '\0';
        if (sscanf(line, "%d %127s %127s %127s", id, station, user, domain) >= 2)
            return 1;
    }
    return 0;
}

/* the server handle is the path of its session table */
void *WTSOpenServer(const char *name)
{
    const char *path = getenv("WTS_SESSIONS");
    return strdup(path ? path : "sessions");
}

void WTSCloseServer(void *server)
{
    free(server);
}

/* one block: the array, then the station names it points at */
int WTSEnumerateSessions(void *server, int reserved, int version, WTS_SESSION_INFO **sessions, int *count)
{
    char station[FIELD], user[FIELD], domain[FIELD];
    int id, n = 0;
    FILE *table = fopen(server, "r");

    if (!table)
        return 0;
    while (next_row(table, &id, station, user, domain))
        n++;

    WTS_SESSION_INFO *info = malloc(n * (sizeof *info + FIELD) + 1);
    char *names = (char *)(info + n);

    rewind(table);
    for (int i = 0; i < n && next_row(table, &id, station, user, domain); i++)
    {
        info[i].SessionID = id;
        info[i].pWinStationName = strcpy(names + i * FIELD, station);
        info[i].State = user[0] ? WTSActive : WTSConnected;
    }
    fclose(table);

    *sessions = info;
    *count = n;
    return 1;
}

int WTSQuerySessionInformation(void *server, int sessionId, int infoClass, char **buffer, unsigned *bytes)
{
    char station[FIELD], user[FIELD], domain[FIELD];
    int id, found = 0;
    FILE *table;

    *buffer = NULL;
    *bytes = 0;
    if ((infoClass != WTSUserName && infoClass != WTSDomainName) || !(table = fopen(server, "r")))
        return 0;
    while (!found && next_row(table, &id, station, user, domain))
        found = id == sessionId;
    fclose(table);
    if (!found)
        return 0;

    *buffer = strdup(infoClass == WTSUserName ? user : domain);
    *bytes = strlen(*buffer) + 1;
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}
