/*
 * Stand-in for arduinoemu.dll, the maker's native Arduino emulator, which can't be had. It exports
 * every arduinoemu_* function that SchemeEditor.ArduinoEmu/src/ArduinoNative.cs imports, with the
 * same C ABI (cdecl, int = int32, UTF-8 strings), and keeps the state the plugin reads back: the
 * board tables (names, FQBN, pins, serial ports), the flash image loaded from .hex/.elf/.bin, the
 * clock, pin inputs and voltages, serial receive buffers, the EEPROM with its file, the supply and
 * the I2C device table. It runs no processor: the clock advances by the time asked, every pin stays
 * an input, and nothing is ever transmitted.
 * The helpers it shares with the other stand-in (files, error text, receive buffers, the I2C
 * device table) are in ../common/stub.h, included here, so it stays one file to compile.
 *
 * Build: gcc -shared -fPIC -Wall -O2 -o libarduinoemu.so arduinoemu.c (check on Linux);
 * Windows: see README.md ("Native stand-ins").
 */
#include "../common/stub.h"

#define MAX_PINS 72
#define MAX_PORTS 4
#define RX_SIZE 64 /* HardwareSerial's receive buffer */

/* One board: what the symbol, arduino-cli and avrdude know it by, and its pin and port layout. */
typedef struct
{
    const char *name, *fqbn, *chip;
    double hz;
    int flash, eeprom, ramend;
    int digital, analog, analog_only; /* D0..D(digital-1), A0..A(analog-1); the last analog_only of them are ADC-only */
    const char *sda, *scl;
    int ports;
    const char *port_name[MAX_PORTS];
    const char *port_tx[MAX_PORTS], *port_rx[MAX_PORTS]; /* NULL = no pins (USB CDC) */
} board_t;

static const board_t boards[] = {
    { "Arduino Uno", "arduino:avr:uno", "ATmega328P", 16e6, 32768, 1024, 0x08FF, 14, 6, 0, "A4", "A5",
      1, { "Serial" }, { "D1" }, { "D0" } },
    { "Arduino Nano", "arduino:avr:nano", "ATmega328P", 16e6, 32768, 1024, 0x08FF, 14, 8, 2, "A4", "A5",
      1, { "Serial" }, { "D1" }, { "D0" } },
    { "Arduino Pro Mini 5V", "arduino:avr:pro:cpu=16MHzatmega328", "ATmega328P", 16e6, 32768, 1024, 0x08FF, 14, 8, 2, "A4", "A5",
      1, { "Serial" }, { "D1" }, { "D0" } },
    { "Arduino Pro Mini 3.3V", "arduino:avr:pro:cpu=8MHzatmega328", "ATmega328P", 8e6, 32768, 1024, 0x08FF, 14, 8, 2, "A4", "A5",
      1, { "Serial" }, { "D1" }, { "D0" } },
    { "Arduino Mega 2560", "arduino:avr:mega:cpu=atmega2560", "ATmega2560", 16e6, 262144, 4096, 0x21FF, 54, 16, 0, "D20", "D21",
      4, { "Serial", "Serial1", "Serial2", "Serial3" }, { "D1", "D18", "D16", "D14" }, { "D0", "D19", "D17", "D15" } },
    { "Arduino Leonardo", "arduino:avr:leonardo", "ATmega32U4", 16e6, 32768, 1024, 0x0AFF, 14, 6, 0, "D2", "D3",
      2, { "Serial (USB)", "Serial1" }, { NULL, "D1" }, { NULL, "D0" } },
    { "Arduino Micro", "arduino:avr:micro", "ATmega32U4", 16e6, 32768, 1024, 0x0AFF, 14, 6, 0, "D2", "D3",
      2, { "Serial (USB)", "Serial1" }, { NULL, "D1" }, { NULL, "D0" } },
};
#define BOARDS ((int)(sizeof boards / sizeof boards[0]))

typedef struct
{
    const board_t *b;
    double hz, vcc, aref, temp;
    log_cb log;
    void *user;
    uint8_t *flash, *eeprom;
    int flash_used, loaded, state, eeprom_dirty, usb_cable;
    char file[260], error[ERROR_LEN];
    uint64_t us;
    int level[MAX_PINS], soft[MAX_PINS];
    double volts[MAX_PINS];
    uint8_t rx[MAX_PORTS][RX_SIZE];
    int rx_len[MAX_PORTS];
    unsigned rx_total[MAX_PORTS], rx_lost[MAX_PORTS], soft_in[MAX_PINS];
    i2c_table i2c;
} emu_t;

