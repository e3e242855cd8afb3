/* Stand-in for WinVerifyTrust in wintrust.dll, built by stubs/run as libwintrust.so: it trusts a
 * file whose PE certificate table is not empty, and verifies nothing more. */
#include <stdint.h>
#include <stdio.h>

#define TRUST_E_NOSIGNATURE ((int)0x800B0100)

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
typedef struct {
    uint32_t size;
    const uint16_t *path;
    void *handle, *known_subject;
} WINTRUST_FILE_INFO;
typedef struct {
    uint32_t size;
    void *policy, *sip;
    uint32_t ui, revocation, choice;
    WINTRUST_FILE_INFO *file;
    uint32_t state_action;
    void *state, *url;
    uint32_t flags, context;
    void *signature_settings;
} WINTRUST_DATA;

/* Converts the UTF-16 path to UTF-8; returns 0 when it does not fit. */
static int utf8_path(const uint16_t *wide, char *out, size_t room) {
    size_t n = 0;
    for (; *wide; wide++) {
        uint32_t c = *wide;
        if (c >= 0xD800 && c < 0xDC00 && wide[1] >= 0xDC00 && wide[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++wide - 0xDC00);
        if (n + 5 > room) return 0;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return 1;
}

static uint32_t read32(FILE *file, long offset, int bytes) {
    uint8_t b[4] = { 0 };
    if (fseek(file, offset, SEEK_SET) != 0 || fread(b, 1, bytes, file) != (size_t)bytes) return 0;
    return b[0] | b[1] << 8 | (uint32_t)b[2] << 16 | (uint32_t)b[3] << 24;
}

int WinVerifyTrust(void *window, GUID *action, WINTRUST_DATA *data) {
    char path[4096];
    FILE *file;
    uint32_t pe, magic, count, directories, size = 0;
    (void)window; (void)action;
    if (!data || !data->file || !data->file->path || !utf8_path(data->file->path, path, sizeof path))
        return TRUST_E_NOSIGNATURE;
    if (!(file = fopen(path, "rb"))) return TRUST_E_NOSIGNATURE;
    pe = read32(file, 0x3C, 4);
    if (read32(file, 0, 2) == 0x5A4D && read32(file, pe, 4) == 0x4550) {
        /* The optional header follows the 4-byte signature and the 20-byte file header; its data
         * directories start at 96 (PE32) or 112 (PE32+), 8 bytes each. */
        magic = read32(file, pe + 24, 2);
        directories = pe + 24 + (magic == 0x20B ? 112 : 96);
        count = read32(file, directories - 4, 4);
        if ((magic == 0x10B || magic == 0x20B) && count > 4)
            size = read32(file, directories + 4 * 8 + 4, 4);
    }
    fclose(file);
    return size ? 0 : TRUST_E_NOSIGNATURE;
}
