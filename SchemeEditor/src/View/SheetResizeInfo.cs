/*
 * Holds the sheet's width and height before a resize and the shift applied, all set once at
 * construction.
 */
using System;
namespace SchemeEditor.View {
    public sealed class SheetResizeInfo : EventArgs {
        public readonly double OldWidth;
        public readonly double OldHeight;
        public readonly System.Windows.Vector Shift;
        public SheetResizeInfo(double oldWidth, double oldHeight,
                               System.Windows.Vector shift) {
            OldWidth = oldWidth;
            OldHeight = oldHeight;
            Shift = shift;
        }
    }
}
