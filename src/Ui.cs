/*
 * Builds the settings window's WPF visuals in code. Static factories return finished rows, bars,
 * groups, headers and the page layout, while nested controls (Switch, Segmented, Pill, TabbedPanes
 * with its TabStrip, Led8x8, ColorPicker, Tile) hold their own on/off or selection state and
 * repaint themselves when it changes. Colours travel as packed 0xRRGGBB ints: Rgb and Frozen turn
 * them into brushes, and FromHueSat and ToHueSat convert between that form and the
 * hue-plus-whiteness model that the colour picker's sliders use. Palette brushes and colours come
 * from IxteNiaSettingsControl. Setting Switch, Segmented, Tile or ColorPicker state from code
 * repaints without calling back, but TabbedPanes.Select and Bar's slider report every change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace User.IxteNia
{
    /// <summary>
    /// WPF building blocks shared by the pages of the settings window, built in code.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Fill of the fixed left navigation column in Page.
        /// </summary>
        internal static readonly System.Windows.Media.Color CLeft = IxteNiaSettingsControl.C(17, 17, 20);
        /// <summary>
        /// Recessed background used by Segmented, Led8x8, the colour picker's neighbours and
        /// unselected Tile instances; each Frozen call wraps it in a new brush.
        /// </summary>
        internal static readonly System.Windows.Media.Color CWell = IxteNiaSettingsControl.C(10, 10, 12);

        /// <summary>
        /// Cache for ClearSliderTemplate. It stays null until a parse succeeds, so a failed parse
        /// is tried again on the next call.
        /// </summary>
        static System.Windows.Controls.ControlTemplate _clearSlider;

        internal static System.Windows.Media.Brush Frozen(System.Windows.Media.Color c)
        {
            // Freezing makes the brush read-only, so one instance can be shared by many elements.
            // Each call still allocates a new brush.
            var b = new System.Windows.Media.SolidColorBrush(c); b.Freeze(); return b;
        }
        internal static System.Windows.Media.Brush Rgb(int rgb)
        {
            // The byte casts keep only the low 8 bits of each shift, so 0x3366CC yields R 0x33, G
            // 0x66 and B 0xCC, and any bits above 24 are ignored.
            return Frozen(System.Windows.Media.Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        }

        // ── Static type (eyebrow labels, form labels, body text) ──

        internal static System.Windows.Controls.TextBlock Label(string text, double top = 0)
        {
            // Eyebrow label: the text is upper-cased with the invariant culture so the result does
            // not depend on the user's locale. top adds space above, and 8 units always follow
            // below.
            return new System.Windows.Controls.TextBlock
            {
                Text = text.ToUpperInvariant(),
                Foreground = IxteNiaSettingsControl.Txt2Br,
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new System.Windows.Thickness(0, top, 0, 8)
            };
        }

        /// <summary>
        /// strong switches both the brush (TxtBr instead of Txt2Br) and the weight. Text wraps, so
        /// the parent decides the width.
        /// </summary>
        internal static System.Windows.Controls.TextBlock Text(string text, double size = 12.5, bool strong = false)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = text,
                Foreground = strong ? IxteNiaSettingsControl.TxtBr : IxteNiaSettingsControl.Txt2Br,
                FontSize = size,
                FontWeight = strong ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
        }

        // ── Header bar: brand mark + product + right content ──

        internal static System.Windows.Controls.Border HeaderBar(string product, System.Windows.UIElement right)
        {
            // Badge and right element size to their content, and the star column gives the name
            // block all remaining width, which pushes right to the far edge.
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            var badge = IxteNiaSettingsControl.BrandBadge(34);
            System.Windows.Controls.Grid.SetColumn(badge, 0);
            grid.Children.Add(badge);

            var txt = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(12, 0, 0, 0) };
            txt.Children.Add(new System.Windows.Controls.TextBlock { Text = "IxteNia", FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = IxteNiaSettingsControl.TxtBr });
            // The product name follows the fixed brand text in the secondary colour, offset 8
            // units right and 2 down.
            txt.Children.Add(new System.Windows.Controls.TextBlock { Text = product, FontSize = 12.5, Foreground = IxteNiaSettingsControl.Txt2Br, Margin = new System.Windows.Thickness(8, 2, 0, 0) });
            System.Windows.Controls.Grid.SetColumn(txt, 1);
            grid.Children.Add(txt);

            // right is optional; without it the third Auto column stays empty and takes no width.
            if (right != null)
            {
                System.Windows.Controls.Grid.SetColumn(right, 2);
                grid.Children.Add(right);
            }
            // Only a 1-unit bottom rule separates the header from the page body.
            return new System.Windows.Controls.Border
            {
                Background = IxteNiaSettingsControl.CardBg,
                BorderBrush = IxteNiaSettingsControl.LineBr,
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                Padding = new System.Windows.Thickness(16, 11, 16, 11),
                Child = grid
            };
        }

        // ── Main layout: header above left (nav) / right (content) ──

        internal static System.Windows.Controls.Grid Page(System.Windows.UIElement header, System.Windows.UIElement left, System.Windows.UIElement right)
        {
            // Row 0 sizes to the header and row 1 takes the remaining height for the body.
            var grid = new System.Windows.Controls.Grid { Background = IxteNiaSettingsControl.Bg };
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            System.Windows.Controls.Grid.SetRow(header, 0);
            grid.Children.Add(header);

            var body = new System.Windows.Controls.Grid();
            // The navigation column is fixed at 304 units and the content column fills the rest.
            body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(304) });
            body.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            // Only the left side is wrapped in a ScrollViewer here. right is placed as it is, so
            // it must scroll itself, as TabbedPanes does with its own ScrollViewer.
            var lb = new System.Windows.Controls.Border
            {
                Background = Frozen(CLeft),
                BorderBrush = IxteNiaSettingsControl.LineBr,
                BorderThickness = new System.Windows.Thickness(0, 0, 1, 0),
                Child = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Content = new System.Windows.Controls.Border { Padding = new System.Windows.Thickness(16), Child = left } }
            };
            System.Windows.Controls.Grid.SetColumn(lb, 0);
            body.Children.Add(lb);
            System.Windows.Controls.Grid.SetColumn(right, 1);
            body.Children.Add(right);
            System.Windows.Controls.Grid.SetRow(body, 1);
            grid.Children.Add(body);
            return grid;
        }

        // ── Card components ──

        /// <summary>Settings row: title + description left, knob switch right.</summary>
        internal static System.Windows.FrameworkElement SwitchRow(string title, string desc, bool on, Action<bool> changed, out Switch sw)
        {
            // The text stack takes the star column, so a long description wraps before it reaches
            // the switch, which keeps its fixed size in the Auto column.
            var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 0) };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            var left = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            left.Children.Add(Text(title, 13, true));
            // A null or empty description adds no second line, so the row shows only the title.
            if (!string.IsNullOrEmpty(desc))
            {
                var d = Text(desc, 11.5);
                d.Margin = new System.Windows.Thickness(0, 2, 0, 0);
                left.Children.Add(d);
            }
            System.Windows.Controls.Grid.SetColumn(left, 0);
            grid.Children.Add(left);
            // changed is attached to Changed, so it runs only on user clicks and not on later IsOn
            // assignments; the switch is handed back through sw for those.
            sw = new Switch(on) { Margin = new System.Windows.Thickness(14, 0, 0, 0) };
            sw.Changed += changed;
            System.Windows.Controls.Grid.SetColumn(sw, 1);
            grid.Children.Add(sw);
            return new System.Windows.Controls.Border
            {
                BorderBrush = IxteNiaSettingsControl.LineBr,
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                Padding = new System.Windows.Thickness(0, 10, 0, 10),
                Child = grid
            };
        }

        /// <summary>
        /// Overload for callers that never need to set the switch again after building the row.
        /// </summary>
        internal static System.Windows.FrameworkElement SwitchRow(string title, string desc, bool on, Action<bool> changed)
        {
            Switch sw; return SwitchRow(title, desc, on, changed, out sw);
        }

        /// <summary>Option tile: title and description, the whole tile is clickable.</summary>
        internal static Tile OptionTile(string title, string desc, Action onClick)
        {
            // The Tile gets no art and an empty name. The object initializer then replaces the
            // Child that the Tile constructor built with this title/description stack, while the
            // click and hover handlers stay attached to the Tile itself.
            var stack = new System.Windows.Controls.StackPanel();
            stack.Children.Add(Text(title, 13, true));
            var d = Text(desc, 11.5);
            d.Margin = new System.Windows.Thickness(0, 3, 0, 0);
            stack.Children.Add(d);
            return new Tile(null, "", onClick, null, 240) { Padding = new System.Windows.Thickness(14, 12, 14, 12), Child = stack };
        }

        // ── Colors ──

        internal static int FromHueSat(double h, double s) // saturación 0..100 del mix blanca↔color pura
        {
            // Brightness is always full. m is the share of white added to every channel, sat is
            // the share of the pure hue, and x is the partial channel of the pure hue inside the
            // current 60° sector.
            double sat = s / 100, x = sat * (1 - System.Math.Abs((h / 60) % 2 - 1)), m = 1 - sat;
            double r, g, b;
            // Picks the sector. h 60 with s 100 gives sat 1, x 1 and m 0 and takes the second
            // branch, so r = g = 1 and b = 0 (0xFFFF00). h 0 gives x 0 and pure red. Any h of 300
            // or more falls to the last branch.
            if (h < 60) { r = sat; g = x; b = 0; } else if (h < 120) { r = x; g = sat; b = 0; } else if (h < 180) { r = 0; g = sat; b = x; } else if (h < 240) { r = 0; g = x; b = sat; } else if (h < 300) { r = x; g = 0; b = sat; } else { r = sat; g = 0; b = x; }
            // With s 0, sat and x are 0 and m is 1, so every channel is 255 and the result is
            // white whatever the hue.
            int R = (int)System.Math.Round((r + m) * 255), G = (int)System.Math.Round((g + m) * 255), B = (int)System.Math.Round((b + m) * 255);
            return R << 16 | G << 8 | B;
        }
        /// <summary>
        /// Computes standard HSV hue and saturation and drops brightness. For example, 0x800000
        /// gives h 0 and s 100, which FromHueSat turns back into 0xFF0000.
        /// </summary>
        internal static void ToHueSat(int rgb, out double h, out double s)
        {
            double r = (rgb >> 16 & 255) / 255.0, g = (rgb >> 8 & 255) / 255.0, b = (rgb & 255) / 255.0;
            double max = System.Math.Max(r, System.Math.Max(g, b)), min = System.Math.Min(r, System.Math.Min(g, b)), d = max - min;
            // Black (max 0) and every grey (d 0) end with s 0; the early return below also gives
            // them hue 0.
            s = max <= 0 ? 0 : d / max * 100;
            if (d <= 0) { h = 0; return; }
            // C#'s % keeps the sign of the dividend, so the red branch can go negative. For r 1, g
            // 0, b 0.5 this gives d 1, (g − b) / d = −0.5 and h −30, which the next line lifts to
            // 330.
            if (max == r) h = 60 * (((g - b) / d) % 6); else if (max == g) h = 60 * ((b - r) / d + 2); else h = 60 * ((r - g) / d + 4);
            if (h < 0) h += 360;
        }

        /// <summary>
        /// Each component is masked to 8 bits first, so out-of-range inputs wrap: Pack(256, 0, 0)
        /// is 0 and Pack(-1, 0, 0) is 0xFF0000.
        /// </summary>
        internal static int Pack(int r, int g, int b) { return (r & 0xFF) << 16 | (g & 0xFF) << 8 | b & 0xFF; }

        /// <summary>Dims a colour by k (0..1); k at or above 1 keeps it, k at or below 0 gives black.</summary>
        internal static int Scale(int rgb, double k)
        {
            if (k >= 1) return rgb;
            if (k <= 0) return 0;
            // Channels are scaled separately and truncated toward zero. For example, 0xFF8000 at k
            // 0.5 gives 127, 64 and 0, which is 0x7F4000.
            int r = (int)((rgb >> 16 & 255) * k), g = (int)((rgb >> 8 & 255) * k), b = (int)((rgb & 255) * k);
            return r << 16 | g << 8 | b;
        }

        // ── Controls ──

        /// <summary>Custom switch: rounded pill with a sliding knob.</summary>
        internal sealed class Switch : Border
        {
            /// <summary>
            /// Written only through IsOn, so the background and the knob position always match it.
            /// </summary>
            bool _on;
            public event Action<bool> Changed;
            /// <summary>
            /// Left-aligned, so the margin set in IsOn alone decides where the knob sits.
            /// </summary>
            readonly Ellipse _knob = new Ellipse { Width = 16, Height = 16, Fill = System.Windows.Media.Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            public Switch(bool on)
            {
                // The inner width is 38 − 2 × 3 padding = 32, so the 16-unit knob needs a 16-unit
                // left margin to reach the right edge when on.
                Width = 38; Height = 22; CornerRadius = new System.Windows.CornerRadius(11); Padding = new System.Windows.Thickness(3);
                Cursor = System.Windows.Input.Cursors.Hand; VerticalAlignment = System.Windows.VerticalAlignment.Center;
                Child = _knob;
                // A click flips the state through IsOn and then reports the new value. Assigning
                // IsOn from code repaints without raising Changed.
                PreviewMouseLeftButtonUp += (s, e) => { IsOn = !IsOn; if (Changed != null) Changed(_on); };
                IsOn = on;
            }
            public bool IsOn
            {
                get { return _on; }
                set
                {
                    _on = value;
                    // On uses the accent brush and off uses the edge colour; the knob margin moves
                    // in the same step.
                    Background = value ? IxteNiaSettingsControl.AccBr : IxteNiaSettingsControl.B(IxteNiaSettingsControl.CEdge);
                    _knob.Margin = new System.Windows.Thickness(value ? 16 : 0, 0, 0, 0);
                }
            }
        }

        /// <summary>Segmented control of chips.</summary>
        internal sealed class Segmented : Border
        {
            /// <summary>
            /// Index of the highlighted chip; it is set only through Select.
            /// </summary>
            public int Selected { get; private set; }
            readonly List<Border> _items = new List<Border>();
            public Segmented(string[] labels, int selected, Action<int> onPick)
            {
                Background = Frozen(Ui.CWell);
                BorderBrush = IxteNiaSettingsControl.LineBr;
                BorderThickness = new System.Windows.Thickness(1);
                CornerRadius = new System.Windows.CornerRadius(8);
                Padding = new System.Windows.Thickness(2);
                // A single row, so every chip gets an equal share of the width.
                var grid = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 };
                for (int i = 0; i < labels.Length; i++)
                {
                    // Copy of the loop variable so each handler keeps its own index.
                    int idx = i;
                    var item = new Border { CornerRadius = new System.Windows.CornerRadius(6), Padding = new System.Windows.Thickness(8, 5, 8, 6), Cursor = System.Windows.Input.Cursors.Hand, Background = System.Windows.Media.Brushes.Transparent,
                        Child = new System.Windows.Controls.TextBlock { Text = labels[i], FontSize = 12.5, HorizontalAlignment = System.Windows.HorizontalAlignment.Center } };
                    // Highlights the chip before notifying onPick, so the callback already sees
                    // the new Selected.
                    item.PreviewMouseLeftButtonUp += (s, e) => { Select(idx); if (onPick != null) onPick(idx); };
                    _items.Add(item);
                    grid.Children.Add(item);
                }
                Child = grid;
                // Sets the initial highlight; unlike a click, it does not call onPick.
                Select(selected);
            }
            // Rich item content: "● label" with a coloured dot run.
            public void SetBadge(int i, string label, System.Windows.Media.Brush dot)
            {
                // Out-of-range indexes are ignored.
                if (i < 0 || i >= _items.Count) return;
                // Replaces the chip's plain Text with two runs. The dot run keeps its own brush,
                // while the label run inherits the TextBlock foreground, so Select still dims or
                // brightens the label.
                var tb = (System.Windows.Controls.TextBlock)_items[i].Child;
                tb.Inlines.Clear();
                tb.Inlines.Add(new System.Windows.Documents.Run("● ") { Foreground = dot });
                tb.Inlines.Add(new System.Windows.Documents.Run(label));
            }
            public void Select(int i)
            {
                // There is no range check: an index outside the chips still sets Selected but
                // leaves every chip unhighlighted.
                Selected = i;
                for (int k = 0; k < _items.Count; k++)
                {
                    bool on = k == i;
                    _items[k].Background = on ? IxteNiaSettingsControl.B(IxteNiaSettingsControl.CRaise) : System.Windows.Media.Brushes.Transparent;
                    ((System.Windows.Controls.TextBlock)_items[k].Child).Foreground = on ? IxteNiaSettingsControl.TxtBr : IxteNiaSettingsControl.Txt2Br;
                }
            }
        }

        /// <summary>Slider template with a transparent track and a black-rimmed white thumb,
        /// so a gradient drawn behind the slider stays visible. Built once; null if parsing fails.</summary>
        static System.Windows.Controls.ControlTemplate ClearSliderTemplate()
        {
            if (_clearSlider != null) return _clearSlider;
            try
            {
                // The track is named PART_Track, the part name Slider looks up to handle dragging
                // and track clicks. The two RepeatButtons page the value through DecreaseLarge and
                // IncreaseLarge but draw only a transparent border.
                _clearSlider = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type Slider}'>" +
                    "<Grid Height='20' Background='Transparent'>" +
                    "<Track x:Name='PART_Track' Orientation='Horizontal' VerticalAlignment='Center'>" +
                    "<Track.DecreaseRepeatButton><RepeatButton Command='Slider.DecreaseLarge' Focusable='False'><RepeatButton.Template><ControlTemplate TargetType='{x:Type RepeatButton}'><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton>" +
                    "<Track.Thumb><Thumb Width='16' Height='16' Cursor='Hand'><Thumb.Template><ControlTemplate TargetType='{x:Type Thumb}'><Grid><Ellipse Width='16' Height='16' Fill='#000000'/><Ellipse Width='12' Height='12' Fill='#FFFFFF'/></Grid></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>" +
                    "<Track.IncreaseRepeatButton><RepeatButton Command='Slider.IncreaseLarge' Focusable='False'><RepeatButton.Template><ControlTemplate TargetType='{x:Type RepeatButton}'><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton>" +
                    "</Track></Grid></ControlTemplate>");
            }
            catch
            {
                // When parsing fails the cache stays empty, and GradientSlider then keeps the
                // default Slider look.
                _clearSlider = null;
            }
            return _clearSlider;
        }

        /// <summary>Value + slider. fmt maps the raw value to display text; changed fires on input.</summary>
        internal static System.Windows.FrameworkElement Bar(double min, double max, double value, Func<double, string> fmt, Action<double> changed, out System.Windows.Controls.Slider slider)
        {
            // The slider takes the star column. The value text gets a fixed 52 units so its
            // changing width never shifts the slider.
            var grid = new System.Windows.Controls.Grid
            {
                ColumnDefinitions = {
                    new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) },
                    new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(52) }
                }
            };
            var val = new System.Windows.Controls.TextBlock { Text = fmt(value), Foreground = IxteNiaSettingsControl.AccBr, FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 12.5, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // IsMoveToPointEnabled makes a click on the track jump straight to that point instead
            // of paging.
            var s = new System.Windows.Controls.Slider { Minimum = min, Maximum = max, Value = value, IsMoveToPointEnabled = true, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // Uses the settings control's slider template when it returns one, otherwise the
            // default look.
            var t = IxteNiaSettingsControl.SliderTemplate();
            if (t != null) s.Template = t;
            // Every ValueChanged updates the label and calls changed, including changes during a
            // drag and changes made from code through the returned slider. changed must not be
            // null.
            s.ValueChanged += (sender, e) => { val.Text = fmt(e.NewValue); changed(e.NewValue); };
            System.Windows.Controls.Grid.SetColumn(s, 0);
            grid.Children.Add(s);
            System.Windows.Controls.Grid.SetColumn(val, 1);
            grid.Children.Add(val);
            slider = s;
            return grid;
        }

        internal static System.Windows.FrameworkElement Bar(double min, double max, double value, Func<double, string> fmt, Action<double> changed)
        {
            // Overload for callers that never move the slider from code.
            System.Windows.Controls.Slider ignored; return Bar(min, max, value, fmt, changed, out ignored);
        }

        internal static System.Windows.Controls.StackPanel Group(string label, System.Windows.UIElement content, string hint = null)
        {
            // Stacks an optional label, the content and an optional hint, with 20 units below the
            // group. A null or empty label or hint is skipped.
            var s = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 0, 0, 20) };
            if (!string.IsNullOrEmpty(label)) s.Children.Add(Label(label));
            s.Children.Add(content);
            if (!string.IsNullOrEmpty(hint)) s.Children.Add(IxteNiaSettingsControl.Hint(hint));
            return s;
        }

        internal static System.Windows.Controls.WrapPanel Chips()
        {
            // Plain WrapPanel so added chips flow onto new lines when the width runs out.
            return new System.Windows.Controls.WrapPanel();
        }

        /// <summary>Status pill: coloured text on a tinted, outlined capsule.</summary>
        internal sealed class Pill : Border
        {
            readonly TextBlock _txt = new TextBlock { FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold };
            public Pill()
            {
                BorderThickness = new System.Windows.Thickness(1);
                CornerRadius = new System.Windows.CornerRadius(11);
                Padding = new System.Windows.Thickness(11, 3, 12, 4);
                VerticalAlignment = System.Windows.VerticalAlignment.Center;
                Child = _txt;
                // Shows an ellipsis in the secondary text colour until the first Set call.
                Set("…", IxteNiaSettingsControl.CText2);
            }
            public void Set(string text, System.Windows.Media.Color c)
            {
                _txt.Text = text;
                _txt.Foreground = IxteNiaSettingsControl.B(c);
                // The same colour at alpha 150 outlines the capsule and at alpha 30 fills it, so
                // one colour sets the text, the border and the tint.
                BorderBrush = IxteNiaSettingsControl.B(System.Windows.Media.Color.FromArgb((byte)150, c.R, c.G, c.B));
                Background = IxteNiaSettingsControl.B(System.Windows.Media.Color.FromArgb((byte)30, c.R, c.G, c.B));
            }
        }

        // ── Secondary tabs (mini-menus inside a nav page) ──

        internal sealed class TabbedPanes : System.Windows.Controls.Grid
        {
            /// <summary>
            /// _panes[i] is shown for tab i, so names and panes are expected to line up one to one.
            /// </summary>
            readonly List<System.Windows.UIElement> _panes = new List<System.Windows.UIElement>();
            readonly TabStrip _strip;
            readonly System.Windows.Controls.ContentControl _host = new System.Windows.Controls.ContentControl();
            readonly System.Windows.UIElement _footer;
            /// <summary>
            /// When true, the footer is shown only while the first tab is selected.
            /// </summary>
            readonly bool _footerFirstOnly;
            public int Selected { get; private set; }
            public event Action<int> Changed;
            public TabbedPanes(string[] names, System.Windows.UIElement[] panes, System.Windows.UIElement footer = null, bool footerFirstOnly = false)
            {
                _footer = footer; _footerFirstOnly = footerFirstOnly;
                RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
                RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                _panes.AddRange(panes);
                // Tab clicks go straight into Select, which also marks the strip.
                _strip = new TabStrip(names, Select);
                System.Windows.Controls.Grid.SetRow(_strip, 0);
                Children.Add(_strip);
                // The selected pane and the optional footer share one ScrollViewer, so the footer
                // scrolls with the pane content.
                var host = new System.Windows.Controls.StackPanel();
                host.Children.Add(_host);
                if (footer != null) host.Children.Add(footer);
                var scroll = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Content = new System.Windows.Controls.Border { Padding = new System.Windows.Thickness(20, 18, 20, 24), Child = host } };
                System.Windows.Controls.Grid.SetRow(scroll, 1);
                Children.Add(scroll);
                // Starts on the first pane, so panes must not be empty. Changed has no subscribers
                // yet at this point.
                Select(0);
            }
            public void Select(int i)
            {
                Selected = i;
                _strip.Mark(i);
                // The same pane instances are reused on every switch, so their controls keep
                // whatever values they had.
                _host.Content = _panes[i];
                if (_footer != null && _footerFirstOnly) _footer.Visibility = i == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Read once into a local, then invoked if a handler is attached. This fires on
                // every Select, including programmatic ones.
                var c = Changed; if (c != null) c(i);
            }
        }

        /// <summary>Simple text tab strip with an underline on the selected tab.</summary>
        internal sealed class TabStrip : Border
        {
            readonly List<Border> _tabs = new List<Border>();
            /// <summary>
            /// onPick receives the tab index. The strip does not mark itself; its owner calls Mark.
            /// </summary>
            public TabStrip(string[] names, Action<int> onPick)
            {
                BorderBrush = IxteNiaSettingsControl.LineBr;
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1);
                Padding = new System.Windows.Thickness(10, 0, 10, 0);
                var stack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                for (int i = 0; i < names.Length; i++)
                {
                    int idx = i;
                    // Each tab reserves a 2-unit bottom border, and Mark only swaps its brush
                    // between accent and transparent, so selecting a tab never changes the layout.
                    var b = new Border
                    {
                        Padding = new System.Windows.Thickness(13, 11, 13, 9),
                        BorderThickness = new System.Windows.Thickness(0, 0, 0, 2),
                        Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
                        Child = new System.Windows.Controls.TextBlock { Text = names[i], FontSize = 13 }
                    };
                    b.PreviewMouseLeftButtonUp += (s, e) => onPick(idx);
                    _tabs.Add(b);
                    stack.Children.Add(b);
                }
                Child = stack;
            }
            public void Mark(int i)
            {
                for (int k = 0; k < _tabs.Count; k++)
                {
                    bool on = k == i;
                    _tabs[k].BorderBrush = on ? IxteNiaSettingsControl.AccBr : System.Windows.Media.Brushes.Transparent;
                    ((System.Windows.Controls.TextBlock)_tabs[k].Child).Foreground = on ? IxteNiaSettingsControl.TxtBr : IxteNiaSettingsControl.Txt2Br;
                }
            }
        }

        // ── LED matrix widgets ──

        internal sealed class Led8x8 : Border
        {
            /// <summary>
            /// Unlit cell colour, used when a cell's value is 0.
            /// </summary>
            static readonly System.Windows.Media.Brush Off = Frozen(IxteNiaSettingsControl.C(27, 27, 33));
            readonly Ellipse[] _cells = new Ellipse[64];
            /// <summary>
            /// Last colour painted per cell. The initial −1 makes the first Paint set every cell.
            /// </summary>
            readonly int[] _last = new int[64];
            public Led8x8(double size)
            {
                Width = size; Height = size;
                // Above 150 units the matrix gets larger corners, padding and cell gaps (12, 8,
                // 2.5) than smaller ones (6, 4, 1).
                Background = Frozen(Ui.CWell); CornerRadius = new System.Windows.CornerRadius(size > 150 ? 12 : 6);
                Padding = new System.Windows.Thickness(size > 150 ? 8 : 4);
                double m = size > 150 ? 2.5 : 1;
                // The 8×8 UniformGrid fills row by row, so index i is row i / 8, column i % 8.
                var g = new System.Windows.Controls.Primitives.UniformGrid { Rows = 8, Columns = 8 };
                for (int i = 0; i < 64; i++)
                {
                    _cells[i] = new Ellipse { Margin = new System.Windows.Thickness(m), Fill = Off };
                    _last[i] = -1;
                    g.Children.Add(_cells[i]);
                }
                Child = g;
            }
            public void Paint(int[] colors)
            {
                // Reads at most 64 entries. A shorter array updates only the leading cells and
                // leaves the rest unchanged.
                for (int i = 0; i < 64 && i < colors.Length; i++)
                {
                    int c = colors[i];
                    // Unchanged cells are skipped, so repeated frames allocate brushes only for
                    // cells that changed.
                    if (c == _last[i]) continue;
                    _last[i] = c;
                    // 0 shows the unlit brush rather than pure black.
                    _cells[i].Fill = c == 0 ? Off : Rgb(c);
                }
            }
        }

        /// <summary>Picker for a colour (0xRRGGBB): a row of preset dots (hover = live
        /// preview, click = commit; the chosen dot gets a light ring) and an "outra cor…"
        /// chip that toggles hue and saturation sliders for custom colours. Slider moves
        /// preview at once and commit after a short pause.</summary>
        internal sealed class ColorPicker : System.Windows.Controls.StackPanel
        {
            readonly int[] _presets;
            /// <summary>
            /// Receives a colour to show temporarily, or null to end the preview.
            /// </summary>
            readonly Action<int?> _preview;
            readonly Action<int> _commit;
            readonly System.Windows.Controls.Slider _hue;
            readonly System.Windows.Controls.Slider _sat;
            readonly Border _satTrack;
            readonly StackPanel _custom;
            readonly DispatcherTimer _debounce;
            /// <summary>
            /// Latest slider colour, waiting for the debounce timer to commit it.
            /// </summary>
            int _pending;
            /// <summary>
            /// True while Mark moves the sliders from code, so onSlide ignores those changes.
            /// </summary>
            bool _syncing;
            readonly List<Border> _dots = new List<Border>();

            public ColorPicker(int[] presets, int current, Action<int?> preview, Action<int> commit)
            {
                _presets = presets; _preview = preview; _commit = commit;

                var grid = new System.Windows.Controls.WrapPanel();
                // Each preset becomes a 28-unit round dot; c is copied so each handler keeps its
                // own colour.
                foreach (int p in presets)
                {
                    int c = p;
                    var dot = new Border
                    {
                        Width = 28, Height = 28, CornerRadius = new System.Windows.CornerRadius(14),
                        Background = Ui.Rgb(c),
                        BorderThickness = new System.Windows.Thickness(2),
                        Margin = new System.Windows.Thickness(0, 0, 9, 6), Cursor = System.Windows.Input.Cursors.Hand
                    };
                    dot.MouseEnter += (s, e) => _preview(c);
                    dot.MouseLeave += (s, e) => _preview(null);
                    // A click rings the dot and commits at once; the later MouseLeave then ends
                    // the preview.
                    dot.PreviewMouseLeftButtonUp += (s, e) => { Mark(c); _commit(c); };
                    _dots.Add(dot);
                    grid.Children.Add(dot);
                }
                var more = new Border
                {
                    BorderBrush = IxteNiaSettingsControl.B(IxteNiaSettingsControl.CEdge),
                    BorderThickness = new System.Windows.Thickness(1),
                    CornerRadius = new System.Windows.CornerRadius(14),
                    Padding = new System.Windows.Thickness(11, 4, 11, 5),
                    Margin = new System.Windows.Thickness(0, 0, 0, 6),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Child = new TextBlock { Text = "outra cor…", FontSize = 12, Foreground = IxteNiaSettingsControl.Txt2Br }
                };
                grid.Children.Add(more);
                Children.Add(grid);

                Border hueTrack;
                // The hue slider covers 0–359 over a fixed rainbow. The saturation slider covers
                // 0–100 over a track repainted for the current hue.
                _hue = GradientSlider(0, 359, out hueTrack);
                hueTrack.Background = HueBrush();
                _sat = GradientSlider(0, 100, out _satTrack);

                // The custom sliders start hidden, and the chip's click handler below toggles
                // them.
                _custom = new StackPanel
                {
                    Visibility = System.Windows.Visibility.Collapsed, MaxWidth = 380,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Margin = new System.Windows.Thickness(0, 6, 0, 0)
                };
                _custom.Children.Add(Ui.Text("Tom", 11.5));
                _custom.Children.Add(Wrap(_hue, hueTrack));
                var satLabel = Ui.Text("Saturação (do branco à cor pura)", 11.5);
                satLabel.Margin = new System.Windows.Thickness(0, 8, 0, 0);
                _custom.Children.Add(satLabel);
                _custom.Children.Add(Wrap(_sat, _satTrack));
                Children.Add(_custom);

                more.PreviewMouseLeftButtonUp += (s, e) =>
                    _custom.Visibility = _custom.Visibility == System.Windows.Visibility.Visible ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

                // Each slider move restarts this 350 ms timer, so a commit happens only after the
                // sliders stay still for 350 ms. The tick commits the pending colour and ends the
                // preview.
                _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                _debounce.Tick += (s, e) =>
                {
                    _debounce.Stop();
                    _commit(_pending);
                    _preview(null);
                };

                RoutedPropertyChangedEventHandler<double> onSlide = (s, e) =>
                {
                    // Changes made by Mark are ignored here, so syncing the sliders never starts a
                    // commit.
                    if (_syncing) return;
                    UpdateSatTrack();
                    _pending = Ui.FromHueSat(_hue.Value, _sat.Value);
                    // Restarting the timer before calling Mark matters: while the timer runs, Mark
                    // updates only the preset rings and leaves the sliders where the user dragged
                    // them.
                    _debounce.Stop();
                    _debounce.Start();
                    Mark(_pending);
                    _preview(_pending);
                };
                _hue.ValueChanged += onSlide;
                _sat.ValueChanged += onSlide;

                // Shows the starting colour without calling preview or commit.
                Mark(current);
            }

            public void Mark(int rgb)
            {
                // Rings the preset equal to rgb in the main text brush and gives the others a
                // faint dark rim. A colour with no matching preset leaves every dot unringed.
                for (int p = 0; p < _dots.Count && p < _presets.Length; p++)
                    _dots[p].BorderBrush = (_presets[p] == rgb)
                        ? IxteNiaSettingsControl.TxtBr
                        : IxteNiaSettingsControl.B(System.Windows.Media.Color.FromArgb((byte)60, (byte)0, (byte)0, (byte)0));
                // While a slider drag is pending, leave the sliders where the user put them.
                if (_debounce != null && _debounce.IsEnabled) return;
                double h, s;
                // Moves the sliders to the colour's hue and saturation. Brightness has no slider,
                // so a dim colour lands at its full-brightness equivalent.
                Ui.ToHueSat(rgb, out h, out s);
                // _syncing stays true across both assignments, so neither ValueChanged restarts
                // the debounce timer.
                _syncing = true;
                _hue.Value = h;
                _sat.Value = s;
                _syncing = false;
                UpdateSatTrack();
            }

            /// <summary>Saturation track runs from white to the pure colour of the current hue.</summary>
            void UpdateSatTrack()
            {
                // s 100 gives the pure colour of the current hue for the right end. A new,
                // unfrozen brush is built on each call.
                int pure = Ui.FromHueSat(_hue.Value, 100);
                _satTrack.Background = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Colors.White,
                    System.Windows.Media.Color.FromRgb((byte)(pure >> 16), (byte)(pure >> 8), (byte)pure), 0);
            }

            static Grid Wrap(System.Windows.Controls.Slider slider, Border track)
            {
                // The track is added first, so the slider with its transparent template draws on
                // top of the gradient.
                return new Grid { Height = 20, Margin = new System.Windows.Thickness(0, 4, 0, 0), Children = { track, slider } };
            }

            static System.Windows.Controls.Slider GradientSlider(double min, double max, out Border track)
            {
                // The 8-unit side margins equal half the clear template's 16-unit thumb, so the
                // gradient spans the range the thumb centre travels.
                track = new Border
                {
                    Height = 10, CornerRadius = new System.Windows.CornerRadius(5),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(8, 0, 8, 0)
                };
                var slider = new System.Windows.Controls.Slider { Minimum = min, Maximum = max, IsMoveToPointEnabled = true, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                var t = Ui.ClearSliderTemplate();
                if (t != null) slider.Template = t;
                return slider;
            }

            static System.Windows.Media.Brush HueBrush()
            {
                var brush = new System.Windows.Media.LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 0) };
                // Seven stops at 0, 60 … 360°, the last taken modulo 360 so both ends are red;
                // offsets i / 6 spread them evenly.
                for (int i = 0; i <= 6; i++)
                {
                    int c = Ui.FromHueSat(i * 60 % 360, 100);
                    brush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c), i / 6.0));
                }
                // Frozen because the rainbow never changes after it is built.
                brush.Freeze();
                return brush;
            }
        }

        internal sealed class Tile : Border
        {
            bool _on;
            public Tile(System.Windows.UIElement art, string name, Action onClick, Action<bool> onHover, double width = 100)
            {
                Width = width;
                Margin = new System.Windows.Thickness(0, 0, 8, 8);
                Padding = new System.Windows.Thickness(6, 10, 6, 7);
                CornerRadius = new System.Windows.CornerRadius(10);
                BorderThickness = new System.Windows.Thickness(1);
                Cursor = System.Windows.Input.Cursors.Hand;
                var stack = new System.Windows.Controls.StackPanel();
                // art is optional and centred. The name caption is always added, spaced 7 units
                // below the art when there is art.
                if (art != null)
                {
                    var fe = art as System.Windows.FrameworkElement;
                    if (fe != null) fe.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    stack.Children.Add(art);
                }
                stack.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = name, FontSize = 11.5, Foreground = IxteNiaSettingsControl.TxtBr, TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, art != null ? 7 : 0, 0, 0)
                });
                Child = stack;
                // Click and hover callbacks are optional; null ones are skipped.
                PreviewMouseLeftButtonUp += (sender, e) => { if (onClick != null) onClick(); };
                // Hovering shows the edge colour only when the tile is not selected, so a selected
                // tile keeps its accent border. Leaving restores the state colours through Paint.
                MouseEnter += (sender, e) => { if (!_on) BorderBrush = IxteNiaSettingsControl.B(IxteNiaSettingsControl.CEdge); if (onHover != null) onHover(true); };
                MouseLeave += (sender, e) => { Paint(); if (onHover != null) onHover(false); };
                // Paints the initial unselected colours.
                IsOn = false;
            }
            public bool IsOn
            {
                get { return _on; }
                set { _on = value; Paint(); }
            }
            void Paint()
            {
                // Selected shows an accent border over a faint accent tint (alpha 22); otherwise
                // the line colour is drawn over the well background.
                BorderBrush = _on ? IxteNiaSettingsControl.AccBr : IxteNiaSettingsControl.LineBr;
                Background = _on ? IxteNiaSettingsControl.B(System.Windows.Media.Color.FromArgb((byte)22, IxteNiaSettingsControl.CAccent.R, IxteNiaSettingsControl.CAccent.G, IxteNiaSettingsControl.CAccent.B)) : Frozen(Ui.CWell);
            }
        }
    }
}
