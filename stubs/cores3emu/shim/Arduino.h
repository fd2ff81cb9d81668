/*
 * Arduino.h of the CoreS3 emulator stand-in (stubs/cores3emu): the small part of the Arduino core
 * a sketch can use here — pins, time, the USB port as Serial, tone — mapped onto the runtime calls
 * of cores3emu.h. Libraries of the real board (M5Unified, WiFi, SD) are not offered.
 */
#ifndef ARDUINO_H
#define ARDUINO_H

#include <stdint.h>
#include <string.h>
#include <stdio.h>
#include "cores3emu.h"

/* pin modes are the numbers of EmuPinMode */
#define INPUT 1
#define INPUT_PULLUP 2
#define INPUT_PULLDOWN 3
#define OUTPUT 4
#define ANALOG 9
#define LOW 0
#define HIGH 1

#define pinMode emuPinMode
#define digitalWrite emuDigitalWrite
#define digitalRead emuDigitalRead
#define analogRead emuAnalogRead
#define analogWrite emuAnalogWrite
#define millis emuMillis
#define micros emuMicros
#define delay(ms) emuDelayUs((uint32_t)(ms) * 1000u)
#define delayMicroseconds emuDelayUs
#define tone(pin, hz, ms) emuTone((hz), (ms))
#define noTone(pin) emuTone(0, 0)

#ifdef __cplusplus
/* USB-CDC port of the board. */
struct EmuSerial
{
    void begin(unsigned long) { }
    int available() { return peek() >= 0; }
    int peek() { if (_peek < 0) _peek = emuUsbRead(); return _peek; }
    int read() { int c = peek(); _peek = -1; return c; }
    size_t write(uint8_t c) { emuUsbWrite((const char *)&c, 1); return 1; }
    size_t print(const char *s) { int n = (int)strlen(s); emuUsbWrite(s, n); return (size_t)n; }
    size_t print(long v) { char b[24]; snprintf(b, sizeof b, "%ld", v); return print(b); }
    size_t print(unsigned long v) { char b[24]; snprintf(b, sizeof b, "%lu", v); return print(b); }
    size_t print(int v) { return print((long)v); }
    size_t print(unsigned v) { return print((unsigned long)v); }
    size_t print(double v) { char b[32]; snprintf(b, sizeof b, "%.2f", v); return print(b); }
    size_t println() { return print("\r\n"); }
    template <typename T> size_t println(T v) { size_t n = print(v); return n + println(); }
    int _peek = -1;
};
static EmuSerial Serial;
#endif

#endif
