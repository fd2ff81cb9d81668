/*
 * Stand-in for esp32s3emu.dll, the maker's native ESP32-S3 emulator, which can't be had. It exports
 * every esp32emu_* function that SchemeEditor.Esp32Emu/src/Esp32Native.cs imports, with the same
 * C ABI (cdecl, int = int32, UTF-8 strings), and keeps the state the plugin reads back: the board,
 * the SPI flash with the loaded image (app or merged .bin, checked for the ESP32-S3 header; .elf
 * checked for Xtensa) and its file, the clock, 49 GPIO inputs and ADC voltages, the UART pin map
 * and receive buffers, the CoreS3 screen with its frame counter and touch, the heart-strap,
 * CAN and network settings, and the I2C device table. It runs no processor: the clock advances
 * by the time asked, no pin is driven, nothing is transmitted and the screen stays dark.
 * The helpers it shares with the other stand-in (files, error text, receive buffers, the I2C
 * device table) are in ../common/stub.h, included here, so it stays one file to compile.
 *
 * Build: gcc -shared -fPIC -Wall -O2 -o libesp32s3emu.so esp32s3emu.c (check on Linux);
 * Windows: see README.md ("Native stand-ins").
 */
#include "../common/stub.h"

#define GPIOS 49
#define PORTS 6 /* UART0-2, USB-Serial/JTAG, two OTG CDC */
#define RX_SIZE 256
#define SCREEN_W 320
#define SCREEN_H 240
#define APP_OFFSET 0x10000
#define CHIP_ID_S3 9

typedef struct
{
    int board, flash_mb, psram_mb, loaded, state, can_id, strap, any_wifi, bright, touch_x, touch_y, touch_down;
    uint32_t entry, frame;
    size_t flash_size;
    uint8_t *flash, mac[6];
    double bpm, adc[GPIOS];
    int level[GPIOS];
    char error[ERROR_LEN], sd[1024];
    uint64_t us;
    log_cb log;
    void *user;
    uint8_t rx[PORTS][RX_SIZE];
    int rx_len[PORTS];
    unsigned rx_total[PORTS], rx_lost[PORTS];
    uint32_t screen[SCREEN_W * SCREEN_H];
    i2c_table i2c;
} emu_t;

static uint32_t le32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* An ESP image header at p: magic 0xE9, and the chip id of the extended header must be the S3's. */
static int check_image(emu_t *e, const uint8_t *p, long room, const char *path)
{
    int chip;
    if (room < 24 || p[0] != 0xE9) return fail(e->error, "это не образ ESP (нет заголовка 0xE9)", path);
    chip = p[12] | p[13] << 8;
    if (chip != CHIP_ID_S3)
    {
        char what[80];
        snprintf(what, sizeof what, "образ собран не для ESP32-S3 (chip id %d)", chip);
        return fail(e->error, what, path);
    }
    return 1;
}

/* A .bin goes into flash: a merged image (partition table magic at 0x8000) from address 0, an
   application image at 0x10000. An .elf is only checked: placing its sections is the build's job. */
static int load_image(emu_t *e, const uint8_t *d, long n, const char *path)
{
    if (n >= 4 && memcmp(d, "\177ELF", 4) == 0)
    {
        if (n < 52 || d[4] != 1 || (d[18] | d[19] << 8) != 94) return fail(e->error, "ELF собран не для Xtensa", path);
        e->entry = le32(d + 24);
        return 1;
    }
    if (n > 0x8002 && d[0x8000] == 0xAA && d[0x8001] == 0x50)
    {
        if (!check_image(e, d, n, path)) return 0;
        if ((size_t)n > e->flash_size) return fail(e->error, "образ больше флеш-памяти", path);
        memcpy(e->flash, d, n);
        e->entry = n > APP_OFFSET + 8 && d[APP_OFFSET] == 0xE9 ? le32(d + APP_OFFSET + 4) : le32(d + 4);
        return 1;
    }
    if (!check_image(e, d, n, path)) return 0;
    if ((size_t)n > e->flash_size - APP_OFFSET) return fail(e->error, "образ больше флеш-памяти", path);
    memcpy(e->flash + APP_OFFSET, d, n);
    e->entry = le32(d + 4);
    return 1;
}