static int hexbyte(const char *p)
{
    int v = 0, i;
    for (i = 0; i < 2; i++)
    {
        char c = p[i];
        v <<= 4;
        if (c >= '0' && c <= '9') v |= c - '0';
        else if (c >= 'A' && c <= 'F') v |= c - 'A' + 10;
        else if (c >= 'a' && c <= 'f') v |= c - 'a' + 10;
        else return -1;
    }
    return v;
}

/* Intel HEX: data (00), end (01), segment (02) and linear (04) base records, checksums checked. */
static int load_hex(emu_t *e, const char *text, long n, const char *path)
{
    long i = 0;
    uint32_t base = 0;
    while (i < n)
    {
        int len, addr, type, sum = 0, k;
        uint8_t rec[260];
        if (text[i] != ':') { i++; continue; }
        if (i + 11 > n || (len = hexbyte(text + i + 1)) < 0 || i + 11 + 2 * len > n) return fail(e->error, "обрывается запись HEX", path);
        for (k = 0; k < len + 5; k++)
        {
            int v = hexbyte(text + i + 1 + 2 * k);
            if (v < 0) return fail(e->error, "не HEX-цифра в записи", path);
            rec[k] = (uint8_t)v;
            sum += v;
        }
        if ((sum & 0xFF) != 0) return fail(e->error, "неверная контрольная сумма HEX", path);
        addr = rec[1] << 8 | rec[2];
        type = rec[3];
        if (type == 1) return 1;
        if (type == 2) base = (uint32_t)(rec[4] << 8 | rec[5]) << 4;
        if (type == 4) base = (uint32_t)(rec[4] << 8 | rec[5]) << 16;
        if (type == 0)
        {
            if (base + addr + len > (uint32_t)e->b->flash) return fail(e->error, "образ HEX не помещается во флеш", path);
            memcpy(e->flash + base + addr, rec + 4, len);
            if ((int)(base + addr + len) > e->flash_used) e->flash_used = base + addr + len;
        }
        i += 11 + 2 * len;
    }
    return fail(e->error, "нет записи конца HEX", path);
}

/* ELF for AVR: every PT_LOAD segment whose load address lies in flash is copied there. */
static int load_elf(emu_t *e, const uint8_t *d, long n, const char *path)
{
    uint32_t phoff, i;
    uint16_t machine, phentsize, phnum;
    if (n < 52 || memcmp(d, "\177ELF", 4) != 0 || d[4] != 1 || d[5] != 1) return fail(e->error, "не 32-битный ELF", path);
    machine = d[18] | d[19] << 8;
    if (machine != 83) return fail(e->error, "ELF собран не для AVR", path);
    phoff = d[28] | d[29] << 8 | d[30] << 16 | (uint32_t)d[31] << 24;
    phentsize = d[42] | d[43] << 8;
    phnum = d[44] | d[45] << 8;
    for (i = 0; i < phnum; i++)
    {
        const uint8_t *p;
        uint32_t type, off, paddr, size;
        if (phentsize < 32 || phoff + (i + 1) * phentsize > (uint32_t)n) return fail(e->error, "ELF обрывается", path);
        p = d + phoff + i * phentsize;
        type = p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
        off = p[4] | p[5] << 8 | p[6] << 16 | (uint32_t)p[7] << 24;
        paddr = p[12] | p[13] << 8 | p[14] << 16 | (uint32_t)p[15] << 24;
        size = p[16] | p[17] << 8 | p[18] << 16 | (uint32_t)p[19] << 24;
        if (type != 1 || size == 0 || paddr >= 0x800000) continue;
        if (off + size > (uint32_t)n || paddr + size > (uint32_t)e->b->flash) return fail(e->error, "сегмент ELF не помещается во флеш", path);
        memcpy(e->flash + paddr, d + off, size);
        if ((int)(paddr + size) > e->flash_used) e->flash_used = paddr + size;
    }
    return 1;
}

static int pin_index(const emu_t *e, const char *name)
{
    char *end;
    long n;
    if (!name) return -1;
    if (strcmp(name, "SDA") == 0) return pin_index(e, e->b->sda);
    if (strcmp(name, "SCL") == 0) return pin_index(e, e->b->scl);
    if ((name[0] != 'D' && name[0] != 'A') || name[1] < '0' || name[1] > '9') return -1;
    n = strtol(name + 1, &end, 10);
    if (*end) return -1;
    if (name[0] == 'D') return n < e->b->digital ? (int)n : -1;
    return n < e->b->analog ? e->b->digital + (int)n : -1;
}

