/*
 * Stand-in for winscard.dll, the PC/SC API, on Linux: one reader, "Virtual Contactless Reader",
 * and the card on it.
 *
 * The environment variable WINSCARD_CARD names a card file; without the variable or the file
 * there is no card. Its first line is "<type> <UID in hex>" with type classic1k, classic4k or
 * desfire; the lines after it hold the card's memory, keys, applications and files, written back
 * after every change, so a later run sees what an earlier one wrote:
 *   block <n> <16 bytes hex>                                   MIFARE Classic block
 *   picc <key settings> <des|aes> <key version> <key hex>      DESFire PICC master key
 *   app <aid> <key settings> <key count and 0x80 for AES>      DESFire application
 *   key <aid> <no> <des|aes> <version> <key hex>               its keys
 *   file <aid> <no> <comm> <access rights> <size> <data hex>   its standard data files
 * A file with the first line only is a blank card.
 *
 * MIFARE Classic answers the PC/SC pseudo-APDUs FF CA (UID), FF 82 (load key into a reader slot),
 * FF 86 (general authenticate against the sector trailer's key A or B), FF B0 (read 16 bytes) and
 * FF D6 (update 16 bytes), under the access bits of each sector. DESFire answers the native
 * commands wrapped in ISO 7816 (CLA 90): legacy and AES authentication, FormatPICC,
 * GetApplicationIDs, CreateApplication, SelectApplication, GetFileIDs, CreateStdDataFile,
 * WriteData and ChangeKey of the key the session was authenticated with, with the CMAC of an AES
 * session on commands and answers. Cryptography through OpenSSL's libcrypto.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/aes.h>
#include <openssl/des.h>
#include <openssl/rand.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t LONG;
typedef uint32_t DWORD;

#define SCARD_S_SUCCESS 0
#define SCARD_E_INSUFFICIENT_BUFFER ((LONG)0x80100008)
#define SCARD_E_UNKNOWN_READER ((LONG)0x80100009)
#define SCARD_E_INVALID_HANDLE ((LONG)0x80100003)
#define SCARD_E_NO_SMARTCARD ((LONG)0x8010000C)
#define SCARD_STATE_CHANGED 0x0002
#define SCARD_STATE_EMPTY 0x0010
#define SCARD_STATE_PRESENT 0x0020
#define SCARD_PROTOCOL_T1 2

static const char READER[] = "Virtual Contactless Reader";

typedef struct {
    const char *szReader;
    void *pvUserData;
    DWORD dwCurrentState;
    DWORD dwEventState;
    DWORD cbAtr;
    uint8_t rgbAtr[36];
} SCARD_READERSTATEA;

enum card_type { CARD_NONE, CARD_CLASSIC1K, CARD_CLASSIC4K, CARD_DESFIRE };

static const uint8_t ATR_DESFIRE[] = { 0x3B, 0x81, 0x80, 0x01, 0x80, 0x80 };
static const uint8_t ATR_CLASSIC1K[] = { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00,
    0x03, 0x06, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x6A };
static const uint8_t ATR_CLASSIC4K[] = { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00,
    0x03, 0x06, 0x03, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x69 };

typedef struct { int aes; uint8_t version; uint8_t value[16]; } desfire_key;
typedef struct { int used; uint8_t comm; uint16_t rights; uint32_t size; uint8_t *data; } desfire_file;
typedef struct {
    uint32_t aid;
    uint8_t settings, key_count; /* key_count: number of keys | 0x80 for AES */
    desfire_key keys[14];
    desfire_file files[32];
} desfire_app;

static struct {
    enum card_type type;
    uint8_t uid[10];
    int uid_len;
    /* MIFARE Classic */
    uint8_t blocks[256][16];
    int block_count;
    /* DESFire */
    uint8_t picc_settings;
    desfire_key picc_key;
    desfire_app apps[28];
    int app_count;
} card;

/* The reader's key slots and the session with the card, kept while the process runs. */
static struct {
    uint8_t slots[32][6];
    int slot_loaded[32];
    int auth_sector;           /* Classic: authenticated sector, -1 for none */
    int auth_key;              /* Classic: 1 for key A, 2 for key B */
    int selected;              /* DESFire: index of the selected application, -1 for the PICC */
    int auth_key_no;           /* DESFire: authenticated key, -1 for none */
    int aes_session;           /* DESFire: CMAC on plain commands */
    uint8_t session_key[16], iv[16];
    int auth_stage;            /* DESFire: 0x0A or 0xAA while the reader's token is awaited */
    int auth_pending_key;
    uint8_t rnd_b[16], ek_rnd_b[16];
    uint8_t pending[300];      /* DESFire: a command whose data goes on in 0xAF frames */
    int pending_len, pending_need;
    uint8_t out[128];          /* DESFire: answer data still to be sent in 0xAF frames */
    int out_len, out_pos;
} rd = { .auth_sector = -1, .selected = -1, .auth_key_no = -1 };