/* Without firmware the panel shows nothing: black, backlight off; each clear is a new frame. */
static void clear_screen(emu_t *e)
{
    int i;
    for (i = 0; i < SCREEN_W * SCREEN_H; i++) e->screen[i] = 0xFF000000u;
    e->bright = 0;
    e->frame++;
}

static int gpio_ok(const emu_t *e, int g) { return e && g >= 0 && g < GPIOS; }
static int port_ok(const emu_t *e, int p) { return e && p >= 0 && p < PORTS; }

EXPORT emu_t *esp32emu_create(int flashMb, int psramMb)
{
    emu_t *e;
    int i;
    if (flashMb <= 0 || flashMb > 32 || psramMb < 0 || !(e = calloc(1, sizeof *e))) return NULL;
    e->flash_size = (size_t)flashMb << 20;
    if (!(e->flash = malloc(e->flash_size))) { free(e); return NULL; }
    memset(e->flash, 0xFF, e->flash_size);
    e->flash_mb = flashMb;
    e->psram_mb = psramMb;
    for (i = 0; i < GPIOS; i++) e->level[i] = -1;
    e->mac[0] = 0x02; /* locally administered until set_mac */
    clear_screen(e);
    return e;
}

EXPORT void esp32emu_destroy(emu_t *e)
{
    if (!e) return;
    free(e->flash);
    free(e);
}

EXPORT void esp32emu_set_log_callback(emu_t *e, log_cb cb, void *user)
{
    if (!e) return;
    e->log = cb;
    e->user = user;
}

EXPORT void esp32emu_set_board(emu_t *e, int board) { if (e) e->board = board; }
EXPORT void esp32emu_can_bus(emu_t *e, int id) { if (e) e->can_id = id; }

EXPORT int esp32emu_load_firmware(emu_t *e, const char *path)
{
    long n = 0;
    uint8_t *d;
    int ok;
    char line[400];
    if (!e || !path) return 0;
    e->error[0] = 0;
    if (!(d = slurp(path, &n))) return fail(e->error, "файл прошивки не открывается", path);
    memset(e->flash, 0xFF, e->flash_size);
    ok = load_image(e, d, n, path);
    free(d);
    e->loaded = ok;
    e->state = ok ? 1 : 0;
    e->us = 0;
    if (!ok) return 0;
    clear_screen(e);
    snprintf(line, sizeof line, "заменитель эмулятора: ESP32-S3, флеш %d МБ, PSRAM %d МБ, точка входа 0x%08X; процессор прошивку не исполняет",
             e->flash_mb, e->psram_mb, (unsigned)e->entry);
    say(e->log, e->user, line);
    return 1;
}

/* The flash image without its erased tail (whole 4 KiB sectors); load_flash fills the rest with
   0xFF again. */
EXPORT int esp32emu_save_flash(emu_t *e, const char *path)
{
    FILE *f;
    size_t used;
    int ok;
    if (!e || !path) return 0;
    for (used = e->flash_size; used > 0 && e->flash[used - 1] == 0xFF; used--) {}
    used = (used + 4095) & ~(size_t)4095;
    if (!(f = open_utf8(path, "wb"))) return 0;
    ok = fwrite(e->flash, 1, used, f) == used;
    ok &= fclose(f) == 0;
    return ok;
}

EXPORT int esp32emu_load_flash(emu_t *e, const char *path)
{
    long n = 0;
    uint8_t *d;
    if (!e || !path || !(d = slurp(path, &n))) return 0;
    if ((size_t)n > e->flash_size) { free(d); return 0; }
    memset(e->flash, 0xFF, e->flash_size);
    memcpy(e->flash, d, n);
    free(d);
    return 1;
}

/* EN, power return or the window: the clock restarts, the receive buffers empty and the panel
   goes dark; reset_count counts only the firmware's own resets, so it stays. */
