/*
 * Draws 38 dots in a ring on a WPF canvas and recolours them, either all with one colour or one
 * per dot, touching only dots whose colour changed. Both Paint overloads update the per-dot cache
 * _each. The array overload clears the whole-ring cache _last so that a later single-colour call
 * still repaints.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace User.IxteNia
{
    // A 38-LED ring. LED i sits at (c + r·cos(θ), c + r·sin(θ)),
    // θ = i·2π/38 - π/2, so LED 0 is straight up and index increases clockwise.
    internal sealed class DiscRing : Canvas
    {
        public const int Leds = 38;
        private readonly int[] _each = new int[Leds];
        private readonly Ellipse[] _dots = new Ellipse[Leds];
        private int _last = -1;

        public DiscRing(double size, double dot)
        {
            Width = size;
            Height = size;
            // The radius is inset by a full dot width so every dot stays inside the canvas. For
            // example, size 200 and dot 10 give r 90 and centre 100.
            double r = size / 2.0 - dot;
            double c = size / 2.0;
            for (int i = 0; i < Leds; i++)
            {
                double th = i * 2.0 * Math.PI / Leds - Math.PI / 2.0;
                var e = new Ellipse { Width = dot, Height = dot };
                // Subtracting half a dot centres the ellipse on the computed point, since SetLeft
                // places its top-left corner.
                SetLeft(e, c + r * Math.Cos(th) - dot / 2.0);
                SetTop(e, c + r * Math.Sin(th) - dot / 2.0);
                _dots[i] = e;
                Children.Add(e);
            }
            Paint(0);
        }

        // Paints every LED with the same colour.
        public void Paint(int rgb)
        {
            if (rgb == _last) return;
            _last = rgb;
            // A colour of 0 is shown as a dark grey rather than black.
            Brush b = rgb == 0 ? Ui.Frozen(IxteNiaSettingsControl.C(0x1B, 0x1B, 0x21))
                               : Ui.Rgb(rgb);
            for (int i = 0; i < Leds; i++) { _dots[i].Fill = b; _each[i] = rgb; }
        }

        public void Paint(int[] colors)
        {
            // Clearing _last stops a following Paint(int) with the previous colour from being
            // skipped.
            _last = -1;
            // A shorter array leaves the remaining dots unchanged, and extra entries are ignored.
            for (int i = 0; i < Leds && i < colors.Length; i++)
            {
                int rgb = colors[i];
                if (rgb == _each[i]) continue;
                _each[i] = rgb;
                _dots[i].Fill = rgb == 0 ? Ui.Frozen(IxteNiaSettingsControl.C(0x1B, 0x1B, 0x21))
                                         : Ui.Rgb(rgb);
            }
        }
    }
}
