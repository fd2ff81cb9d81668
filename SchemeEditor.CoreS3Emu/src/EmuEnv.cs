/*
 * Plain bundle of environment inputs (battery and USB supply, SD card, breathing, motion, room
 * noise, snoring, temperature, strap, heart rate), held as public fields with no behaviour.
 */
namespace SchemeEditor.CoreS3Emu {
    public struct EmuEnv {
        public double BatteryV;
        public int UsbPower;
        public int SdCard;
        public double BreathRate;
        public double BreathDepth;
        public double Motion;
        public double RoomDb;
        public int Snore;
        public double TemperatureC;
        public int StrapPresent;
        public double HeartRate;
        public double BreathIrregularity;
    }
}
