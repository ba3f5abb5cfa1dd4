/* Stand-in for Windows' winscard.dll (the PC/SC API) with an ACR122U-style reader and NTAG213 tags.
 * It is not the real PC/SC service nor a device: it lets the bridge's own code run on a machine that
 * has neither, by modelling them with files.
 * - The service is the folder named by WINSCARD_READERS (else "readers" in the working directory).
 * - Each file in it is a reader named as the file; an empty file is a reader with no tag.
 * - A non-empty file is the NTAG213 on that reader: its 45 pages as hex text, a page a line,
 *   pages the file lacks read as 00. Each command reads it afresh; a write saves it at once. */
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define API __attribute__((visibility("default")))

typedef int32_t LONG;
typedef uint32_t DWORD;
typedef uintptr_t SCARDHANDLE;
typedef struct { DWORD dwProtocol; DWORD cbPciLength; } SCARD_IO_REQUEST;

#define SCARD_S_SUCCESS 0
#define SCARD_E_INVALID_HANDLE ((LONG)0x80100003)
#define SCARD_E_INSUFFICIENT_BUFFER ((LONG)0x80100008)
#define SCARD_E_UNKNOWN_READER ((LONG)0x80100009)
#define SCARD_E_NO_SERVICE ((LONG)0x8010001D)
#define SCARD_E_NO_READERS_AVAILABLE ((LONG)0x8010002E)
#define SCARD_W_REMOVED_CARD ((LONG)0x80100069)
#define SCARD_PROTOCOL_T1 2
#define PAGES 45

/* A context is the readers folder; a card is its reader's file. */
typedef struct { char path[PATH_MAX + NAME_MAX + 2]; } handle;

static LONG open_handle(const char *path, SCARDHANDLE *out)
{
    handle *h = calloc(1, sizeof *h);
    if (!h) return SCARD_E_NO_SERVICE;
    snprintf(h->path, sizeof h->path, "%s", path);
    *out = (SCARDHANDLE)h;
    return SCARD_S_SUCCESS;
}

static LONG close_handle(SCARDHANDLE h)
{
    if (!h) return SCARD_E_INVALID_HANDLE;
    free((handle *)h);
    return SCARD_S_SUCCESS;
}

static int visible(const struct dirent *entry) { return entry->d_name[0] != '.' && entry->d_type != DT_DIR; }

/* UTF-8 to UTF-16 (BMP); returns the chars with the terminator; out may be NULL to count. */
static size_t to_utf16(const char *text, uint16_t *out)
{
    size_t n = 0;
    for (const unsigned char *p = (const unsigned char *)text; *p; n++) {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) c = (c & 0x1F) << 6 | (*p++ & 0x3F);
        if (out) out[n] = (uint16_t)c;
    }
    if (out) out[n] = 0;
    return n + 1;
}