/* ---------------------------------------------------------------- card file */

static void hex_out(FILE *f, const uint8_t *data, int len)
{
    for (int i = 0; i < len; i++)
        fprintf(f, "%02X", data[i]);
}

static int hex_in(const char *text, uint8_t *out, int max)
{
    int n = 0;
    while (n < max && text[0] && text[1] && sscanf(text, "%2hhx", &out[n]) == 1) {
        n++;
        text += 2;
    }
    return n;
}

static void classic_blank(void)
{
    card.block_count = card.type == CARD_CLASSIC4K ? 256 : 64;
    memset(card.blocks, 0, sizeof card.blocks);
    memcpy(card.blocks[0], card.uid, card.uid_len);
    if (card.uid_len == 4) {
        card.blocks[0][4] = card.uid[0] ^ card.uid[1] ^ card.uid[2] ^ card.uid[3];
        card.blocks[0][5] = 0x08;
        card.blocks[0][6] = 0x04;
    }
    static const uint8_t trailer[16] = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x07, 0x80, 0x69,
        0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
    for (int b = 0; b < card.block_count; b++)
        if ((b < 128 && b % 4 == 3) || (b >= 128 && b % 16 == 15))
            memcpy(card.blocks[b], trailer, 16);
}

static desfire_app *find_app(uint32_t aid)
{
    for (int i = 0; i < card.app_count; i++)
        if (card.apps[i].aid == aid)
            return &card.apps[i];
    return NULL;
}

static void free_files(desfire_app *app)
{
    for (int i = 0; i < 32; i++) {
        free(app->files[i].data);
        memset(&app->files[i], 0, sizeof app->files[i]);
    }
}

static int load_card(void)
{
    const char *path = getenv("WINSCARD_CARD");
    FILE *f = path ? fopen(path, "r") : NULL;
    for (int i = 0; i < card.app_count; i++)
        free_files(&card.apps[i]);
    memset(&card, 0, sizeof card);
    if (!f)
        return 0;

    static char line[70000];
    char type[16], uid[32];
    if (!fgets(line, sizeof line, f) || sscanf(line, "%15s %31s", type, uid) != 2) {
        fclose(f);
        return 0;
    }
    card.uid_len = hex_in(uid, card.uid, 10);
    if (!strcmp(type, "classic1k"))
        card.type = CARD_CLASSIC1K;
    else if (!strcmp(type, "classic4k"))
        card.type = CARD_CLASSIC4K;
    else if (!strcmp(type, "desfire"))
        card.type = CARD_DESFIRE;

    if (card.type == CARD_CLASSIC1K || card.type == CARD_CLASSIC4K)
        classic_blank();
    card.picc_settings = 0x0F;

    char *data = malloc(70000);
    while (fgets(line, sizeof line, f)) {
        unsigned n, a, b, c, d;
        char kind[8];
        if (sscanf(line, "block %u %64s", &n, data) == 2 && (int)n < card.block_count) {
            hex_in(data, card.blocks[n], 16);
        } else if (sscanf(line, "picc %x %7s %x %64s", &a, kind, &b, data) == 4) {
            card.picc_settings = a;
            card.picc_key.aes = !strcmp(kind, "aes");
            card.picc_key.version = b;
            hex_in(data, card.picc_key.value, 16);
        } else if (sscanf(line, "app %x %x %x", &a, &b, &c) == 3 && card.app_count < 28) {
            desfire_app *app = &card.apps[card.app_count++];
            app->aid = a;
            app->settings = b;
            app->key_count = c;
            for (int k = 0; k < 14; k++)
                app->keys[k].aes = (c & 0x80) != 0;
        } else if (sscanf(line, "key %x %u %7s %x %64s", &a, &n, kind, &b, data) == 5 && find_app(a) && n < 14) {
            desfire_key *key = &find_app(a)->keys[n];
            key->aes = !strcmp(kind, "aes");
            key->version = b;
            hex_in(data, key->value, 16);
        } else if (sscanf(line, "file %x %u %x %x %u", &a, &n, &b, &c, &d) == 5 && find_app(a) && n < 32) {
            desfire_file *file = &find_app(a)->files[n];
            file->used = 1;
            file->comm = b;
            file->rights = c;
            file->size = d;
            file->data = calloc(d ? d : 1, 1);
            if (sscanf(line, "file %*x %*u %*x %*x %*u %69999s", data) == 1)
                hex_in(data, file->data, d);
        }
    }
    free(data);
    fclose(f);
    return card.type != CARD_NONE;
}

