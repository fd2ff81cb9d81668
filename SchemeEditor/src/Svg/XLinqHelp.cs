/*
 * Returns the first element of a sequence, or null when the sequence is empty, without reading
 * further.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace SchemeEditor.Svg
{
    internal static class XLinqHelp
    {
        public static XElement FirstOrDefaultSafe(this IEnumerable<XElement> src)
        {
            foreach (var e in src) return e;
            return null;
        }
    }
}
