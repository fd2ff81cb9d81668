/*
 * cores3emu.h — the C contract of the CoreS3 emulator stand-in (stubs/cores3emu), a plain
 * replacement for the maker's CoreS3EmuRuntime.lib and shim headers, which can't be had. It is the
 * one definition of the ABI: the exports a firmware.dll offers to the plugin's EmuNative
 * (prefix cores3emu_, cdecl, handle first) and the few calls a sketch makes into the runtime.
 * The runtime runs the sketch's setup() and loop() on a firmware clock that only delay() and the
 * cost of each loop pass move; it emulates no ESP32-S3 and no CoreS3 peripheral beyond the state
 * the plugin reads back (pins, USB text, log lines, speaker samples, a 320x240 framebuffer).
 */
#ifndef CORES3EMU_H
#define CORES3EMU_H

#include <stdint.h>

#ifdef __cplusplus
extern "C" {
#endif

#ifdef _WIN32
#define CORES3EMU_API __declspec(dllexport)
#else
#define CORES3EMU_API __attribute__((visibility("default")))
#endif

/* Same layout as SchemeEditor.CoreS3Emu.EmuEnv: what the bench tells the firmware each step. */
typedef struct EmuEnv {
    double BatteryV;
    int UsbPower;
    int SdCard;
    double BreathRate;
    double BreathDepth;
    double Motion;
    double RoomDb;
    int Snore;
    double TemperatureC;
    int StrapPresent;
    double HeartRate;
    double BreathIrregularity;
} EmuEnv;

/* Same layout as SchemeEditor.CoreS3Emu.EmuPinInfo. Mode takes the numbers of EmuPinMode
   (0 None, 1 Input, 2 PullUp, 3 PullDown, 4 Output, 5 Pwm, 6 UartRx, 7 UartTx, 8 Peripheral,
   9 Analog); Level is the level driven or read; Duty is the driven share of the rail. */
typedef struct EmuPinInfo {
    int Mode;
    int Level;
    double Duty;
} EmuPinInfo;

/* I2C transaction handed to the host: write wn bytes, then read rn bytes; 0 = acknowledged. */
typedef int (*cores3emu_i2c_fn)(void *user, int sda, int scl, int addr,
                                const uint8_t *w, int wn, uint8_t *r, int rn);

/* ---- exports bound by EmuNative ---- */
CORES3EMU_API void *cores3emu_create(void);
CORES3EMU_API void cores3emu_destroy(void *h);
CORES3EMU_API void cores3emu_set_i2c(void *h, cores3emu_i2c_fn fn, void *user);
CORES3EMU_API void cores3emu_set_env(void *h, const EmuEnv *env);
CORES3EMU_API void cores3emu_run(void *h, uint64_t us);          /* advance the clock by us */
CORES3EMU_API void cores3emu_loop(void *h, int passes);          /* run loop() passes now */
CORES3EMU_API uint64_t cores3emu_now_us(void *h);
CORES3EMU_API void cores3emu_pin_input(void *h, int gpio, int level, double volts);
CORES3EMU_API int cores3emu_pin_get(void *h, int gpio, EmuPinInfo *out);   /* 0 = no such pin */
CORES3EMU_API void cores3emu_uart_rx(void *h, int gpio, const uint8_t *data, int n);
CORES3EMU_API void cores3emu_usb_write(void *h, const uint8_t *data, int n);
CORES3EMU_API int cores3emu_usb_read(void *h, uint8_t *buf, int max);
CORES3EMU_API int cores3emu_note(void *h, char *buf, int max);   /* next log line; -1 = none */
CORES3EMU_API int cores3emu_audio(void *h, int16_t *buf, int max, int *rate);
CORES3EMU_API int cores3emu_frame(void *h, uint32_t *argb, int max, int *w, int *hgt,
                                  int *rot, int *bright, int *on);
CORES3EMU_API void cores3emu_touch(void *h, int x, int y, int down);
CORES3EMU_API void cores3emu_inject(void *h, const char *line);
CORES3EMU_API int cores3emu_net_clients(void *h);
CORES3EMU_API int cores3emu_status(void *h, char *buf, int max, int *src);  /* src 1 = the sketch's */

/* ---- what a sketch calls (Arduino.h wraps these) ---- */
void setup(void);
void loop(void);
void emuPinMode(int pin, int mode);
void emuDigitalWrite(int pin, int level);
int emuDigitalRead(int pin);
int emuAnalogRead(int pin);
void emuAnalogWrite(int pin, int value);
uint32_t emuMillis(void);
uint32_t emuMicros(void);
void emuDelayUs(uint32_t us);
void emuUartBegin(int rxPin, int txPin);
int emuUartRead(int rxPin);                       /* -1 = nothing received */
void emuUsbWrite(const char *data, int n);
int emuUsbRead(void);                             /* -1 = nothing received */
int emuI2c(int sda, int scl, int addr, const uint8_t *w, int wn, uint8_t *r, int rn);
void emuTone(unsigned hz, uint32_t ms);           /* ms 0 = until emuTone(0, 0) */
void emuVolume(int volume);                       /* 0..255 */
void emuLcdFill(int x, int y, int w, int h, uint32_t rgb);
void emuLcdBrightness(int value);                 /* 0..255 */
void emuLcdSleep(int asleep);
void emuLcdRotation(int rot);
int emuTouch(int *x, int *y);                     /* 1 while pressed */
const EmuEnv *emuEnv(void);
int emuInjected(char *buf, int max);              /* next injected marker; -1 = none */
void emuNote(const char *line);
void emuStatus(const char *text);

#ifdef __cplusplus
}
#endif

#endif
