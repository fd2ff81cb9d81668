/*
 * Shared part of the stand-ins for the maker's native emulators, which can't be had
 * (stubs/arduinoemu/arduinoemu.c, stubs/esp32s3emu/esp32s3emu.c). Each stand-in includes it by a
 * relative path and stays one translation unit, built with the same single compiler command; all
 * here is static. It holds what both keep alike: the export and log callback declarations, the
 * error text of a failed load, files opened by UTF-8 paths, text copied into the caller's buffer,
 * the serial receive buffers' intake and the I2C device table with each device's named values.
 */
#ifndef STUB_H
#define STUB_H

#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#ifdef _WIN32
#include <windows.h>
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

#define ERROR_LEN 512
#define MAX_DEVS 32
#define MAX_KEYS 48

typedef void (*log_cb)(void *user, const char *line);

/* An I2C device: its type and address, its bus (SDA and SCL pins; 0 and 0 on a board with one
   bus), where it sits (hub id and channel, 0/-1 for the bus itself) and its named values. */
typedef struct
{
    char type[16];
    int addr, sda, scl, hub, ch, keys;
    char key[MAX_KEYS][16];
    double val[MAX_KEYS];
} i2c_dev;

/* The devices added to one emulator; a device's id is its place here plus one. */
typedef struct
{
    i2c_dev dev[MAX_DEVS];
    int devs;
} i2c_table;

static void say(log_cb log, void *user, const char *line)
{
    if (log) log(user, line);
}

/* Sets the error text (an array of ERROR_LEN) for what failed with which file; returns 0. */
static int fail(char *error, const char *what, const char *path)
{
    snprintf(error, ERROR_LEN, "%s: %s", what, path);
    return 0;
}

/* Opens a file by its UTF-8 path (the data folders hold Cyrillic and dashes). */
static FILE *open_utf8(const char *path, const char *mode)
{
#ifdef _WIN32
    wchar_t wp[1024], wm[8];
    if (!MultiByteToWideChar(CP_UTF8, 0, path, -1, wp, 1024)) return NULL;
    MultiByteToWideChar(CP_UTF8, 0, mode, -1, wm, 8);
    return _wfopen(wp, wm);
#else
    return fopen(path, mode);
#endif
}

/* Reads a whole file; *n gets its length. */
static uint8_t *slurp(const char *path, long *n)
{
    FILE *f = open_utf8(path, "rb");
    uint8_t *d;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *n = ftell(f);
    fseek(f, 0, SEEK_SET);
    d = malloc(*n > 0 ? *n : 1);
    if (d && fread(d, 1, *n, f) != (size_t)*n) { free(d); d = NULL; }
    fclose(f);
    return d;
}

/* Copies text into the caller's buffer of len bytes, cut to fit; returns the bytes copied. */
static int put(char *buf, int len, const char *text)
{
    int n = (int)strlen(text);
    if (!buf || len <= 0) return 0;
    if (n > len - 1) n = len - 1;
    memcpy(buf, text, n);
    buf[n] = 0;
    return n;
}

/* Bytes into a port's receive buffer of size bytes holding *len; every byte counts in *total,
   and what does not fit is lost, as on the chip, and counted in *lost. */
static void rx_put(uint8_t *rx, int size, int *len, unsigned *total, unsigned *lost, const uint8_t *data, int n)
{
    int i;
    for (i = 0; i < n; i++)
    {
        (*total)++;
        if (*len < size) rx[(*len)++] = data[i];
        else (*lost)++;
    }
}

static i2c_dev *dev_at(i2c_table *t, int id) { return t && id > 0 && id <= t->devs ? &t->dev[id - 1] : NULL; }

static double *dev_slot(i2c_dev *d, const char *key, int make)
{
    int i;
    for (i = 0; i < d->keys; i++)
        if (strcmp(d->key[i], key) == 0) return &d->val[i];
    if (!make || d->keys == MAX_KEYS || strlen(key) >= sizeof d->key[0]) return NULL;
    strcpy(d->key[d->keys], key);
    return &d->val[d->keys++];
}

/* A device on a bus (hub 0) or behind a PaHub channel; an address taken on the same segment is
   rejected, as two chips there would both answer. Returns the new id, 0 if refused. */
static int dev_add(i2c_table *t, int sda, int scl, int hub, int ch, const char *type, int addr)
{
    static const char *known[] = { "mpu6050", "scd40", "sgp30", "pahub", "pbhub" };
    i2c_dev *d;
    int i, ok = 0;
    if (!t || !type || t->devs == MAX_DEVS || addr < 0x08 || addr > 0x77) return 0;
    for (i = 0; i < 5; i++) ok |= strcmp(type, known[i]) == 0;
    if (!ok) return 0;
    for (i = 0; i < t->devs; i++)
        if (t->dev[i].sda == sda && t->dev[i].scl == scl && t->dev[i].hub == hub && t->dev[i].ch == ch && t->dev[i].addr == addr) return 0;
    d = &t->dev[t->devs++];
    memset(d, 0, sizeof *d);
    strcpy(d->type, type);
    d->addr = addr;
    d->sda = sda;
    d->scl = scl;
    d->hub = hub;
    d->ch = ch;
    return t->devs;
}

/* A device on channel ch (0..5) of the PaHub with id hub, on that hub's bus. */
static int dev_add_behind(i2c_table *t, int hub, int ch, const char *type, int addr)
{
    i2c_dev *h = dev_at(t, hub);
    if (!h || strcmp(h->type, "pahub") != 0 || ch < 0 || ch > 5) return 0;
    return dev_add(t, h->sda, h->scl, hub, ch, type, addr);
}

static void dev_set(i2c_table *t, int id, const char *key, double v)
{
    i2c_dev *d = dev_at(t, id);
    double *slot = d && key ? dev_slot(d, key, 1) : NULL;
    if (slot) *slot = v;
}

/* An output nobody set is undriven (-1), an unset frequency 0, anything else unknown (NaN). */
static double dev_get(i2c_table *t, int id, const char *key)
{
    i2c_dev *d = dev_at(t, id);
    double *slot = d && key ? dev_slot(d, key, 0) : NULL;
    if (slot) return *slot;
    if (key && strncmp(key, "out", 3) == 0) return -1;
    if (key && strncmp(key, "pwm", 3) == 0) return 0;
    return NAN;
}

#endif
