/*
 * Holds a circuit's node names, its elements and a count of extra branch unknowns; node 0, ground,
 * is always present. Elements are added first, and Setup then calls each element's Setup in the
 * order they were added.
 */
using System.Collections.Generic;

namespace SchemeEditor.Sim
{
    /// <summary>Описание связности и доп. переменных (токов ветвей)</summary>
    public sealed class SimCircuit
    {
        public readonly List<string> NodeNames = new List<string>{ "0" };
        public readonly List<SimElement> Elements = new List<SimElement>();
        public int BranchCount { get; private set; }
        public int NodeCount { get { return NodeNames.Count; } }              // включая 0
        /// <summary>
        /// Example: nodes 0, 1 and 2 with one branch give Size 3.
        /// </summary>
        public int Size { get { return NodeNames.Count - 1 + BranchCount; } }

        public int AddNode(string name)
        {
            NodeNames.Add(name);
            return NodeNames.Count - 1;
        }

        public int AddBranch()
        {
            // Branch indices start at 0 and are counted separately from node numbers.
            return BranchCount++;
        }

        public void Add(SimElement e)
        {
            Elements.Add(e);
        }

        public void Setup()
        {
            for (int i = 0; i < Elements.Count; i++) Elements[i].Setup(this);
        }
    }
}