static void save_card(void)
{
    const char *path = getenv("WINSCARD_CARD");
    FILE *f = path ? fopen(path, "w") : NULL;
    if (!f)
        return;

    static const char *names[] = { "", "classic1k", "classic4k", "desfire" };
    fprintf(f, "%s ", names[card.type]);
    hex_out(f, card.uid, card.uid_len);
    fputc('\n', f);
    for (int b = 0; b < card.block_count; b++) {
        fprintf(f, "block %d ", b);
        hex_out(f, card.blocks[b], 16);
        fputc('\n', f);
    }
    if (card.type == CARD_DESFIRE) {
        fprintf(f, "picc %02X %s %02X ", card.picc_settings, card.picc_key.aes ? "aes" : "des", card.picc_key.version);
        hex_out(f, card.picc_key.value, 16);
        fputc('\n', f);
    }
    for (int i = 0; i < card.app_count; i++) {
        desfire_app *app = &card.apps[i];
        fprintf(f, "app %06X %02X %02X\n", app->aid, app->settings, app->key_count);
        for (int k = 0; k < (app->key_count & 0x0F); k++) {
            fprintf(f, "key %06X %d %s %02X ", app->aid, k, app->keys[k].aes ? "aes" : "des", app->keys[k].version);
            hex_out(f, app->keys[k].value, 16);
            fputc('\n', f);
        }
        for (int n = 0; n < 32; n++) {
            desfire_file *file = &app->files[n];
            if (!file->used)
                continue;
            fprintf(f, "file %06X %d %02X %04X %u ", app->aid, n, file->comm, file->rights, file->size);
            hex_out(f, file->data, file->size);
            fputc('\n', f);
        }
    }
    fclose(f);
}

/* ---------------------------------------------------------------- cryptography */

static void des_block(const uint8_t *key, const uint8_t *in, uint8_t *out, int encrypt)
{
    DES_key_schedule k1, k2;
    DES_set_key_unchecked((const_DES_cblock *)key, &k1);
    DES_set_key_unchecked((const_DES_cblock *)(key + 8), &k2);
    DES_ecb3_encrypt((const_DES_cblock *)in, (DES_cblock *)out, &k1, &k2, &k1, encrypt ? DES_ENCRYPT : DES_DECRYPT);
}

static void aes_cbc(const uint8_t *key, const uint8_t *iv, const uint8_t *in, uint8_t *out, int len, int encrypt)
{
    AES_KEY k;
    uint8_t chain[16];
    memcpy(chain, iv, 16);
    if (encrypt)
        AES_set_encrypt_key(key, 128, &k);
    else
        AES_set_decrypt_key(key, 128, &k);
    AES_cbc_encrypt(in, out, len, &k, chain, encrypt ? AES_ENCRYPT : AES_DECRYPT);
}

static void shift_xor(const uint8_t *in, uint8_t *out)
{
    for (int i = 0; i < 16; i++)
        out[i] = (uint8_t)((in[i] << 1) | (i < 15 ? in[i + 1] >> 7 : 0));
    if (in[0] & 0x80)
        out[15] ^= 0x87;
}

/* AES-CMAC (NIST SP 800-38B) chained from iv, as a DESFire EV1 session runs it. */
static void cmac(const uint8_t *key, const uint8_t *iv, const uint8_t *msg, int len, uint8_t *mac)
{
    uint8_t zero[16] = { 0 }, l[16], k1[16], k2[16];
    aes_cbc(key, zero, zero, l, 16, 1);
    shift_xor(l, k1);
    shift_xor(k1, k2);

    int blocks = len ? (len + 15) / 16 : 1;
    int complete = len && len % 16 == 0;
    uint8_t *buf = calloc(blocks * 16, 1), *enc = malloc(blocks * 16);
    memcpy(buf, msg, len);
    if (!complete)
        buf[len] = 0x80;
    for (int i = 0; i < 16; i++)
        buf[(blocks - 1) * 16 + i] ^= complete ? k1[i] : k2[i];
    aes_cbc(key, iv, buf, enc, blocks * 16, 1);
    memcpy(mac, enc + (blocks - 1) * 16, 16);
    free(buf);
    free(enc);
}

static uint32_t crc32_desfire(const uint8_t *data, int len)
{
    uint32_t crc = 0xFFFFFFFF;
    for (int i = 0; i < len; i++) {
        crc ^= data[i];
        for (int b = 0; b < 8; b++)
            crc = (crc & 1) ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
    }
    return crc;
}

static void rotate_left(const uint8_t *in, uint8_t *out, int len)
{
    memmove(out, in + 1, len - 1);
    out[len - 1] = in[0];
}

/* ---------------------------------------------------------------- MIFARE Classic */

