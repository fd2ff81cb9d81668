/*
 * Two-value enum choosing sleep-cycle or manual scenario, numbered 0 and 1.
 */
namespace SchemeEditor.CoreS3Emu {
    public enum HumanScenario {
        SleepCycles = 0,
        Manual = 1,
    }
}
