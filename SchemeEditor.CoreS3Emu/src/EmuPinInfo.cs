/*
 * Value triple for one pin: integer mode and level plus a duty value, with no logic.
 */
namespace SchemeEditor.CoreS3Emu {
    public struct EmuPinInfo {
        public int Mode;
        public int Level;
        public double Duty;
    }
}
