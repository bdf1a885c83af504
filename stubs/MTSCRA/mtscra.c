/*
 * Stand-in for the reader maker's native MTSCRA.DLL, which can't be had here: a simulated V5 reader.
 * Only the exports that the called MTSCRAWrapper members use. It keeps the reader, application and DRL tags
 * (databases 0..4, slots 1..16) and the CA public keys (slots 1..51) written to it; the MAC is not checked.
 * src/BelteRio/BelteRio.csproj builds it with cc on Linux to MTSCRA.DLL.so; on Windows the real DLL is used.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef void (*state_callback)(unsigned int state);
typedef void (*response_callback)(const char *hex);

#define DATABASES 5
#define SLOTS 17
#define KEY_SLOTS 52
#define MAX_TAGS 128
#define RESPONSE_SIZE 65536

struct tag { char id[9]; char *value; };
struct store { int count; struct tag tags[MAX_TAGS]; };

static const char *device_name = "USB1";
static const char *serial = "B5V12345";
static const char *firmware = "1000003355 A";
static const char *ksn = "FFFF9876543210E00001";

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static state_callback on_state;
static response_callback on_extended;
static void *kept_callbacks[8];
static int connected;
static int result_code;
static struct store stores[3][DATABASES][SLOTS]; /* reader, application, DRL */
static char *keys[DATABASES][KEY_SLOTS];

static int hex(const char *s, int digits)
{
    char buffer[9] = { 0 };
    memcpy(buffer, s, digits);
    return (int)strtol(buffer, NULL, 16);
}

static int is_hex(const char *s)
{
    size_t n = strlen(s);
    return n % 2 == 0 && strspn(s, "0123456789ABCDEFabcdef") == n;
}

static void ascii_to_hex(const char *text, char *out)
{
    for (; *text; text++, out += 2)
        sprintf(out, "%02X", (unsigned char)*text);
    *out = 0;
}

/* Length in hex digits of the tag at s: more bytes follow when the low five bits of the first are all set */
static int tag_size(const char *s, int available)
{
    int i = 2;
    if ((hex(s, 2) & 0x1F) == 0x1F) {
        while (i + 2 <= available && (hex(s + i, 2) & 0x80)) i += 2;
        i += 2;
    }
    return i;
}

/* Parse the TLV at s; returns the hex digits it takes, -1 when it runs past available */
static int parse_tlv(const char *s, int available, char *id, const char **value, int *value_size)
{
    if (available < 4) return -1;
    int t = tag_size(s, available);
    if (t > 8 || t + 2 > available) return -1;
    memcpy(id, s, t);
    id[t] = 0;
    int length = hex(s + t, 2), header = t + 2;
    if (length > 0x80) {
        int extra = (length & 0x7F) * 2;
        if (extra > 8 || header + extra > available) return -1;
        length = hex(s + header, extra);
        header += extra;
    }
    if (header + length * 2 > available) return -1;
    *value = s + header;
    *value_size = length * 2;
    return header + length * 2;
}

static void append_tlv(char *out, const char *id, const char *value)
{
    int length = (int)strlen(value) / 2;
    out += strlen(out);
    if (length < 0x80) sprintf(out, "%s%02X%s", id, length, value);
    else if (length < 0x100) sprintf(out, "%s81%02X%s", id, length, value);
    else sprintf(out, "%s82%04X%s", id, length, value);
}

static void merge(struct store *store, const char *id, const char *value, int value_size)
{
    int i = 0;
    while (i < store->count && strcasecmp(store->tags[i].id, id) != 0) i++;
    if (i == store->count) {
        if (store->count == MAX_TAGS) return;
        strcpy(store->tags[store->count++].id, id);
    } else {
        free(store->tags[i].value);
    }
    store->tags[i].value = strndup(value, value_size);
}

static void clear(struct store *store)
{
    for (int i = 0; i < store->count; i++) free(store->tags[i].value);
    store->count = 0;
}