static int sector_of(int block) { return block < 128 ? block / 4 : 32 + (block - 128) / 16; }
static int trailer_of(int sector) { return sector < 32 ? sector * 4 + 3 : 128 + (sector - 32) * 16 + 15; }

/* Access condition C1 C2 C3 of a block as the number C1*4 + C2*2 + C3. */
static int access_condition(int block)
{
    int sector = sector_of(block), trailer = trailer_of(sector);
    int group = block == trailer ? 3 : sector < 32 ? block % 4 : (block - 128) % 16 / 5;
    const uint8_t *t = card.blocks[trailer];
    return ((t[7] >> (4 + group)) & 1) << 2 | ((t[8] >> group) & 1) << 1 | ((t[8] >> (4 + group)) & 1);
}

/* Keys allowed per access condition: bit 0 key A, bit 1 key B. */
static const uint8_t DATA_READ[8] = { 3, 3, 3, 2, 3, 2, 3, 0 };
static const uint8_t DATA_WRITE[8] = { 3, 0, 0, 2, 2, 0, 2, 0 };
static const uint8_t KEYA_WRITE[8] = { 1, 1, 0, 2, 2, 0, 0, 0 };
static const uint8_t BITS_READ[8] = { 1, 1, 1, 3, 3, 3, 3, 3 };
static const uint8_t BITS_WRITE[8] = { 0, 1, 0, 2, 0, 2, 0, 0 };
static const uint8_t KEYB_READ[8] = { 1, 1, 1, 0, 0, 0, 0, 0 };
static const uint8_t KEYB_WRITE[8] = { 1, 1, 0, 2, 2, 0, 0, 0 };

static int sw(uint8_t *out, int len, uint8_t sw1, uint8_t sw2)
{
    out[len] = sw1;
    out[len + 1] = sw2;
    return len + 2;
}

static int classic_command(const uint8_t *in, int len, uint8_t *out)
{
    uint8_t ins = in[1];
    if (ins == 0x82 && len == 11 && in[3] < 32) {
        memcpy(rd.slots[in[3]], in + 5, 6);
        rd.slot_loaded[in[3]] = 1;
        return sw(out, 0, 0x90, 0x00);
    }
    if (ins == 0x86 && len == 10 && in[9] < 32) {
        int block = in[7], key_b = in[8] == 0x61;
        rd.auth_sector = -1;
        if (block >= card.block_count || !rd.slot_loaded[in[9]] || (in[8] != 0x60 && !key_b))
            return sw(out, 0, 0x63, 0x00);
        const uint8_t *trailer = card.blocks[trailer_of(sector_of(block))];
        if (memcmp(rd.slots[in[9]], trailer + (key_b ? 10 : 0), 6) != 0)
            return sw(out, 0, 0x63, 0x00);
        rd.auth_sector = sector_of(block);
        rd.auth_key = key_b ? 2 : 1;
        return sw(out, 0, 0x90, 0x00);
    }
    if ((ins == 0xB0 && len == 5) || (ins == 0xD6 && len == 21 && in[4] == 16)) {
        int block = in[3];
        if (block >= card.block_count || sector_of(block) != rd.auth_sector)
            return sw(out, 0, 0x69, 0x82);
        int cond = access_condition(block), key = rd.auth_key;
        int trailer = block == trailer_of(rd.auth_sector);
        uint8_t *data = card.blocks[block];
        if (ins == 0xB0) {
            if (!trailer) {
                if (!(DATA_READ[cond] & key))
                    return sw(out, 0, 0x69, 0x82);
                memcpy(out, data, 16);
                return sw(out, 16, 0x90, 0x00);
            }
            /* Key A never reads back; the access bits and key B only where they may be read. */
            memset(out, 0, 16);
            if (BITS_READ[cond] & key)
                memcpy(out + 6, data + 6, 4);
            if (KEYB_READ[cond] & key)
                memcpy(out + 10, data + 10, 6);
            return sw(out, 16, 0x90, 0x00);
        }
        const uint8_t *value = in + 5;
        if (!trailer) {
            if (block == 0 || !(DATA_WRITE[cond] & key))
                return sw(out, 0, 0x63, 0x00);
            memcpy(data, value, 16);
        } else {
            int key_a = KEYA_WRITE[cond] & key, bits = BITS_WRITE[cond] & key, key_b = KEYB_WRITE[cond] & key;
            if (!key_a && !bits && !key_b)
                return sw(out, 0, 0x63, 0x00);
            if (key_a)
                memcpy(data, value, 6);
            if (bits)
                memcpy(data + 6, value + 6, 4);
            if (key_b)
                memcpy(data + 10, value + 10, 6);
        }
        save_card();
        return sw(out, 0, 0x90, 0x00);
    }
    return sw(out, 0, 0x6A, 0x81);
}