EXPORT void esp32emu_reset(emu_t *e)
{
    if (!e) return;
    e->us = 0;
    memset(e->rx_len, 0, sizeof e->rx_len);
    clear_screen(e);
    if (e->loaded) e->state = 1;
}

EXPORT int esp32emu_run(emu_t *e, uint64_t us)
{
    if (!e || e->state != 1) return 0;
    e->us += us;
    return 1;
}

EXPORT uint64_t esp32emu_time_us(emu_t *e) { return e ? e->us : 0; }
EXPORT int esp32emu_state(emu_t *e) { return e ? e->state : 0; }
EXPORT const char *esp32emu_last_error(emu_t *e) { return e ? e->error : NULL; }
EXPORT uint32_t esp32emu_reset_count(emu_t *e) { (void)e; return 0; }
EXPORT uint64_t esp32emu_instructions(emu_t *e) { (void)e; return 0; }
EXPORT void esp32emu_set_mac(emu_t *e, const uint8_t *mac) { if (e && mac) memcpy(e->mac, mac, 6); }

EXPORT void esp32emu_serial_write(emu_t *e, int port, const uint8_t *data, int n)
{
    if (!port_ok(e, port) || !data) return;
    rx_put(e->rx[port], RX_SIZE, &e->rx_len[port], &e->rx_total[port], &e->rx_lost[port], data, n);
}

/* Nothing runs that could transmit. */
EXPORT int esp32emu_serial_read(emu_t *e, int port, uint8_t *buf, int max) { (void)e; (void)port; (void)buf; (void)max; return 0; }

/* The ROM's UART0 sits on GPIO43/44; the other UARTs get pins only from firmware. */
EXPORT void esp32emu_uart_pins(emu_t *e, int port, int *tx, int *rx)
{
    int rom = e && port == 0;
    if (tx) *tx = rom ? 43 : -1;
    if (rx) *rx = rom ? 44 : -1;
}

EXPORT void esp32emu_gpio_set_input(emu_t *e, int gpio, int level) { if (gpio_ok(e, gpio)) e->level[gpio] = level; }

/* No firmware enables an output, a pull or a matrix signal: each pin reports what it senses. */
EXPORT int esp32emu_gpio_get(emu_t *e, int gpio, int *level, int *pull, int *signal)
{
    if (level) *level = gpio_ok(e, gpio) && e->level[gpio] > 0 ? 1 : 0;
    if (pull) *pull = 0;
    if (signal) *signal = -1;
    return 0;
}

EXPORT int esp32emu_gpio_get_pwm(emu_t *e, int gpio, double *hz, double *duty)
{
    (void)e; (void)gpio;
    if (hz) *hz = 0;
    if (duty) *duty = 0;
    return 0;
}

EXPORT void esp32emu_adc_set(emu_t *e, int gpio, double v) { if (gpio_ok(e, gpio)) e->adc[gpio] = v; }

/* Only the CoreS3 (board 1) has the 320x240 panel. */
EXPORT int esp32emu_screen(emu_t *e, uint32_t *argb, int max, int *w, int *h, int *bright, uint32_t *frame)
{
    int has = e && e->board == 1;
    if (w) *w = has ? SCREEN_W : 0;
    if (h) *h = has ? SCREEN_H : 0;
    if (bright) *bright = has ? e->bright : 0;
    if (frame) *frame = has ? e->frame : 0;
    if (!has || !argb || max <= 0) return 0;
    memcpy(argb, e->screen, sizeof(uint32_t) * (max < SCREEN_W * SCREEN_H ? max : SCREEN_W * SCREEN_H));
    return 1;
}

EXPORT void esp32emu_touch(emu_t *e, int x, int y, int down)
{
    if (!e) return;
    e->touch_x = x < 0 ? 0 : x >= SCREEN_W ? SCREEN_W - 1 : x;
    e->touch_y = y < 0 ? 0 : y >= SCREEN_H ? SCREEN_H - 1 : y;
    e->touch_down = down != 0;
}