/* data: slot, mode (0F all, else the tags listed in FA), database, [FA tag ids] */
static int read_tags(struct store (*kind)[SLOTS], const char *data, char *payload)
{
    if (strlen(data) < 6) return 1;
    int slot = hex(data, 2), mode = hex(data + 2, 2), db = hex(data + 4, 2);
    if (db >= DATABASES || slot < 1 || slot >= SLOTS) return 1;
    struct store *store = &kind[db][slot];
    char content[RESPONSE_SIZE / 2] = "", id[9];
    if (mode == 0x0F) {
        for (int i = 0; i < store->count; i++) append_tlv(content, store->tags[i].id, store->tags[i].value);
    } else {
        const char *ids;
        int ids_size;
        if (parse_tlv(data + 6, (int)strlen(data + 6), id, &ids, &ids_size) < 0) return 1;
        for (int i = 0; i < ids_size; ) {
            int t = tag_size(ids + i, ids_size - i);
            if (t > 8) return 1;
            memcpy(id, ids + i, t);
            id[t] = 0;
            i += t;
            for (int j = 0; j < store->count; j++)
                if (strcasecmp(store->tags[j].id, id) == 0) append_tlv(content, store->tags[j].id, store->tags[j].value);
        }
    }
    sprintf(payload, "%02X%02X", slot, db);
    append_tlv(payload, "FA", content);
    return 0;
}

/* data: 00, slot, operation (01 write, FF clear the database), database, DSN (16 bytes), [FA with TLVs], MAC (4 bytes) */
static int write_tags(int kind, const char *data)
{
    int size = (int)strlen(data);
    if (size < 48) return 1;
    int slot = hex(data + 2, 2), operation = hex(data + 4, 2), db = hex(data + 6, 2);
    if (db >= DATABASES || slot < 1 || slot >= SLOTS) return 1;
    if (operation == 0xFF) {
        for (int k = 0; k < 3; k++)
            for (int s = 0; s < SLOTS; s++) clear(&stores[k][db][s]);
        return 0;
    }
    char id[9];
    const char *tlvs, *value;
    int tlvs_size, value_size;
    if (parse_tlv(data + 40, size - 48, id, &tlvs, &tlvs_size) < 0) return 1;
    for (int i = 0, used; i < tlvs_size; i += used) {
        used = parse_tlv(tlvs + i, tlvs_size - i, id, &value, &value_size);
        if (used < 0) return 1;
        merge(&stores[kind][db][slot], id, value, value_size);
    }
    return 0;
}

/* data: 00, slot, operation (01 load the key of FA into the slot, 00 clear all keys), database, DSN, [FA], MAC */
static int write_key(const char *data)
{
    int size = (int)strlen(data);
    if (size < 48) return 1;
    int slot = hex(data + 2, 2), operation = hex(data + 4, 2), db = hex(data + 6, 2);
    if (db >= DATABASES) return 1;
    if (operation == 0x00) {
        for (int s = 0; s < KEY_SLOTS; s++) { free(keys[db][s]); keys[db][s] = NULL; }
        return 0;
    }
    char id[9];
    const char *content, *value;
    int content_size, value_size, empty = 1;
    if (slot < 1 || slot >= KEY_SLOTS || parse_tlv(data + 40, size - 48, id, &content, &content_size) < 0) return 1;
    for (int i = 0, used; i < content_size; i += used) {
        used = parse_tlv(content + i, content_size - i, id, &value, &value_size);
        if (used < 0) return 1;
        if (value_size != 2 || hex(value, 2) != 0) empty = 0;
    }
    free(keys[db][slot]);
    keys[db][slot] = empty ? NULL : strndup(content, content_size);
    return 0;
}

/* data: slot, 0F, database */
static int read_key(const char *data, char *payload)
{
    if (strlen(data) < 6) return 1;
    int slot = hex(data, 2), db = hex(data + 4, 2);
    if (db >= DATABASES || slot < 1 || slot >= KEY_SLOTS) return 1;
    sprintf(payload, "%02X%02X", slot, db);
    append_tlv(payload, "FA", keys[db][slot] ? keys[db][slot] : "");
    return 0;
}

