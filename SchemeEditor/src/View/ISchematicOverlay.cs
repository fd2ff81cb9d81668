/*
 * Contract for a layer drawn over a schematic view. It can choose the brush for a local net's
 * wires, draw itself, and take mouse press, release, move and wheel events at a world point; all
 * of these except move return a boolean.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SchemeEditor.Svg;
using SchemeEditor.Model;
using SchemeEditor.Sim;

namespace SchemeEditor.View
{
    /// <summary>Слой поверх схемы: своя отрисовка и обработка мыши.</summary>
    public interface ISchematicOverlay
    {
        Brush WireBrush(SchematicView view, LocalNet net);
        void Render(DrawingContext dc, SchematicView view);
        bool MouseDown(SchematicView view, Point world, MouseButtonEventArgs e);
        bool MouseUp(SchematicView view, Point world, MouseButtonEventArgs e);
        void MouseMove(SchematicView view, Point world);
        bool MouseWheel(SchematicView view, Point world, int delta);
    }
}