EXPORT void esp32emu_set_sd_folder(emu_t *e, const char *path) { if (e) snprintf(e->sd, sizeof e->sd, "%s", path ? path : ""); }
EXPORT void esp32emu_wifi_networks(emu_t *e, int any) { if (e) e->any_wifi = any != 0; }
EXPORT int esp32emu_host_port(emu_t *e, int port) { (void)e; (void)port; return 0; }

/* Wi-Fi stays off without firmware; the empty text says so in the window. */
EXPORT int esp32emu_net_status(emu_t *e, char *buf, int len) { (void)e; return put(buf, len, ""); }

EXPORT void esp32emu_ble_strap(emu_t *e, int present, double bpm)
{
    if (!e) return;
    e->strap = present != 0;
    e->bpm = bpm;
}

/* TWAI is never started, so there is no status to report. */
EXPORT int esp32emu_can_status(emu_t *e, int *state, int *tec, int *rec, int *bitrate, int *tx, int *rx)
{
    (void)e;
    if (state) *state = 0;
    if (tec) *tec = 0;
    if (rec) *rec = 0;
    if (bitrate) *bitrate = 0;
    if (tx) *tx = -1;
    if (rx) *rx = -1;
    return 0;
}

EXPORT int esp32emu_leds(emu_t *e, int gpio, uint32_t *rgb, int max) { (void)e; (void)gpio; (void)rgb; (void)max; return 0; }
EXPORT uint32_t esp32emu_leds_frame(emu_t *e, int gpio) { (void)e; (void)gpio; return 0; }

EXPORT int esp32emu_camera_status(emu_t *e, int *model, int *w, int *h, int *format, double *fps, uint32_t *frames)
{
    (void)e;
    if (model) *model = 0;
    if (w) *w = 0;
    if (h) *h = 0;
    if (format) *format = 0;
    if (fps) *fps = 0;
    if (frames) *frames = 0;
    return 0;
}

EXPORT int esp32emu_usb_state(emu_t *e) { (void)e; return 0; }
EXPORT int esp32emu_usb_info(emu_t *e, char *buf, int len) { (void)e; return put(buf, len, ""); }

EXPORT int esp32emu_dump_cpu(emu_t *e, int core, char *buf, int len)
{
    char s[512];
    int i, rx = 0;
    if (!e || core < 0 || core > 1) return put(buf, len, "");
    for (i = 0; i < PORTS; i++) rx += e->rx_total[i];
    snprintf(s, sizeof s,
             "ядро %d: PC=0x%08X (точка входа; процессор не исполняется), t=%.6f с\n"
             "принято в порты %d байт; касание %d (%d, %d); ремешок %s, %.0f уд/мин; MAC %02X:%02X:%02X:%02X:%02X:%02X\n",
             core, (unsigned)e->entry, e->us / 1e6, rx, e->touch_down, e->touch_x, e->touch_y,
             e->strap ? "есть" : "нет", e->bpm, e->mac[0], e->mac[1], e->mac[2], e->mac[3], e->mac[4], e->mac[5]);
    return put(buf, len, s);
}

EXPORT int esp32emu_dev_add_i2c(emu_t *e, const char *type, int sda, int scl, int addr)
{
    if (!gpio_ok(e, sda) || !gpio_ok(e, scl) || sda == scl) return 0;
    return dev_add(&e->i2c, sda, scl, 0, -1, type, addr);
}

EXPORT int esp32emu_dev_add_behind(emu_t *e, int hub, int ch, const char *type, int addr) { return dev_add_behind(e ? &e->i2c : NULL, hub, ch, type, addr); }
EXPORT void esp32emu_dev_set(emu_t *e, int id, const char *key, double v) { dev_set(e ? &e->i2c : NULL, id, key, v); }
EXPORT double esp32emu_dev_get(emu_t *e, int id, const char *key) { return dev_get(e ? &e->i2c : NULL, id, key); }
EXPORT void esp32emu_dev_clear(emu_t *e) { if (e) e->i2c.devs = 0; }
