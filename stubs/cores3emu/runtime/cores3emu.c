/*
 * cores3emu.c — stand-in for the maker's CoreS3EmuRuntime.lib (stubs/cores3emu; build-runtime.cmd
 * turns it into out/CoreS3EmuRuntime.lib, build-sketch.cmd links it with a sketch into
 * firmware.dll). It implements the contract of shim/cores3emu.h: one instance holds the firmware
 * clock, the pin states, byte queues for USB and UART input, the log and marker lines, speaker
 * samples and a 320x240 framebuffer. cores3emu_run calls the sketch's setup() once and then loop()
 * until the clock reaches the target; delay() moves the clock, and a pass that does not costs
 * LOOP_US. There is no Wi-Fi, SD card or ESP32-S3 peripheral behind it.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "../shim/cores3emu.h"

#define PINS 49
#define QUEUE 8192
#define LINES 64
#define LINE 256
#define AUDIO 32768
#define AUDIO_RATE 16000
#define LOOP_US 100
#define W 320
#define H 240

/** Byte ring; a full ring drops what no longer fits. */
typedef struct Queue { uint8_t d[QUEUE]; int head, count; } Queue;
/** Ring of text lines; a full ring drops the oldest line. */
typedef struct Lines { char d[LINES][LINE]; int head, count; } Lines;

typedef struct Emu {
    uint64_t now;                        /* firmware clock, µs */
    int started;
    uint64_t passes;
    EmuEnv env;
    EmuPinInfo pin[PINS];                /* what the sketch drives */
    int in_level[PINS];                  /* what the circuit gives; -1 = not yet */
    double in_volts[PINS];
    Queue rx[PINS], usb_in, usb_out;
    Lines notes, injected;
    int16_t audio[AUDIO]; int audio_head, audio_count, volume;
    unsigned tone_hz; uint64_t tone_until;
    uint32_t fb[W * H]; int bright, on, rot;
    int touch_x, touch_y, touch_down;
    cores3emu_i2c_fn i2c; void *i2c_user;
    char status[LINE]; int status_src;
} Emu;

/** The instance whose sketch is running; the sketch's calls carry no handle. */
static Emu *cur;

static void put(Queue *q, const uint8_t *d, int n)
{
    for (int i = 0; i < n && q->count < QUEUE; i++) q->d[(q->head + q->count++) % QUEUE] = d[i];
}

static int take(Queue *q)
{
    if (q->count == 0) return -1;
    int c = q->d[q->head];
    q->head = (q->head + 1) % QUEUE; q->count--;
    return c;
}

static void add_line(Lines *l, const char *s)
{
    if (l->count == LINES) { l->head = (l->head + 1) % LINES; l->count--; }
    snprintf(l->d[(l->head + l->count++) % LINES], LINE, "%s", s);
}

static int take_line(Lines *l, char *buf, int max)
{
    if (l->count == 0 || max <= 0) return -1;
    int n = snprintf(buf, (size_t)max, "%s", l->d[l->head]);
    l->head = (l->head + 1) % LINES; l->count--;
    return n < max ? n : max - 1;
}

static int valid(int pin) { return pin >= 0 && pin < PINS; }

/** Moves the clock to t, with the speaker's square wave for the time a tone sounds. */
static void advance(Emu *e, uint64_t t)
{
    uint64_t s0 = e->now * AUDIO_RATE / 1000000, s1 = t * AUDIO_RATE / 1000000;
    for (uint64_t s = s0; s < s1 && e->tone_hz > 0; s++)
    {
        uint64_t at = s * 1000000 / AUDIO_RATE;
        if (at >= e->tone_until) { e->tone_hz = 0; break; }
        int16_t v = (int16_t)((s * e->tone_hz * 2 / AUDIO_RATE) % 2 ? -e->volume * 64 : e->volume * 64);
        if (e->audio_count == AUDIO) break;
        e->audio[(e->audio_head + e->audio_count++) % AUDIO] = v;
    }
    e->now = t;
}

/** One pass of the sketch: setup() the first time, loop() after that. */
static void pass(Emu *e)
{
    uint64_t t0 = e->now;
    cur = e;
    if (!e->started) { e->started = 1; setup(); }
    else { loop(); e->passes++; }
    if (e->now == t0) advance(e, t0 + LOOP_US);
}