/* ---------------------------------------------------------------- DESFire */

#define DF_OK 0x00
#define DF_NO_SUCH_KEY 0x40
#define DF_LENGTH_ERROR 0x7E
#define DF_PERMISSION_DENIED 0x9D
#define DF_PARAMETER_ERROR 0x9E
#define DF_APPLICATION_NOT_FOUND 0xA0
#define DF_AUTHENTICATION_ERROR 0xAE
#define DF_MORE 0xAF
#define DF_BOUNDARY_ERROR 0xBE
#define DF_COUNT_ERROR 0xCE
#define DF_DUPLICATE_ERROR 0xDE
#define DF_FILE_NOT_FOUND 0xF0
#define DF_ILLEGAL_COMMAND 0x1C
#define DF_INTEGRITY_ERROR 0x1E

static void end_session(void)
{
    rd.auth_key_no = -1;
    rd.aes_session = 0;
}

static desfire_app *selected_app(void) { return rd.selected >= 0 ? &card.apps[rd.selected] : NULL; }

static desfire_key *key_of(int key_no)
{
    desfire_app *app = selected_app();
    if (!app)
        return key_no == 0 ? &card.picc_key : NULL;
    return key_no < (app->key_count & 0x0F) ? &app->keys[key_no] : NULL;
}

/* The master key settings allow it (bit set), or the session holds the master key. */
static int master_allows(int bit)
{
    desfire_app *app = selected_app();
    uint8_t settings = app ? app->settings : card.picc_settings;
    return (settings & bit) || rd.auth_key_no == 0;
}

static int reply(uint8_t *out, const uint8_t *data, int len, uint8_t status)
{
    memcpy(out, data, len);
    return sw(out, len, 0x91, status);
}

/* An answer to a plain command: in an AES session its CMAC follows the data and chains the IV. */
static int answer(uint8_t *out, const uint8_t *data, int len, uint8_t status)
{
    if (status != DF_OK) {
        end_session();
        return reply(out, NULL, 0, status);
    }
    uint8_t buf[160];
    memcpy(buf, data, len);
    if (rd.aes_session) {
        buf[len] = status;
        cmac(rd.session_key, rd.iv, buf, len + 1, rd.iv);
        memcpy(buf + len, rd.iv, 8);
        len += 8;
    }
    if (len > 59) {
        memcpy(rd.out, buf + 59, len - 59);
        rd.out_len = len - 59;
        rd.out_pos = 0;
        return reply(out, buf, 59, DF_MORE);
    }
    return reply(out, buf, len, status);
}

static int authenticate(uint8_t cmd, const uint8_t *data, int len, uint8_t *out)
{
    end_session();
    if (len != 1)
        return reply(out, NULL, 0, DF_LENGTH_ERROR);
    desfire_key *key = key_of(data[0]);
    if (!key)
        return reply(out, NULL, 0, DF_NO_SUCH_KEY);
    if (key->aes != (cmd == 0xAA))
        return reply(out, NULL, 0, DF_AUTHENTICATION_ERROR);

    int size = key->aes ? 16 : 8;
    RAND_bytes(rd.rnd_b, size);
    if (key->aes)
        aes_cbc(key->value, (uint8_t[16]){ 0 }, rd.rnd_b, rd.ek_rnd_b, 16, 1);
    else
        des_block(key->value, rd.rnd_b, rd.ek_rnd_b, 1);
    rd.auth_stage = cmd;
    rd.auth_pending_key = data[0];
    return reply(out, rd.ek_rnd_b, size, DF_MORE);
}

static int authenticate_token(const uint8_t *data, int len, uint8_t *out)
{
    int aes = rd.auth_stage == 0xAA, size = aes ? 16 : 8;
    desfire_key *key = key_of(rd.auth_pending_key);
    uint8_t plain[32], rotated[16], token[16];
    rd.auth_stage = 0;
    if (len != size * 2)
        return reply(out, NULL, 0, DF_LENGTH_ERROR);

    if (aes) {
        aes_cbc(key->value, rd.ek_rnd_b, data, plain, 32, 0);
    } else {
        /* The reader deciphered in send mode; the card only enciphers. */
        des_block(key->value, data, plain, 1);
        des_block(key->value, data + 8, plain + 8, 1);
        for (int i = 0; i < 8; i++)
            plain[8 + i] ^= data[i];
    }
    rotate_left(rd.rnd_b, rotated, size);
    if (memcmp(plain + size, rotated, size) != 0)
        return reply(out, NULL, 0, DF_AUTHENTICATION_ERROR);

    rotate_left(plain, rotated, size);
    if (aes)
        aes_cbc(key->value, data + 16, rotated, token, 16, 1);
    else
        des_block(key->value, rotated, token, 1);

    rd.auth_key_no = rd.auth_pending_key;
    rd.aes_session = aes;
    if (aes) {
        memcpy(rd.session_key, plain, 4);
        memcpy(rd.session_key + 4, rd.rnd_b, 4);
        memcpy(rd.session_key + 8, plain + 12, 4);
        memcpy(rd.session_key + 12, rd.rnd_b + 12, 4);
        memset(rd.iv, 0, 16);
    }
    return reply(out, token, size, DF_OK);
}

