/*
 * Plain data holders, one for the readings of one part and one for a frozen bench state at a
 * single moment of the calculation. The snapshot keys each part's readings by its BenchPart.
 */
using System.Collections.Generic;
using SchemeEditor.Model;
using SchemeEditor.Sim;

namespace SchemeEditor.View.Bench
{
    /// <summary>Показания одной детали на стенде: ток, напряжение, мощность, состояние и подпись.</summary>
    public sealed class PartView
    {
        /// <summary>
        /// States starts as an empty array, not null, so code that reads it needs no null check.
        /// </summary>
        public double I, V, P, AvgI, AcRms, LongI, Glow; public bool Active, Blown, Overload; public int[] States = new int[0];
        public string Reading = ""; public double Adjust = double.NaN;
    }

    /// <summary>Снимок стенда на один момент расчёта.</summary>
    public sealed class BenchSnapshot
    {
        public double Time, Rate, VMin, VMax;
        public bool Transient, Paused;
        public int Serial;
        public string SoundStatus = "";
        public string Error = "";
        /// <summary>
        /// This also starts empty instead of null.
        /// </summary>
        public double[] NodeV = new double[0];
        public readonly Dictionary<BenchPart, PartView> Parts = new Dictionary<BenchPart, PartView>();
        public List<BenchIssue> Issues = new List<BenchIssue>();
    }
}