/* ---------------- exports ---------------- */

void *cores3emu_create(void)
{
    Emu *e = (Emu *)calloc(1, sizeof(Emu));
    if (e == NULL) return NULL;
    for (int i = 0; i < PINS; i++) e->in_level[i] = -1;
    for (int i = 0; i < W * H; i++) e->fb[i] = 0xFF000000u;
    e->bright = 128; e->on = 1; e->volume = 128;
    add_line(&e->notes, "нативная часть — заглушка stubs/cores3emu: скетч идёт на ПК, ESP32-S3 и периферия CoreS3 не эмулируются");
    return e;
}

void cores3emu_destroy(void *h)
{
    if (cur == h) cur = NULL;
    free(h);
}

void cores3emu_set_i2c(void *h, cores3emu_i2c_fn fn, void *user) { Emu *e = (Emu *)h; e->i2c = fn; e->i2c_user = user; }

void cores3emu_set_env(void *h, const EmuEnv *env) { ((Emu *)h)->env = *env; }

void cores3emu_run(void *h, uint64_t us)
{
    Emu *e = (Emu *)h;
    uint64_t target = e->now + us;
    while (e->now < target) pass(e);
}

void cores3emu_loop(void *h, int passes)
{
    for (int i = 0; i < passes; i++) pass((Emu *)h);
}

uint64_t cores3emu_now_us(void *h) { return ((Emu *)h)->now; }

void cores3emu_pin_input(void *h, int gpio, int level, double volts)
{
    Emu *e = (Emu *)h;
    if (!valid(gpio)) return;
    e->in_level[gpio] = level; e->in_volts[gpio] = volts;
}

int cores3emu_pin_get(void *h, int gpio, EmuPinInfo *out)
{
    Emu *e = (Emu *)h;
    if (!valid(gpio)) return 0;
    *out = e->pin[gpio];
    if (out->Mode != 4 && out->Mode != 5 && out->Mode != 7) out->Level = e->in_level[gpio] > 0;
    return 1;
}

void cores3emu_uart_rx(void *h, int gpio, const uint8_t *data, int n)
{
    if (valid(gpio)) put(&((Emu *)h)->rx[gpio], data, n);
}

void cores3emu_usb_write(void *h, const uint8_t *data, int n) { put(&((Emu *)h)->usb_in, data, n); }

int cores3emu_usb_read(void *h, uint8_t *buf, int max)
{
    Emu *e = (Emu *)h;
    int n = 0, c;
    while (n < max && (c = take(&e->usb_out)) >= 0) buf[n++] = (uint8_t)c;
    return n;
}

int cores3emu_note(void *h, char *buf, int max) { return take_line(&((Emu *)h)->notes, buf, max); }

int cores3emu_audio(void *h, int16_t *buf, int max, int *rate)
{
    Emu *e = (Emu *)h;
    int n = 0;
    for (; n < max && e->audio_count > 0; n++, e->audio_count--)
    {
        buf[n] = e->audio[e->audio_head];
        e->audio_head = (e->audio_head + 1) % AUDIO;
    }
    *rate = AUDIO_RATE;
    return n;
}

int cores3emu_frame(void *h, uint32_t *argb, int max, int *w, int *hgt, int *rot, int *bright, int *on)
{
    Emu *e = (Emu *)h;
    memcpy(argb, e->fb, sizeof(uint32_t) * (size_t)(max < W * H ? max : W * H));
    *w = W; *hgt = H; *rot = e->rot; *bright = e->bright; *on = e->on;
    return 1;
}

void cores3emu_touch(void *h, int x, int y, int down) { Emu *e = (Emu *)h; e->touch_x = x; e->touch_y = y; e->touch_down = down; }

void cores3emu_inject(void *h, const char *line) { add_line(&((Emu *)h)->injected, line); }

/* The stand-in has no Wi-Fi server, so no program is ever connected to it. */
int cores3emu_net_clients(void *h) { (void)h; return 0; }

int cores3emu_status(void *h, char *buf, int max, int *src)
{
    Emu *e = (Emu *)h;
    int n;
    *src = e->status_src;
    if (max <= 0) return 0;
    if (e->status_src) n = snprintf(buf, (size_t)max, "%s", e->status);
    else n = snprintf(buf, (size_t)max, "проходов loop(): %llu", (unsigned long long)e->passes);
    return n < max ? n : max - 1;
}