static int change_key(const uint8_t *data, int len, uint8_t *out)
{
    desfire_app *app = selected_app();
    if (len != 33)
        return answer(out, NULL, 0, DF_LENGTH_ERROR);
    if (!rd.aes_session || rd.auth_key_no != data[0])
        return answer(out, NULL, 0, DF_AUTHENTICATION_ERROR);
    if (data[0] == 0 && !((app ? app->settings : card.picc_settings) & 0x01))
        return answer(out, NULL, 0, DF_PERMISSION_DENIED);

    uint8_t plain[32], crc_input[19];
    aes_cbc(rd.session_key, rd.iv, data + 1, plain, 32, 0);
    crc_input[0] = 0xC4;
    crc_input[1] = data[0];
    memcpy(crc_input + 2, plain, 17);
    uint32_t crc = crc32_desfire(crc_input, 19);
    uint8_t expected[4] = { crc, crc >> 8, crc >> 16, crc >> 24 };
    if (memcmp(plain + 17, expected, 4) != 0)
        return answer(out, NULL, 0, DF_INTEGRITY_ERROR);

    desfire_key *key = key_of(data[0]);
    memcpy(key->value, plain, 16);
    key->version = plain[16];
    save_card();
    /* The session ends with the key it was authenticated with: the answer carries no CMAC. */
    end_session();
    return reply(out, NULL, 0, DF_OK);
}

/* A complete plain command; its CMAC chains the IV of an AES session before it runs. */
static int plain_command(uint8_t cmd, const uint8_t *data, int len, uint8_t *out)
{
    desfire_app *app = selected_app();
    if (rd.aes_session) {
        uint8_t buf[300];
        buf[0] = cmd;
        memcpy(buf + 1, data, len);
        cmac(rd.session_key, rd.iv, buf, len + 1, rd.iv);
    }

    switch (cmd) {
    case 0xFC: /* FormatPICC */
        if (app || rd.auth_key_no != 0)
            return answer(out, NULL, 0, DF_AUTHENTICATION_ERROR);
        for (int i = 0; i < card.app_count; i++)
            free_files(&card.apps[i]);
        card.app_count = 0;
        save_card();
        return answer(out, NULL, 0, DF_OK);

    case 0x6A: { /* GetApplicationIDs */
        uint8_t ids[84];
        if (app)
            return answer(out, NULL, 0, DF_ILLEGAL_COMMAND);
        if (!master_allows(0x02))
            return answer(out, NULL, 0, DF_AUTHENTICATION_ERROR);
        for (int i = 0; i < card.app_count; i++) {
            ids[i * 3] = card.apps[i].aid;
            ids[i * 3 + 1] = card.apps[i].aid >> 8;
            ids[i * 3 + 2] = card.apps[i].aid >> 16;
        }
        return answer(out, ids, card.app_count * 3, DF_OK);
    }

    case 0xCA: { /* CreateApplication */
        if (len != 5)
            return answer(out, NULL, 0, DF_LENGTH_ERROR);
        uint32_t aid = data[0] | data[1] << 8 | data[2] << 16;
        int keys = data[4] & 0x0F;
        if (app)
            return answer(out, NULL, 0, DF_ILLEGAL_COMMAND);
        if (!master_allows(0x04))
            return answer(out, NULL, 0, DF_AUTHENTICATION_ERROR);
        if (aid == 0 || keys < 1 || keys > 14)
            return answer(out, NULL, 0, DF_PARAMETER_ERROR);
        if (find_app(aid))
            return answer(out, NULL, 0, DF_DUPLICATE_ERROR);
        if (card.app_count == 28)
            return answer(out, NULL, 0, DF_COUNT_ERROR);
        desfire_app *created = &card.apps[card.app_count++];
        memset(created, 0, sizeof *created);
        created->aid = aid;
        created->settings = data[3];
        created->key_count = data[4];
        for (int k = 0; k < 14; k++)
            created->keys[k].aes = (data[4] & 0x80) != 0;
        save_card();
        return answer(out, NULL, 0, DF_OK);
    }

    case 0x6F: { /* GetFileIDs */
        uint8_t ids[32];
        int n = 0;
        if (!app)
            return answer(out, NULL, 0, DF_ILLEGAL_COMMAND);
        if (!master_allows(0x02))
            return answer(out, NULL, 0, DF_AUTHENTICATION_ERROR);
        for (int i = 0; i < 32; i++)
            if (app->files[i].used)
                ids[n++] = i;
        return answer(out, ids, n, DF_OK);
    }

    case 0xCD: { /* CreateStdDataFile */
        if (len != 7)
            return answer(out, NULL, 0, DF_LENGTH_ERROR);
        if (!app)
            return answer(out, NULL, 0, DF_ILLEGAL_COMMAND);
        if (!master_allows(0x04))
            return answer(out, NULL, 0, DF_AUTHENTICATION_ERROR);
        if (data[0] >= 32 || data[1] != 0x00)
            return answer(out, NULL, 0, DF_PARAMETER_ERROR);
        desfire_file *file = &app->files[data[0]];
        if (file->used)
            return answer(out, NULL, 0, DF_DUPLICATE_ERROR);
        file->used = 1;
        file->comm = data[1];
        file->rights = data[2] | data[3] << 8;
        file->size = data[4] | data[5] << 8 | data[6] << 16;
        file->data = calloc(file->size ? file->size : 1, 1);
        save_card();
        return answer(out, NULL, 0, DF_OK);
    }

    case 0x3D: { /* WriteData */
        if (!app)
            return answer(out, NULL, 0, DF_ILLEGAL_COMMAND);
        desfire_file *file = data[0] < 32 ? &app->files[data[0]] : NULL;
        if (!file || !file->used)
            return answer(out, NULL, 0, DF_FILE_NOT_FOUND);
        uint32_t offset = data[1] | data[2] << 8 | data[3] << 16, count = data[4] | data[5] << 8 | data[6] << 16;
        int write = (file->rights >> 8) & 0x0F, read_write = (file->rights >> 4) & 0x0F;
        if (write != 0x0E && read_write != 0x0E && rd.auth_key_no != write && rd.auth_key_no != read_write)
            return answer(out, NULL, 0, DF_AUTHENTICATION_ERROR);
        if (offset + count > file->size)
            return answer(out, NULL, 0, DF_BOUNDARY_ERROR);
        memcpy(file->data + offset, data + 7, count);
        save_card();
        return answer(out, NULL, 0, DF_OK);
    }
    }
    return answer(out, NULL, 0, DF_ILLEGAL_COMMAND);
}

