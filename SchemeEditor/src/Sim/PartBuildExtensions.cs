/*
 * Extension that gives the number of entries in a PartBuild's PinMap.
 */
namespace SchemeEditor.Sim
{
    /// <summary>
    /// Число точек подключения построенной части.
    /// </summary>
    internal static class PartBuildExtensions
    {
        public static int PinMapCount(this PartBuild b) => b.PinMap.Count;
}
}
