/*
 * Contract for an instrument setting exposed as one read-write number with a caption.
 */
namespace SchemeEditor.Sim
{
    /// <summary>Ручка прибора, которую можно вывести в инспектор:
    /// значение и подпись к нему.</summary>
    public interface IAdjustable
    {
        double Value { get; set; }
        string AdjustCaption { get; }
    }
}