static int desfire_command(const uint8_t *in, int len, uint8_t *out)
{
    uint8_t cmd = in[1];
    int lc = len > 5 ? in[4] : 0;
    const uint8_t *data = in + 5;
    if (len != (lc ? 6 + lc : 5))
        return sw(out, 0, 0x67, 0x00);

    if (cmd == DF_MORE) {
        if (rd.auth_stage)
            return authenticate_token(data, lc, out);
        if (rd.pending_need) {
            if (rd.pending_len + lc > (int)sizeof rd.pending) {
                rd.pending_need = 0;
                return answer(out, NULL, 0, DF_LENGTH_ERROR);
            }
            memcpy(rd.pending + rd.pending_len, data, lc);
            rd.pending_len += lc;
            if (rd.pending_len < rd.pending_need)
                return reply(out, NULL, 0, DF_MORE);
            rd.pending_need = 0;
            return plain_command(rd.pending[0], rd.pending + 1, rd.pending_len - 1, out);
        }
        if (rd.out_len) {
            int n = rd.out_len - rd.out_pos > 59 ? 59 : rd.out_len - rd.out_pos;
            int last = rd.out_pos + n == rd.out_len;
            int r = reply(out, rd.out + rd.out_pos, n, last ? DF_OK : DF_MORE);
            rd.out_pos += n;
            if (last)
                rd.out_len = 0;
            return r;
        }
        return reply(out, NULL, 0, DF_ILLEGAL_COMMAND);
    }

    rd.auth_stage = 0;
    rd.pending_need = 0;
    rd.out_len = 0;
    switch (cmd) {
    case 0x0A:
    case 0xAA:
        return authenticate(cmd, data, lc, out);
    case 0x5A: { /* SelectApplication: ends any authentication */
        end_session();
        if (lc != 3)
            return reply(out, NULL, 0, DF_LENGTH_ERROR);
        uint32_t aid = data[0] | data[1] << 8 | data[2] << 16;
        desfire_app *app = aid ? find_app(aid) : NULL;
        if (aid && !app)
            return reply(out, NULL, 0, DF_APPLICATION_NOT_FOUND);
        rd.selected = app ? (int)(app - card.apps) : -1;
        return reply(out, NULL, 0, DF_OK);
    }
    case 0xC4:
        return change_key(data, lc, out);
    case 0x3D: /* WriteData: the data may go on in further frames */
        if (lc >= 7) {
            int need = 1 + 7 + (data[4] | data[5] << 8 | data[6] << 16);
            if (need > 1 + lc && need <= (int)sizeof rd.pending) {
                rd.pending[0] = cmd;
                memcpy(rd.pending + 1, data, lc);
                rd.pending_len = 1 + lc;
                rd.pending_need = need;
                return reply(out, NULL, 0, DF_MORE);
            }
        }
        break;
    }
    return plain_command(cmd, data, lc, out);
}