static int pin_ok(const emu_t *e, int pin) { return e && pin >= 0 && pin < e->b->digital + e->b->analog; }
static int port_ok(const emu_t *e, int port) { return e && port >= 0 && port < e->b->ports; }

EXPORT const char *arduinoemu_board_name(int board) { return board >= 0 && board < BOARDS ? boards[board].name : ""; }
EXPORT const char *arduinoemu_board_fqbn(int board) { return board >= 0 && board < BOARDS ? boards[board].fqbn : ""; }

EXPORT emu_t *arduinoemu_create(int board, double hz)
{
    emu_t *e;
    int i;
    if (board < 0 || board >= BOARDS || !(e = calloc(1, sizeof *e))) return NULL;
    e->b = &boards[board];
    e->hz = hz > 0 ? hz : e->b->hz;
    e->flash = malloc(e->b->flash);
    e->eeprom = malloc(e->b->eeprom);
    if (!e->flash || !e->eeprom) { free(e->flash); free(e->eeprom); free(e); return NULL; }
    memset(e->flash, 0xFF, e->b->flash);
    memset(e->eeprom, 0xFF, e->b->eeprom);
    e->vcc = e->aref = board == 3 ? 3.3 : 5.0;
    e->temp = 25;
    for (i = 0; i < MAX_PINS; i++) e->level[i] = -1;
    return e;
}

EXPORT void arduinoemu_destroy(emu_t *e)
{
    if (!e) return;
    free(e->flash);
    free(e->eeprom);
    free(e);
}

EXPORT void arduinoemu_set_log_callback(emu_t *e, log_cb cb, void *user)
{
    if (!e) return;
    e->log = cb;
    e->user = user;
}

EXPORT const char *arduinoemu_chip_name(emu_t *e) { return e ? e->b->chip : ""; }
EXPORT double arduinoemu_clock_hz(emu_t *e) { return e ? e->hz : 0; }

EXPORT int arduinoemu_load_firmware(emu_t *e, const char *path)
{
    long n = 0;
    uint8_t *d;
    int ok;
    char line[400];
    if (!e || !path) return 0;
    e->error[0] = 0;
    if (!(d = slurp(path, &n))) return fail(e->error, "файл прошивки не открывается", path);
    memset(e->flash, 0xFF, e->b->flash);
    e->flash_used = 0;
    if (n > 0 && d[0] == ':') ok = load_hex(e, (const char *)d, n, path);
    else if (n >= 4 && memcmp(d, "\177ELF", 4) == 0) ok = load_elf(e, d, n, path);
    else if (n > e->b->flash) ok = fail(e->error, "образ больше флеш-памяти", path);
    else { memcpy(e->flash, d, n); e->flash_used = (int)n; ok = 1; }
    free(d);
    e->loaded = ok;
    e->state = ok ? 1 : 0;
    e->us = 0;
    if (!ok) return 0;
    snprintf(e->file, sizeof e->file, "%s", path);
    snprintf(line, sizeof line, "заменитель эмулятора: %s, во флеш %d байт из %d; процессор прошивку не исполняет",
             e->b->chip, e->flash_used, e->b->flash);
    say(e->log, e->user, line);
    return 1;
}

/* Kind 1 is the RESET pin, 0 a power return: either way the clock restarts and the receive
   buffers empty; reset_count counts only the firmware's own resets, so it stays. */
EXPORT void arduinoemu_reset(emu_t *e, int kind)
{
    (void)kind;
    if (!e) return;
    e->us = 0;
    memset(e->rx_len, 0, sizeof e->rx_len);
    if (e->loaded) e->state = 1;
}

EXPORT int arduinoemu_run(emu_t *e, uint64_t us)
{
    if (!e || e->state != 1) return 0;
    e->us += us;
    return 1;
}

EXPORT uint64_t arduinoemu_time_us(emu_t *e) { return e ? e->us : 0; }
EXPORT int arduinoemu_state(emu_t *e) { return e ? e->state : 0; }
EXPORT const char *arduinoemu_last_error(emu_t *e) { return e ? e->error : ""; }
EXPORT uint32_t arduinoemu_reset_count(emu_t *e) { (void)e; return 0; }

