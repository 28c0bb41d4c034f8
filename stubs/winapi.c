/*
 * ComPortCleaner stand-in for the Windows device tree and registry (setupapi.dll, cfgmgr32.dll and
 * advapi32.dll), used where Windows is not. It exports only the calls that DeviceManager makes and
 * answers them from the device list named by the DEVICE_LIST environment variable, one node a line:
 *   instance ID|present (1 or 0)|friendly name|PortName value|location paths, ';' between|parent's instance ID
 * An empty field means the node has no such property. Lines starting with '#' are skipped.
 * On Windows the real DLLs serve and this file is not used.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

enum { ID, PRESENT, NAME, PORT, PATHS, PARENT, FIELDS };

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define CR_BUFFER_SMALL 0x1A
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_NO_SUCH_VALUE 0x25
#define CM_DRP_FRIENDLYNAME 0x0D
#define CM_DRP_LOCATION_PATHS 0x24

typedef struct
{
    uint32_t cbSize;
    uint8_t ClassGuid[16];
    uint32_t DevInst;
    void *Reserved;
} SP_DEVINFO_DATA;

typedef struct
{
    char *line;
    char *field[FIELDS];
} Node;

/* The list is global: a DevInst (index + 1) then serves the cfgmgr32 and advapi32 calls too. */
static Node *nodes;
static uint32_t count;

static Node *node_of(uint32_t devInst)
{
    return devInst >= 1 && devInst <= count ? &nodes[devInst - 1] : NULL;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    (void)set;
    for (uint32_t i = 0; i < count; i++) free(nodes[i].line);
    free(nodes);
    nodes = NULL;
    count = 0;
    return 1;
}

void *SetupDiGetClassDevs(const void *classGuid, const char *enumerator, void *hwndParent, uint32_t flags)
{
    (void)classGuid; (void)enumerator; (void)hwndParent; (void)flags;
    const char *path = getenv("DEVICE_LIST");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return INVALID_HANDLE_VALUE;

    SetupDiDestroyDeviceInfoList(NULL);
    char *line = NULL;
    size_t cap = 0;
    while (getline(&line, &cap, f) >= 0)
    {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0' || line[0] == '#') continue;
        nodes = realloc(nodes, (count + 1) * sizeof(Node));
        Node *n = &nodes[count++];
        char *rest = n->line = strdup(line);
        for (int i = 0; i < FIELDS; i++)
        {
            char *value = strsep(&rest, "|");
            n->field[i] = value ? value : "";
        }
    }
    free(line);
    fclose(f);
    return &nodes;
}

int SetupDiEnumDeviceInfo(void *set, uint32_t memberIndex, SP_DEVINFO_DATA *data)
{
    (void)set;
    if (memberIndex >= count) return 0;
    data->DevInst = memberIndex + 1;
    return 1;
}

int SetupDiGetDeviceInstanceId(void *set, SP_DEVINFO_DATA *data, char *id, uint32_t size, uint32_t *requiredSize)
{
    (void)set;
    Node *n = node_of(data->DevInst);
    if (!n) return 0;
    uint32_t need = (uint32_t)strlen(n->field[ID]) + 1;
    if (requiredSize) *requiredSize = need;
    if (need > size) return 0;
    memcpy(id, n->field[ID], need);
    return 1;
}

/* The key handle is the node's DevInst. */
void *SetupDiOpenDevRegKey(void *set, SP_DEVINFO_DATA *data, uint32_t scope, uint32_t hwProfile, uint32_t keyType, uint32_t samDesired)
{
    (void)set; (void)scope; (void)hwProfile; (void)keyType; (void)samDesired;
    return node_of(data->DevInst) ? (void *)(uintptr_t)data->DevInst : INVALID_HANDLE_VALUE;
}

int32_t RegQueryValueEx(void *key, const char *valueName, int32_t reserved, uint32_t *type, char *data, uint32_t *size)
{
    (void)reserved;
    Node *n = node_of((uint32_t)(uintptr_t)key);
    if (!n || strcasecmp(valueName, "PortName") != 0 || n->field[PORT][0] == '\0') return ERROR_FILE_NOT_FOUND;
    uint32_t need = (uint32_t)strlen(n->field[PORT]) + 1;
    *type = 1; /* REG_SZ */
    if (need > *size)
    {
        *size = need;
        return ERROR_MORE_DATA;
    }
    memcpy(data, n->field[PORT], need);
    *size = need;
    return 0;
}

int32_t RegCloseKey(void *key)
{
    (void)key;
    return 0;
}

int32_t CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t devInst, uint32_t flags)
{
    (void)flags;
    Node *n = node_of(devInst);
    *status = *problem = 0;
    return n && strcmp(n->field[PRESENT], "1") == 0 ? 0 : CR_NO_SUCH_DEVNODE;
}

int32_t CM_Get_Parent(int32_t *parent, uint32_t devInst, uint32_t flags)
{
    (void)flags;
    Node *n = node_of(devInst);
    for (uint32_t i = 0; n && n->field[PARENT][0] && i < count; i++)
    {
        if (strcasecmp(nodes[i].field[ID], n->field[PARENT]) == 0)
        {
            *parent = (int32_t)(i + 1);
            return 0;
        }
    }
    return CR_NO_SUCH_DEVNODE;
}

/* Writes UTF-8 text as UTF-16LE code units, with sep turned into NUL; returns the bytes written. */
static uint32_t to_utf16le(const char *text, char sep, uint8_t *out)
{
    const unsigned char *p = (const unsigned char *)text;
    uint32_t len = 0;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3Fu >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c == (unsigned char)sep) c = 0;
        if (c >= 0x10000)
        {
            uint32_t high = 0xD800 | ((c - 0x10000) >> 10);
            out[len++] = (uint8_t)high;
            out[len++] = (uint8_t)(high >> 8);
            c = 0xDC00 | (c & 0x3FF);
        }
        out[len++] = (uint8_t)c;
        out[len++] = (uint8_t)(c >> 8);
    }
    return len;
}

int32_t CM_Get_DevNode_Registry_Property(int32_t devInst, uint32_t property, uint32_t *type, uint8_t *buffer, uint32_t *length, uint32_t flags)
{
    (void)flags;
    Node *n = node_of((uint32_t)devInst);
    int multi = property == CM_DRP_LOCATION_PATHS;
    if (!n || (property != CM_DRP_FRIENDLYNAME && !multi)) return CR_NO_SUCH_VALUE;
    const char *text = n->field[multi ? PATHS : NAME];
    if (text[0] == '\0') return CR_NO_SUCH_VALUE;

    /* Each UTF-8 byte gives at most one UTF-16 unit; the closing NULs take two more. */
    uint8_t *wide = calloc(strlen(text) + 2, 2);
    uint32_t need = to_utf16le(text, multi ? ';' : '\0', wide) + (multi ? 4 : 2);
    int32_t result = 0;
    *type = multi ? 7 : 1; /* REG_MULTI_SZ or REG_SZ */
    if (need > *length) result = CR_BUFFER_SMALL;
    else memcpy(buffer, wide, need);
    *length = need;
    free(wide);
    return result;
}
