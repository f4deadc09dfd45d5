/*
 * Stand-in for PawnIOLib.dll (the PawnIO driver's user library) with its SmbusI801 module. Built as
 * libpawnio.so and mapped to PawnIOLib.dll by PritaLix.exe.config. "ioctl_smbus_xfer" emulates an
 * SMBus holding ENE RAM LED controllers: PRITALIX_STICKS lists them as "addr:name:leds,..." (e.g.
 * "0x71:DIMM_LED-0102:8,0x73:AUDA0-E6K5-0101:10"); the name sits at register 0x1000 and the LED
 * count at 0x1C02. Command 0x00 (word) sets the byte-swapped register index, 0x81 (byte read)
 * reads there, 0x01 (byte write) writes there and 0x03 (I2C block write) writes from there on.
 * Registers live in memory for the process. PRITALIX_SMBUS_LOG=1 logs each write to stderr.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_NOTFOUND ((int32_t)0x80070490)
#define MAX_STICKS 16

enum { QUICK = 0, BYTE_DATA = 2, WORD_DATA = 3, I2C_BLOCK_DATA = 8 };

struct stick { int addr; uint16_t index; uint8_t regs[0x10000]; };
static struct stick *sticks[MAX_STICKS];
static int nsticks = -1, logging;

static void load_sticks(void)
{
    if (nsticks >= 0) return;
    nsticks = 0;
    const char *log = getenv("PRITALIX_SMBUS_LOG");
    logging = log && *log && strcmp(log, "0") != 0;
    const char *env = getenv("PRITALIX_STICKS");
    if (!env) return;
    char *list = strdup(env), *save = NULL;
    for (char *item = strtok_r(list, ",", &save); item && nsticks < MAX_STICKS; item = strtok_r(NULL, ",", &save)) {
        char name[64] = "";
        unsigned addr = 0, leds = 0;
        if (sscanf(item, " %i:%63[^:]:%u", &addr, name, &leds) != 3 || addr > 0x7F) continue;
        struct stick *s = calloc(1, sizeof *s);
        s->addr = (int)addr;
        memcpy(s->regs + 0x1000, name, strlen(name));
        s->regs[0x1C02] = (uint8_t)leds;
        s->regs[0x8021] = 0x05;   /* the controller's own rainbow */
        sticks[nsticks++] = s;
    }
    free(list);
}

static struct stick *find(uint64_t addr)
{
    for (int i = 0; i < nsticks; i++)
        if ((uint64_t)sticks[i]->addr == addr) return sticks[i];
    return NULL;
}

static void put(struct stick *s, uint16_t reg, uint8_t v)
{
    if (logging) fprintf(stderr, "smbus 0x%02X reg 0x%04X <- 0x%02X\n", s->addr, reg, v);
    s->regs[reg] = v;
}

int32_t pawnio_open(void **handle)
{
    if (!handle) return E_INVALIDARG;
    load_sticks();
    *handle = malloc(1);
    return S_OK;
}

int32_t pawnio_load(void *handle, const uint8_t *blob, size_t size)
{
    return handle && blob && size > 0 ? S_OK : E_INVALIDARG;
}

int32_t pawnio_execute(void *handle, const char *name, const uint64_t *in, size_t in_size,
                       uint64_t *out, size_t out_size, size_t *return_size)
{
    if (!handle || !name || strcmp(name, "ioctl_smbus_xfer") != 0) return E_NOTFOUND;
    if (!in || in_size < 9 || !out || out_size < 5) return E_INVALIDARG;
    struct stick *s = find(in[0]);
    if (!s) return E_FAIL;   /* no acknowledge */
    uint64_t read = in[1], cmd = in[2], protocol = in[3], data = in[4];
    memset(out, 0, 5 * sizeof *out);
    if (return_size) *return_size = 5;
    if (protocol == QUICK) return S_OK;
    if (protocol == WORD_DATA && !read && cmd == 0x00) {
        s->index = (uint16_t)(((data & 0xFF) << 8) | ((data >> 8) & 0xFF));
        return S_OK;
    }
    if (protocol == BYTE_DATA && read && cmd == 0x81) { out[0] = s->regs[s->index]; return S_OK; }
    if (protocol == BYTE_DATA && !read && cmd == 0x01) { put(s, s->index, (uint8_t)data); return S_OK; }
    if (protocol == I2C_BLOCK_DATA && !read && cmd == 0x03 && data <= 32) {
        for (uint64_t i = 0; i < data; i++) put(s, (uint16_t)(s->index + i), (uint8_t)(in[5 + i / 8] >> (8 * (i % 8))));
        return S_OK;
    }
    return E_INVALIDARG;
}

int32_t pawnio_close(void *handle)
{
    free(handle);
    return S_OK;
}