/* ---------------- the sketch's side ---------------- */

void emuPinMode(int pin, int mode)
{
    if (!valid(pin)) return;
    cur->pin[pin].Mode = mode;
    cur->pin[pin].Duty = mode == 4 ? cur->pin[pin].Level : 0;
}

void emuDigitalWrite(int pin, int level)
{
    if (!valid(pin)) return;
    EmuPinInfo *p = &cur->pin[pin];
    p->Level = level != 0;
    if (p->Mode == 5) p->Mode = 4;
    if (p->Mode == 4) p->Duty = p->Level;
}

int emuDigitalRead(int pin)
{
    if (!valid(pin)) return 0;
    return cur->pin[pin].Mode == 4 ? cur->pin[pin].Level : cur->in_level[pin] > 0;
}

int emuAnalogRead(int pin)
{
    if (!valid(pin)) return 0;
    double k = cur->in_volts[pin] / 3.3;
    return (int)lround(4095 * (k < 0 ? 0 : k > 1 ? 1 : k));
}

void emuAnalogWrite(int pin, int value)
{
    if (!valid(pin)) return;
    EmuPinInfo *p = &cur->pin[pin];
    p->Mode = 5;
    p->Duty = (value < 0 ? 0 : value > 255 ? 255 : value) / 255.0;
    p->Level = p->Duty >= 0.5;
}

/* Reading the clock costs a microsecond, so a sketch waiting on millis() still gets there. */
uint32_t emuMicros(void) { advance(cur, cur->now + 1); return (uint32_t)cur->now; }

uint32_t emuMillis(void) { advance(cur, cur->now + 1); return (uint32_t)(cur->now / 1000); }

void emuDelayUs(uint32_t us) { advance(cur, cur->now + us); }

void emuUartBegin(int rxPin, int txPin)
{
    if (valid(rxPin)) { cur->pin[rxPin].Mode = 6; cur->pin[rxPin].Duty = 0; }
    if (valid(txPin)) { cur->pin[txPin].Mode = 7; cur->pin[txPin].Duty = 1; cur->pin[txPin].Level = 1; }
}

int emuUartRead(int rxPin) { return valid(rxPin) ? take(&cur->rx[rxPin]) : -1; }

void emuUsbWrite(const char *data, int n) { put(&cur->usb_out, (const uint8_t *)data, n); }

int emuUsbRead(void) { return take(&cur->usb_in); }

int emuI2c(int sda, int scl, int addr, const uint8_t *w, int wn, uint8_t *r, int rn)
{
    if (cur->i2c == NULL) { memset(r, 0, (size_t)rn); return 2; }
    return cur->i2c(cur->i2c_user, sda, scl, addr, w, wn, r, rn);
}

void emuTone(unsigned hz, uint32_t ms)
{
    cur->tone_hz = hz;
    cur->tone_until = ms == 0 ? UINT64_MAX : cur->now + (uint64_t)ms * 1000;
}

void emuVolume(int volume) { cur->volume = volume < 0 ? 0 : volume > 255 ? 255 : volume; }

void emuLcdFill(int x, int y, int w, int h, uint32_t rgb)
{
    for (int j = y < 0 ? 0 : y; j < y + h && j < H; j++)
        for (int i = x < 0 ? 0 : x; i < x + w && i < W; i++) cur->fb[j * W + i] = 0xFF000000u | rgb;
}

void emuLcdBrightness(int value) { cur->bright = value < 0 ? 0 : value > 255 ? 255 : value; }

void emuLcdSleep(int asleep) { cur->on = !asleep; }

void emuLcdRotation(int rot) { cur->rot = rot & 3; }

int emuTouch(int *x, int *y) { *x = cur->touch_x; *y = cur->touch_y; return cur->touch_down; }

const EmuEnv *emuEnv(void) { return &cur->env; }

int emuInjected(char *buf, int max) { return take_line(&cur->injected, buf, max); }

void emuNote(const char *line) { add_line(&cur->notes, line); }

void emuStatus(const char *text) { snprintf(cur->status, LINE, "%s", text); cur->status_src = 1; }