/* command: CCCC LLLL data; response: status, payload length, payload */
static void extended(const char *command, char *response)
{
    static char payload[RESPONSE_SIZE - 8];
    const char *data = strlen(command) >= 8 ? command + 8 : "";
    int status = 1;
    payload[0] = 0;
    switch (hex(command, 4)) {
    case 0x0306: status = read_tags(stores[0], data, payload); break;
    case 0x0308: status = read_tags(stores[1], data, payload); break;
    case 0x0313: status = read_tags(stores[2], data, payload); break;
    case 0x0305: status = write_tags(0, data); break;
    case 0x0307: status = write_tags(1, data); break;
    case 0x0312: status = write_tags(2, data); break;
    case 0x0309: status = write_key(data); break;
    case 0x030A: status = read_key(data, payload); break;
    case 0x030C:
    case 0x030E: status = 0; break;
    }
    if (status) payload[0] = 0;
    sprintf(response, "%04X%04X%s", status, (int)strlen(payload) / 2, payload);
}

const char *MTUSCRAGetDeviceList(void)
{
    return device_name;
}

unsigned int MTUSCRAOpenDevice(const char *name)
{
    if (name && *name && strcmp(name, device_name) != 0) return 1;
    pthread_mutex_lock(&lock);
    int changed = !connected;
    connected = 1;
    pthread_mutex_unlock(&lock);
    if (changed && on_state) on_state(1);
    return 0;
}

unsigned int MTUSCRACloseDevice(void)
{
    pthread_mutex_lock(&lock);
    int changed = connected;
    connected = 0;
    pthread_mutex_unlock(&lock);
    if (changed && on_state) on_state(0);
    return 0;
}

int IsDeviceConnected(void)
{
    return connected;
}

int GetResultCode(void)
{
    return result_code;
}

/* command: 0000 firmware, 0003 serial number, 21 UIK (DSN and KSN), 15 security level, 0200 reset */
const char *SendCommand(const char *command)
{
    static __thread char out[256];
    pthread_mutex_lock(&lock);
    out[0] = 0;
    result_code = 0;
    if (!connected) result_code = 1;
    else if (strcmp(command, "0000") == 0) ascii_to_hex(firmware, out);
    else if (strcmp(command, "0003") == 0) ascii_to_hex(serial, out);
    else if (strcmp(command, "21") == 0) {
        ascii_to_hex(serial, out);
        memset(out + strlen(out), '0', 32 - strlen(out));
        strcpy(out + 32, ksn);
    }
    else if (strcmp(command, "15") == 0) strcpy(out, "03");
    else if (strcmp(command, "0200") != 0) result_code = 2;
    pthread_mutex_unlock(&lock);
    return out;
}

int SendExtendedCommand(const char *command)
{
    char *response = malloc(RESPONSE_SIZE);
    pthread_mutex_lock(&lock);
    int accepted = connected && strlen(command) >= 8 && is_hex(command);
    if (accepted) {
        extended(command, response);
        result_code = 0;
    }
    pthread_mutex_unlock(&lock);
    if (accepted && on_extended) on_extended(response);
    free(response);
    return accepted ? 0 : 1;
}

void MTUSCRADeviceStateChangedNotify(state_callback callback) { on_state = callback; }
void OnDeviceExtendedResponse(response_callback callback) { on_extended = callback; }
void MTUSCRACardDataStateChangedNotify(void *callback) { kept_callbacks[0] = callback; }
void OnTransactionStatus(void *callback) { kept_callbacks[1] = callback; }
void OnDisplayMessageRequest(void *callback) { kept_callbacks[2] = callback; }
void OnUserSelectionRequest(void *callback) { kept_callbacks[3] = callback; }
void OnARQCReceived(void *callback) { kept_callbacks[4] = callback; }
void OnTransactionResult(void *callback) { kept_callbacks[5] = callback; }
void OnDataReceived(void *callback) { kept_callbacks[6] = callback; }
void OnDeviceResponse(void *callback) { kept_callbacks[7] = callback; }
