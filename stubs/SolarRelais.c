/*
 * Stand-in for SolarRelais.exe, the relay helper shipped in the game client's
 * folder (not part of this project). Built by the tests with cc and copied into
 * a client folder as SolarRelais.exe.
 *
 * Started as: SolarRelais.exe --client "<dir>"
 * It listens on two loopback ports (the client's and the updater's), writes
 * relais.json into the launcher's settings folder (Solar under the user's
 * application data: $XDG_CONFIG_HOME, else ~/.config) with the fields Relais.cs
 * reads, and stays running until it is stopped.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>

/* A socket listening on 127.0.0.1; its port, or 0 when none could be had. */
static int listen_loopback(void)
{
    struct sockaddr_in addr;
    socklen_t len = sizeof addr;
    int s = socket(AF_INET, SOCK_STREAM, 0);
    if (s < 0) return 0;
    memset(&addr, 0, sizeof addr);
    addr.sin_family = AF_INET;
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (bind(s, (struct sockaddr *)&addr, sizeof addr) < 0 || listen(s, 8) < 0
        || getsockname(s, (struct sockaddr *)&addr, &len) < 0)
    { close(s); return 0; }
    return ntohs(addr.sin_port);
}

/* Writes a JSON string, escaping quotes and backslashes. */
static void put_string(FILE *f, const char *s)
{
    fputc('"', f);
    for (; *s; s++)
    {
        if (*s == '"' || *s == '\\') fputc('\\', f);
        fputc(*s, f);
    }
    fputc('"', f);
}

int main(int argc, char **argv)
{
    const char *client = NULL, *config = getenv("XDG_CONFIG_HOME"), *home = getenv("HOME");
    char folder[4096], path[4200], tmp[4300];
    for (int i = 1; i + 1 < argc; i++)
        if (strcmp(argv[i], "--client") == 0) client = argv[i + 1];
    if (client == NULL) { fprintf(stderr, "usage: SolarRelais.exe --client <dir>\n"); return 2; }

    if (config != NULL && *config) snprintf(folder, sizeof folder, "%s/Solar", config);
    else snprintf(folder, sizeof folder, "%s/.config/Solar", home ? home : ".");
    mkdir(folder, 0755);

    int clientPort = listen_loopback(), updaterPort = listen_loopback();
    snprintf(path, sizeof path, "%s/relais.json", folder);
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *f = fopen(tmp, "w");
    if (f == NULL) { perror(tmp); return 1; }
    fprintf(f, "{\"Pid\":%d,\"ClientPort\":%d,\"UpdaterPort\":%d,\"HasReg\":%s,\"ClientDir\":",
            (int)getpid(), clientPort, updaterPort, clientPort > 0 ? "true" : "false");
    put_string(f, client);
    fputs("}\n", f);
    fclose(f);
    /* Renamed into place, so the launcher never reads a half-written file. */
    if (rename(tmp, path) != 0) { perror(path); return 1; }

    for (;;) pause();
}