EXPORT int arduinoemu_sleeping(emu_t *e, double *share)
{
    (void)e;
    if (share) *share = 0;
    return 0;
}

EXPORT void arduinoemu_set_vcc(emu_t *e, double v) { if (e) e->vcc = v; }
EXPORT void arduinoemu_set_aref(emu_t *e, double v) { if (e) e->aref = v; }
EXPORT void arduinoemu_set_temperature(emu_t *e, double c) { if (e) e->temp = c; }
EXPORT int arduinoemu_pin_count(emu_t *e) { return e ? e->b->digital + e->b->analog : 0; }

EXPORT int arduinoemu_pin_name(emu_t *e, int pin, char *buf, int len)
{
    char name[16];
    if (!pin_ok(e, pin)) return put(buf, len, "");
    if (pin < e->b->digital) snprintf(name, sizeof name, "D%d", pin);
    else snprintf(name, sizeof name, "A%d", pin - e->b->digital);
    return put(buf, len, name);
}

EXPORT int arduinoemu_pin_find(emu_t *e, const char *name) { return e ? pin_index(e, name) : -1; }
EXPORT void arduinoemu_pin_set_input(emu_t *e, int pin, int level) { if (pin_ok(e, pin)) e->level[pin] = level; }
EXPORT void arduinoemu_pin_set_volts(emu_t *e, int pin, double v) { if (pin_ok(e, pin)) e->volts[pin] = v; }

/* No firmware runs, so no pin is driven or pulled: each reports the level it senses, and the
   ADC-only pins (A6, A7) report the analog function. */
EXPORT int arduinoemu_pin_get(emu_t *e, int pin, int *level, int *pull, int *func)
{
    int ok = pin_ok(e, pin);
    if (level) *level = ok && e->level[pin] > 0 ? 1 : 0;
    if (pull) *pull = 0;
    if (func) *func = ok && pin >= e->b->digital + e->b->analog - e->b->analog_only ? 7 : 0;
    return 0;
}

EXPORT int arduinoemu_pin_get_pwm(emu_t *e, int pin, double *hz, double *duty)
{
    (void)e; (void)pin;
    if (hz) *hz = 0;
    if (duty) *duty = 0;
    return 0;
}

EXPORT int arduinoemu_serial_count(emu_t *e) { return e ? e->b->ports : 0; }
EXPORT int arduinoemu_serial_name(emu_t *e, int port, char *buf, int len) { return put(buf, len, port_ok(e, port) ? e->b->port_name[port] : ""); }

EXPORT void arduinoemu_serial_pins(emu_t *e, int port, int *tx, int *rx)
{
    int ok = port_ok(e, port);
    if (tx) *tx = ok ? pin_index(e, e->b->port_tx[port]) : -1;
    if (rx) *rx = ok ? pin_index(e, e->b->port_rx[port]) : -1;
}

/* Bytes into a port's receive buffer; what does not fit is lost, as on the chip. */
EXPORT void arduinoemu_serial_write(emu_t *e, int port, const uint8_t *data, int n)
{
    if (!port_ok(e, port) || !data) return;
    rx_put(e->rx[port], RX_SIZE, &e->rx_len[port], &e->rx_total[port], &e->rx_lost[port], data, n);
}

/* Nothing runs that could transmit. */
EXPORT int arduinoemu_serial_read(emu_t *e, int port, uint8_t *buf, int max) { (void)e; (void)port; (void)buf; (void)max; return 0; }

EXPORT int arduinoemu_serial_status(emu_t *e, int port, char *buf, int len)
{
    char s[160];
    if (!port_ok(e, port)) return put(buf, len, "");
    snprintf(s, sizeof s, "%s: принято %u байт, в буфере %d, потеряно %u", e->b->port_name[port],
             e->rx_total[port], e->rx_len[port], e->rx_lost[port]);
    return put(buf, len, s);
}

EXPORT void arduinoemu_soft_uart_watch(emu_t *e, int pin, int on) { if (pin_ok(e, pin)) e->soft[pin] = on != 0; }
EXPORT int arduinoemu_soft_uart_read(emu_t *e, int pin, uint8_t *buf, int max) { (void)e; (void)pin; (void)buf; (void)max; return 0; }
EXPORT void arduinoemu_soft_uart_write(emu_t *e, int pin, const uint8_t *data, int n) { if (pin_ok(e, pin) && data && n > 0) e->soft_in[pin] += n; }
EXPORT int arduinoemu_soft_uart_baud(emu_t *e, int pin) { (void)e; (void)pin; return 0; }

