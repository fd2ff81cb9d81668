/*
 * Contract for a part with numbered states: the current one, their count, a momentary flag, and a
 * name for each state.
 */
namespace SchemeEditor.Sim
{
    /// <summary>Прибор с переключаемыми состояниями (ключ, переключатель):
    /// текущее состояние, их число, кнопочный режим и имя состояния.</summary>
    public interface ISwitchable
    {
        int State { get; set; }
        int StateCount { get; }
        bool Momentary { get; }
        string StateName(int s);
    }
}