static void to_utf8(const uint16_t *text, char *out, size_t size)
{
    size_t n = 0;
    for (; *text && n + 4 < size; text++) {
        unsigned c = *text;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

static int hex(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    c |= 0x20;
    return c >= 'a' && c <= 'f' ? c - 'a' + 10 : -1;
}

/* Reads the tag on a reader file; 0 when the file is gone or empty (no tag). */
static int load_tag(const char *path, uint8_t pages[PAGES][4])
{
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    char line[1024];
    int page = 0, any = 0;
    memset(pages, 0, PAGES * 4);
    while (fgets(line, sizeof line, file)) {
        any = 1;
        if (page >= PAGES) continue;
        int count = 0;
        for (char *p = line; count < 4 && *p; p++)
            if (hex(p[0]) >= 0 && hex(p[1]) >= 0) { pages[page][count++] = (uint8_t)(hex(p[0]) << 4 | hex(p[1])); p++; }
        if (strchr(line, '\n')) page++;
    }
    fclose(file);
    return any;
}

static int save_tag(const char *path, uint8_t pages[PAGES][4])
{
    FILE *file = fopen(path, "w");
    if (!file) return 0;
    for (int page = 0; page < PAGES; page++)
        fprintf(file, "%02X %02X %02X %02X\n", pages[page][0], pages[page][1], pages[page][2], pages[page][3]);
    return fclose(file) == 0;
}

API LONG SCardEstablishContext(DWORD scope, const void *reserved1, const void *reserved2, SCARDHANDLE *context)
{
    (void)scope; (void)reserved1; (void)reserved2;
    const char *folder = getenv("WINSCARD_READERS");
    struct stat info;
    if (!folder || !*folder) folder = "readers";
    if (stat(folder, &info) != 0 || !S_ISDIR(info.st_mode)) return SCARD_E_NO_SERVICE;
    return open_handle(folder, context);
}

API LONG SCardReleaseContext(SCARDHANDLE context)
{
    return close_handle(context);
}

API LONG SCardListReadersW(SCARDHANDLE context, const uint16_t *groups, uint16_t *readers, DWORD *length)
{
    (void)groups;
    if (!context) return SCARD_E_INVALID_HANDLE;
    struct dirent **entries;
    int count = scandir(((handle *)context)->path, &entries, visible, alphasort);
    if (count < 0) return SCARD_E_NO_SERVICE;
    size_t total = 1;
    for (int i = 0; i < count; i++) total += to_utf16(entries[i]->d_name, NULL);
    LONG result = count == 0 ? SCARD_E_NO_READERS_AVAILABLE
        : readers && *length < total ? SCARD_E_INSUFFICIENT_BUFFER : SCARD_S_SUCCESS;
    if (result == SCARD_S_SUCCESS && readers) {
        uint16_t *next = readers;
        for (int i = 0; i < count; i++) next += to_utf16(entries[i]->d_name, next);
        *next = 0;
    }
    if (result != SCARD_E_NO_READERS_AVAILABLE) *length = (DWORD)total;
    for (int i = 0; i < count; i++) free(entries[i]);
    free(entries);
    return result;
}

API LONG SCardConnectW(SCARDHANDLE context, const uint16_t *reader, DWORD share, DWORD protocols,
                       SCARDHANDLE *card, DWORD *protocol)
{
    (void)share; (void)protocols;
    if (!context) return SCARD_E_INVALID_HANDLE;
    char name[NAME_MAX + 1], path[sizeof ((handle *)0)->path];
    struct stat info;
    to_utf8(reader, name, sizeof name);
    int size = snprintf(path, sizeof path, "%s/%s", ((handle *)context)->path, name);
    int known = size < (int)sizeof path && name[0] != '.' && !strchr(name, '/')
        && stat(path, &info) == 0 && S_ISREG(info.st_mode);
    LONG result = !known ? SCARD_E_UNKNOWN_READER : info.st_size == 0 ? SCARD_W_REMOVED_CARD : open_handle(path, card);
    if (result == SCARD_S_SUCCESS) *protocol = SCARD_PROTOCOL_T1;
    return result;
}

API LONG SCardDisconnect(SCARDHANDLE card, DWORD disposition)
{
    (void)disposition;
    return close_handle(card);
}

/* The ACR122U's pseudo-APDUs: get the UID, read a page, write a page; anything else answers 63 00. */
API LONG SCardTransmit(SCARDHANDLE card, const SCARD_IO_REQUEST *send_pci, const uint8_t *command, DWORD command_length,
                       SCARD_IO_REQUEST *receive_pci, uint8_t *response, DWORD *response_length)
{
    (void)send_pci; (void)receive_pci;
    if (!card) return SCARD_E_INVALID_HANDLE;
    const char *path = ((handle *)card)->path;
    uint8_t pages[PAGES][4], answer[9], status = 0x90;
    size_t n = 0;
    if (!load_tag(path, pages)) return SCARD_W_REMOVED_CARD;
    const uint8_t *c = command;
    if (command_length == 5 && c[0] == 0xFF && c[1] == 0xCA && c[2] == 0 && c[3] == 0 && c[4] == 0) {
        memcpy(answer, pages[0], 3);
        memcpy(answer + 3, pages[1], 4);
        n = 7;
    } else if (command_length == 5 && c[0] == 0xFF && c[1] == 0xB0 && c[2] == 0 && c[3] < PAGES && c[4] == 4) {
        memcpy(answer, pages[c[3]], 4);
        n = 4;
    } else if (command_length == 9 && c[0] == 0xFF && c[1] == 0xD6 && c[2] == 0 && c[3] >= 2 && c[3] < PAGES && c[4] == 4) {
        memcpy(pages[c[3]], c + 5, 4);
        if (!save_tag(path, pages)) return SCARD_W_REMOVED_CARD;
    } else {
        status = 0x63;
    }
    if (*response_length < n + 2) return SCARD_E_INSUFFICIENT_BUFFER;
    memcpy(response, answer, n);
    response[n] = status;
    response[n + 1] = 0x00;
    *response_length = (DWORD)(n + 2);
    return SCARD_S_SUCCESS;
}