/* ---------------------------------------------------------------- PC/SC */

EXPORT LONG SCardEstablishContext(DWORD scope, const void *r1, const void *r2, intptr_t *context)
{
    (void)scope; (void)r1; (void)r2;
    *context = 1;
    return SCARD_S_SUCCESS;
}

EXPORT LONG SCardReleaseContext(intptr_t context)
{
    (void)context;
    return SCARD_S_SUCCESS;
}

EXPORT LONG SCardListReadersA(intptr_t context, const char *groups, char *readers, DWORD *length)
{
    (void)context; (void)groups;
    DWORD needed = sizeof READER + 1;
    if (readers && *length < needed) {
        *length = needed;
        return SCARD_E_INSUFFICIENT_BUFFER;
    }
    if (readers) {
        memcpy(readers, READER, sizeof READER);
        readers[sizeof READER] = '\0';
    }
    *length = needed;
    return SCARD_S_SUCCESS;
}

EXPORT LONG SCardGetStatusChangeA(intptr_t context, DWORD timeout, SCARD_READERSTATEA *states, DWORD count)
{
    (void)context; (void)timeout;
    for (DWORD i = 0; i < count; i++)
        if (!states[i].szReader || strcmp(states[i].szReader, READER) != 0)
            return SCARD_E_UNKNOWN_READER;

    int present = load_card();
    const uint8_t *atr = card.type == CARD_DESFIRE ? ATR_DESFIRE : card.type == CARD_CLASSIC4K ? ATR_CLASSIC4K : ATR_CLASSIC1K;
    DWORD atr_len = card.type == CARD_DESFIRE ? sizeof ATR_DESFIRE : sizeof ATR_CLASSIC1K;
    for (DWORD i = 0; i < count; i++) {
        states[i].dwEventState = SCARD_STATE_CHANGED | (present ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY);
        states[i].cbAtr = present ? atr_len : 0;
        if (present)
            memcpy(states[i].rgbAtr, atr, atr_len);
    }
    return SCARD_S_SUCCESS;
}

EXPORT LONG SCardConnectA(intptr_t context, const char *reader, DWORD share, DWORD protocols, intptr_t *handle, DWORD *active)
{
    (void)context; (void)share; (void)protocols;
    if (!reader || strcmp(reader, READER) != 0)
        return SCARD_E_UNKNOWN_READER;
    if (!load_card())
        return SCARD_E_NO_SMARTCARD;
    rd.auth_sector = -1;
    rd.selected = -1;
    rd.auth_stage = 0;
    rd.pending_need = 0;
    rd.out_len = 0;
    end_session();
    *handle = 1;
    *active = SCARD_PROTOCOL_T1;
    return SCARD_S_SUCCESS;
}

EXPORT LONG SCardDisconnect(intptr_t handle, DWORD disposition)
{
    (void)handle; (void)disposition;
    return SCARD_S_SUCCESS;
}

EXPORT LONG SCardTransmit(intptr_t handle, const void *send_pci, const uint8_t *in, DWORD in_len, void *recv_pci,
                          uint8_t *out, DWORD *out_len)
{
    (void)send_pci; (void)recv_pci;
    uint8_t buf[300];
    int n;
    if (handle != 1 || card.type == CARD_NONE)
        return SCARD_E_INVALID_HANDLE;
    if (in_len < 5 || in_len > 261)
        n = sw(buf, 0, 0x67, 0x00);
    else if (in[0] == 0xFF && in[1] == 0xCA && in[2] == 0x00) {
        memcpy(buf, card.uid, card.uid_len);
        n = sw(buf, card.uid_len, 0x90, 0x00);
    } else if (in[0] == 0xFF && card.type != CARD_DESFIRE)
        n = classic_command(in, in_len, buf);
    else if (in[0] == 0x90 && card.type == CARD_DESFIRE)
        n = desfire_command(in, in_len, buf);
    else
        n = sw(buf, 0, 0x6E, 0x00);

    if ((DWORD)n > *out_len)
        return SCARD_E_INSUFFICIENT_BUFFER;
    memcpy(out, buf, n);
    *out_len = n;
    return SCARD_S_SUCCESS;
}