/* The EEPROM image as raw bytes; a short or empty file leaves the rest erased (0xFF). */
EXPORT int arduinoemu_eeprom_save(emu_t *e, const char *path)
{
    FILE *f;
    int ok;
    if (!e || !path || !(f = open_utf8(path, "wb"))) return 0;
    ok = fwrite(e->eeprom, 1, e->b->eeprom, f) == (size_t)e->b->eeprom;
    ok &= fclose(f) == 0;
    if (ok) e->eeprom_dirty = 0;
    return ok;
}

EXPORT int arduinoemu_eeprom_load(emu_t *e, const char *path)
{
    long n = 0;
    uint8_t *d;
    if (!e || !path || !(d = slurp(path, &n))) return 0;
    memset(e->eeprom, 0xFF, e->b->eeprom);
    memcpy(e->eeprom, d, n < e->b->eeprom ? n : e->b->eeprom);
    free(d);
    e->eeprom_dirty = 0;
    return 1;
}

EXPORT int arduinoemu_eeprom_dirty(emu_t *e) { return e ? e->eeprom_dirty : 0; }

EXPORT int arduinoemu_dev_add_i2c(emu_t *e, const char *type, int addr) { return dev_add(e ? &e->i2c : NULL, 0, 0, 0, -1, type, addr); }
EXPORT int arduinoemu_dev_add_behind(emu_t *e, int hub, int ch, const char *type, int addr) { return dev_add_behind(e ? &e->i2c : NULL, hub, ch, type, addr); }
EXPORT void arduinoemu_dev_set(emu_t *e, int id, const char *key, double v) { dev_set(e ? &e->i2c : NULL, id, key, v); }
EXPORT double arduinoemu_dev_get(emu_t *e, int id, const char *key) { return dev_get(e ? &e->i2c : NULL, id, key); }
EXPORT void arduinoemu_dev_clear(emu_t *e) { if (e) e->i2c.devs = 0; }

EXPORT int arduinoemu_usb_state(emu_t *e) { return e && e->b->port_tx[0] == NULL && e->usb_cable ? 1 : 0; }

EXPORT int arduinoemu_usb_info(emu_t *e, char *buf, int len)
{
    if (!e || e->b->port_tx[0] != NULL) return put(buf, len, "");
    return put(buf, len, e->usb_cable ? "USB: кабель подключён, прошивка не отвечает" : "USB: кабель не подключён");
}

EXPORT void arduinoemu_usb_cable(emu_t *e, int on) { if (e) e->usb_cable = on != 0; }

EXPORT int arduinoemu_status(emu_t *e, char *buf, int len)
{
    char s[4096];
    int n, i, watched = 0;
    unsigned soft = 0;
    if (!e) return put(buf, len, "");
    for (i = 0; i < MAX_PINS; i++) { soft += e->soft_in[i]; watched += e->soft[i]; }
    n = snprintf(s, sizeof s,
                 "%s, %.0f МГц — заменитель эмулятора: процессор прошивку не исполняет\n"
                 "флеш: %d из %d байт; EEPROM %d байт\n"
                 "питание %.2f В, AREF %.2f В, %.1f °C; время %.3f с\n"
                 "последовательные порты: принято %u байт; программный UART на %d выводах: %u байт",
                 e->b->chip, e->hz / 1e6, e->flash_used, e->b->flash, e->b->eeprom,
                 e->vcc, e->aref, e->temp, e->us / 1e6, e->rx_total[0] + e->rx_total[1] + e->rx_total[2] + e->rx_total[3], watched, soft);
    for (i = 0; i < e->i2c.devs && n < (int)sizeof s - 64; i++)
        n += snprintf(s + n, sizeof s - n, "\nI2C 0x%02X %s%s", e->i2c.dev[i].addr, e->i2c.dev[i].type, e->i2c.dev[i].hub ? " (за PaHub)" : "");
    return put(buf, len, s);
}

EXPORT int arduinoemu_dump_cpu(emu_t *e, char *buf, int len)
{
    char s[256];
    if (!e) return put(buf, len, "");
    snprintf(s, sizeof s, "%s: PC=0x0000 SP=0x%04X SREG=0x00 (сброс; процессор не исполняется), t=%.6f с",
             e->b->chip, e->b->ramend, e->us / 1e6);
    return put(buf, len, s);
}
