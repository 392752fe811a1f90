/*
 * Stand-in for Windows' wlanapi.dll (the Wi-Fi card and its OS service), so that Mesure Wi-Fi runs
 * off Windows. Built into libwlanapi.so next to the exe, where Mono's DllImport("wlanapi.dll")
 * finds it. Every call reads the text file named by WLANAPI_STUB (format in sample.txt) and
 * answers in the memory layouts that Wlan (src/Wifi.cs) reads; WlanFreeMemory frees them.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_SUPPORTED 50
#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_STATE 5023
#define MAXF 10

typedef struct { char *f[MAXF]; } row;
typedef struct { char *buf; row iface, conn, *bss; int has_iface, has_conn, denied, nbss; } stub;

static const unsigned char guid[16] = { 0x5a, 0x1f, 0x3c, 0x77, 0x10, 0x2b, 0x4e, 0x49, 0x9d, 0x21, 0x6e, 0x0b, 0x8c, 0x44, 0x01, 0x02 };

static void put32(unsigned char *p, uint32_t v) { memcpy(p, &v, 4); }

static void put_ssid(unsigned char *p, const char *s)
{
    size_t n = strlen(s) > 32 ? 32 : strlen(s);
    put32(p, (uint32_t)n);
    memcpy(p + 4, s, n);
}

static void put_mac(unsigned char *p, const char *s)
{
    sscanf(s, "%hhx:%hhx:%hhx:%hhx:%hhx:%hhx", p, p + 1, p + 2, p + 3, p + 4, p + 5);
}

/* Reads the file and keeps its interface, connection, bss and denied lines (fields split on TABs). */
static void load(stub *s)
{
    memset(s, 0, sizeof *s);
    const char *path = getenv("WLANAPI_STUB");
    FILE *fp = path ? fopen(path, "rb") : NULL;
    if (!fp) return;
    fseek(fp, 0, SEEK_END);
    long size = ftell(fp);
    rewind(fp);
    s->buf = malloc(size + 1);
    s->buf[fread(s->buf, 1, size, fp)] = 0;
    fclose(fp);
    for (char *rest = s->buf, *line; (line = strsep(&rest, "\n")) != NULL;)
    {
        row r = { { 0 } };
        int n = 0;
        line[strcspn(line, "\r")] = 0;
        if (line[0] == '#' || line[0] == 0) continue;
        while (line && n < MAXF) r.f[n++] = strsep(&line, "\t");
        if (!strcmp(r.f[0], "interface") && n >= 3) { s->iface = r; s->has_iface = 1; }
        else if (!strcmp(r.f[0], "connection") && n >= 9) { s->conn = r; s->has_conn = 1; }
        else if (!strcmp(r.f[0], "denied")) s->denied = 1;
        else if (!strcmp(r.f[0], "bss") && n >= 9)
        {
            s->bss = realloc(s->bss, (s->nbss + 1) * sizeof(row));
            s->bss[s->nbss++] = r;
        }
    }
}

static void unload(stub *s) { free(s->bss); free(s->buf); }

int WlanOpenHandle(uint32_t ver, void *res, uint32_t *negotiated, void **handle)
{
    *negotiated = ver;
    *handle = (void *)1;
    return 0;
}

void WlanFreeMemory(void *p) { free(p); }

int WlanScan(void *h, const void *g, void *ssid, void *ie, void *res) { return 0; }

/* WLAN_INTERFACE_INFO_LIST: count, index, then 532-byte entries (GUID, 256 UTF-16 chars, state). */
int WlanEnumInterfaces(void *h, void *res, void **list)
{
    stub s;
    load(&s);
    unsigned char *out = calloc(1, 8 + 532);
    if (s.has_iface)
    {
        put32(out, 1);
        memcpy(out + 8, guid, 16);
        for (int i = 0; i < 255 && s.iface.f[1][i]; i++) out[8 + 16 + 2 * i] = (unsigned char)s.iface.f[1][i];
        put32(out + 8 + 528, (uint32_t)atoi(s.iface.f[2]));
    }
    unload(&s);
    *list = out;
    return 0;
}

/* Opcode 7: WLAN_CONNECTION_ATTRIBUTES; 8: channel; 0x10000102: RSSI. */
int WlanQueryInterface(void *h, const void *g, int opcode, void *res, uint32_t *size, void **data, int *type)
{
    stub s;
    load(&s);
    unsigned char *out = NULL;
    int rc = 0;
    char **f = s.conn.f;
    if (!s.has_iface) rc = ERROR_NOT_FOUND;
    else if (opcode == 7 && s.denied) rc = ERROR_ACCESS_DENIED;
    else if (opcode == 7)
    {
        out = calloc(1, 620);
        put32(out, s.has_conn ? 1 : 4);   /* connected, or disconnected */
        if (s.has_conn)
        {
            put_ssid(out + 520, f[1]);
            put_mac(out + 560, f[2]);
            put32(out + 568, (uint32_t)atoi(f[3]));
            put32(out + 576, (uint32_t)atoi(f[4]));
            put32(out + 580, (uint32_t)strtoul(f[5], NULL, 10));
            put32(out + 584, (uint32_t)strtoul(f[6], NULL, 10));
        }
    }
    else if (opcode != 8 && opcode != 0x10000102) rc = ERROR_NOT_SUPPORTED;
    else if (!s.has_conn) rc = ERROR_INVALID_STATE;
    else
    {
        out = malloc(4);
        put32(out, (uint32_t)atoi(f[opcode == 8 ? 8 : 7]));
    }
    unload(&s);
    *data = out;
    *size = out ? (opcode == 7 ? 620 : 4) : 0;
    *type = 0;
    return rc;
}

/* WLAN_BSS_LIST: total size, count, 360-byte entries, then each entry's IEs (offset from the entry). */
int WlanGetNetworkBssList(void *h, const void *g, void *ssid, int type, int secure, void *res, void **list)
{
    stub s;
    load(&s);
    int rc = !s.has_iface ? ERROR_NOT_FOUND : s.denied ? ERROR_ACCESS_DENIED : 0;
    size_t total = 8 + 360 * (size_t)s.nbss;
    for (int i = 0; i < s.nbss; i++) total += strlen(s.bss[i].f[8]) / 2;
    unsigned char *out = rc ? NULL : calloc(1, total);
    unsigned char *ie = out ? out + 8 + 360 * (size_t)s.nbss : NULL;
    for (int i = 0; out && i < s.nbss; i++)
    {
        char **f = s.bss[i].f;
        unsigned char *e = out + 8 + 360 * i;
        put_ssid(e, f[1]);
        put_mac(e + 40, f[2]);
        put32(e + 48, 1);   /* infrastructure */
        put32(e + 52, (uint32_t)atoi(f[3]));
        put32(e + 56, (uint32_t)atoi(f[4]));
        put32(e + 60, (uint32_t)atoi(f[5]));
        uint16_t cap = (uint16_t)strtol(f[6], NULL, 0);
        memcpy(e + 88, &cap, 2);
        put32(e + 92, (uint32_t)strtoul(f[7], NULL, 10));
        size_t n = strlen(f[8]) / 2;
        for (size_t k = 0; k < n; k++) sscanf(f[8] + 2 * k, "%2hhx", ie + k);
        put32(e + 352, (uint32_t)(ie - e));
        put32(e + 356, (uint32_t)n);
        ie += n;
    }
    if (out)
    {
        put32(out, (uint32_t)total);
        put32(out + 4, (uint32_t)s.nbss);
    }
    unload(&s);
    *list = out;
    return rc;
}
