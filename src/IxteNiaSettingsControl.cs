/*
 * Builds the plugin's WPF settings panel in code: a TabControl whose first tab is a hub with one
 * card per device, plus device tabs that are added only while the matching Show flag in the
 * settings is on. The static members at the top hold the palette, shared brushes, XAML-parsed
 * templates and the card, slider, checkbox, chip and button factories the pages build from.
 * Flipping a card's switch updates the setting, queues RefreshTabs through the dispatcher, may
 * reconnect the device and redraws the hub. While the control is loaded, a 400 ms DispatcherTimer
 * calls RefreshGeral, which reads connection, profile and firmware state from the plugin and
 * repaints the cards and firmware rows. Each tab is built once, cached in a field and reused
 * whenever the tab list is rebuilt.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace User.IxteNia
{
    // Configurações do plugin: as abas Glow Disc / Race Control / Horizon, mais uma
    // aba "Geral" que é a central dos aparelhos. As abas de cada aparelho aparecem
    // ou somem na Geral com o interruptor: desligue o aparelho que você não tem e a
    // aba dele some, e a porta serial dele fica livre para outra app.
    public class IxteNiaSettingsControl : UserControl
    {
        // Visual de ferramenta séria: escuro, amarelo como acento, cantos discretos.
        // As cores vivem aqui e o resto da UI lê delas, então trocar o tom de amarelo,
        // por exemplo, é trocar uma linha.
        internal static readonly Color CBg = C(14, 14, 16);
        internal static readonly Color CCard = C(20, 20, 24);
        internal static readonly Color CLine = C(38, 38, 46);
        internal static readonly Color CText = C(242, 242, 242);
        internal static readonly Color CText2 = C(138, 138, 148);
        internal static readonly Color CAccent = C(255, 208, 0);          // amarelo da marca
        internal static readonly Color CAlert = C(200, 16, 46);          // vermelho: conexão caída, perigo
        internal static readonly Color COk = C(52, 208, 122);          // verde: tudo certo
        /// <summary>
        /// COff fills the slider track and the checkbox box, CEdge outlines the checkbox, and
        /// CRaise backs buttons, unselected chips and the badge square.
        /// </summary>
        internal static readonly Color COff = C(42, 42, 50);
        internal static readonly Color CEdge = C(58, 58, 66);
        internal static readonly Color CRaise = C(26, 26, 32);

        // As cinco luzes da marca, do vermelho ao amarelo, usadas na mini marca dos ícones.
        internal static readonly Color[] CBrandLights =
        {
            C(0x7A,0x10,0x10), C(0xB0,0x18,0x00), C(0xD3,0x3A,0x00), C(0xFF,0x8A,0x00), C(0xFF,0xD0,0x00)
        };

        /// <summary>
        /// Shared brushes built once from the palette; helpers that need any other colour create a
        /// fresh brush through B on each call.
        /// </summary>
        internal static readonly Brush Bg = B(CBg);
        internal static readonly Brush CardBg = B(CCard);
        internal static readonly Brush LineBr = B(CLine);
        internal static readonly Brush TxtBr = B(CText);
        internal static readonly Brush Txt2Br = B(CText2);
        internal static readonly Brush AccBr = B(CAccent);

        /// <summary>
        /// Parsed lazily by the three template methods and cached only after a successful parse.
        /// </summary>
        static ControlTemplate _sliderTpl, _tabTpl, _checkTpl;

        // Slider custom: trilho fino com a bolinha no tom de acento.
        // Os modelos de controle em XAML, com #BG# #CARD# #LINE# #TEXT# #OFF# #EDGE#
        // #ACCENT# trocados pela paleta antes do parse.
        const string SliderXaml =
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type Slider}'>" +
            "<Grid Height='18'><Border Height='6' CornerRadius='3' Background='#OFF#' VerticalAlignment='Center'/>" +
            "<Track x:Name='PART_Track' Orientation='Horizontal' VerticalAlignment='Center'>" +
            "<Track.DecreaseRepeatButton><RepeatButton Command='Slider.DecreaseLarge' Focusable='False'><RepeatButton.Template><ControlTemplate TargetType='{x:Type RepeatButton}'><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton>" +
            "<Track.Thumb><Thumb Width='16' Height='16' Cursor='Hand'><Thumb.Template><ControlTemplate TargetType='{x:Type Thumb}'><Grid><Ellipse Width='16' Height='16' Fill='#BG#'/><Ellipse Width='12' Height='12' Fill='#ACCENT#'/></Grid></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>" +
            "<Track.IncreaseRepeatButton><RepeatButton Command='Slider.IncreaseLarge' Focusable='False'><RepeatButton.Template><ControlTemplate TargetType='{x:Type RepeatButton}'><Border Background='Transparent'/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton>" +
            "</Track></Grid></ControlTemplate>";

        const string TabXaml =
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type TabItem}'>" +
            "<Border Background='#CARD#' BorderBrush='#LINE#' BorderThickness='1,1,1,0' CornerRadius='10,10,0,0' Padding='20,9,20,10' Margin='0,0,6,0'>" +
            "<ContentPresenter ContentSource='Header' TextElement.Foreground='#TEXT#'/></Border></ControlTemplate>";

        /// <summary>
        /// The check mark starts collapsed; the IsChecked trigger shows it and paints the box
        /// border in the accent, so an unchecked box shows only the COff fill and CEdge border.
        /// </summary>
        const string CheckXaml =
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type CheckBox}'>" +
            "<StackPanel Orientation='Horizontal' Background='Transparent'>" +
            "<Grid Width='17' Height='17' VerticalAlignment='Center'>" +
            "<Border x:Name='box' CornerRadius='5' Background='#OFF#' BorderBrush='#EDGE#' BorderThickness='1'/>" +
            "<Path x:Name='mark' Data='M 3,8 L 6.5,11.5 L 12,4' Stroke='#ACCENT#' StrokeThickness='2' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' HorizontalAlignment='Center' VerticalAlignment='Center' Visibility='Collapsed'/>" +
            "</Grid>" +
            "<ContentPresenter Margin='9,0,0,0' VerticalAlignment='Center'/></StackPanel>" +
            "<ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='mark' Property='Visibility' Value='Visible'/><Setter TargetName='box' Property='BorderBrush' Value='#ACCENT#'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";

        const double FadeSpan = 0.85;

        /// <summary>
        /// Plain text substitution of each placeholder with the "#RRGGBB" form from Hex. It has to
        /// run before XamlReader.Parse, because the raw placeholders are not valid brush values and
        /// the parse would fail. No placeholder is contained in another, so the order of the
        /// Replace calls does not matter.
        /// </summary>
        static string Palette(string xaml)
        {
            return xaml
                .Replace("#BG#", Hex(CBg)).Replace("#CARD#", Hex(CCard)).Replace("#LINE#", Hex(CLine))
                .Replace("#TEXT#", Hex(CText)).Replace("#OFF#", Hex(COff)).Replace("#EDGE#", Hex(CEdge))
                .Replace("#ACCENT#", Hex(CAccent));
        }

        static string Hex(Color c)
        {
            // Alpha is dropped and each channel becomes two uppercase hex digits: CAccent (255,
            // 208, 0) gives "#FFD000".
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        internal static ControlTemplate SliderTemplate()
        {
            // A cache hit returns at once. If the parse throws, the field stays null and null is
            // returned, so the next call tries the parse again; SliderRow checks for null and then
            // keeps the default WPF slider template.
            if (_sliderTpl != null) return _sliderTpl;
            try { _sliderTpl = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(Palette(SliderXaml)); }
            catch { _sliderTpl = null; }
            return _sliderTpl;
        }

        internal static ControlTemplate TabTemplate()
        {
            // Same caching as SliderTemplate; CreateTab keeps the default TabItem look when this
            // returns null.
            if (_tabTpl != null) return _tabTpl;
            try { _tabTpl = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(Palette(TabXaml)); }
            catch { _tabTpl = null; }
            return _tabTpl;
        }

        internal static ControlTemplate CheckTemplate()
        {
            // Same caching as SliderTemplate; Check keeps the default CheckBox look when this
            // returns null.
            if (_checkTpl != null) return _checkTpl;
            try { _checkTpl = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(Palette(CheckXaml)); }
            catch { _checkTpl = null; }
            return _checkTpl;
        }

        // A mini marca nos ícones: um squircle escuro com as cinco luzes, a última com brilho.
        internal static Border BrandBadge(double size)
        {
            StackPanel dots = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Dot size scales with the badge: for size 40, d = 3.68 and gap = 1.84, so the five
            // dots with four gaps are about 25.8 wide before the bar's padding.
            double d = size * 0.092;
            double gap = d * 0.5;
            for (int i = 0; i < CBrandLights.Length; i++)
            {
                Color c = CBrandLights[i];
                Ellipse e = new Ellipse { Width = d, Height = d, Fill = B(c),
                    Margin = new Thickness(i == 0 ? 0 : gap, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                // Only the last light gets a zero-depth shadow in its own colour, which reads as a
                // glow around it rather than an offset shadow.
                if (i == CBrandLights.Length - 1)
                    e.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = c,
                        BlurRadius = d * 3, ShadowDepth = 0, Opacity = 0.95 };
                dots.Children.Add(e);
            }
            Border bar = new Border { Background = B(CBg), BorderBrush = LineBr, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 3, 4, 3), Child = dots };
            // The outer square's corner radius is 26% of its size, so the rounding keeps the same
            // proportion at any badge size.
            return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.26),
                Background = B(CRaise), BorderBrush = LineBr, BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center, Child = bar };
        }

        /// <summary>
        /// Wraps content in a titled card. With accent set, a short accent bar goes before the
        /// title; an empty title leaves the header row with only the bar, or empty. Content becomes
        /// the child of a new StackPanel, so it must not already have a parent.
        /// </summary>
        internal static Border Card(string title, UIElement content, bool accent = false)
        {
            StackPanel head = new StackPanel { Orientation = Orientation.Horizontal };
            if (accent)
                head.Children.Add(new Border
                {
                    Width = 3, Height = 15, CornerRadius = new CornerRadius(2),
                    Background = AccBr, Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center
                });
            if (!string.IsNullOrEmpty(title))
                head.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = TxtBr, VerticalAlignment = VerticalAlignment.Center });

            StackPanel body = new StackPanel();
            body.Children.Add(head);
            // The 8-unit top margin separates the content from the header row.
            body.Children.Add(new StackPanel { Margin = new Thickness(0, 8, 0, 0), Children = { content } });

            return new Border
            {
                Background = CardBg, BorderBrush = LineBr, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 15, 18, 17),
                Margin = new Thickness(0, 0, 0, 12), Child = body
            };
        }

        internal static FrameworkElement Toggle(string label, UIElement content)
        {
            TextBlock arrow = new TextBlock
            {
                Text = "▸", Foreground = AccBr, FontSize = 13,
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
            };
            TextBlock text = new TextBlock
            {
                Text = label, Foreground = Txt2Br, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center
            };
            StackPanel header = new StackPanel
            {
                Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0), Cursor = Cursors.Hand
            };
            header.Children.Add(arrow);
            header.Children.Add(text);

            // Content starts collapsed, so every toggle section opens closed.
            content.Visibility = Visibility.Collapsed;
            header.MouseLeftButtonUp += delegate
            {
                // Open is derived from the content's current visibility, so Hidden is treated the
                // same as Collapsed and the next click shows the content.
                bool open = content.Visibility != Visibility.Visible;
                content.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                arrow.Text = open ? "▾" : "▸";
                text.Foreground = open ? TxtBr : Txt2Br;
            };

            return new StackPanel { Children = { header, content } };
        }

        // A amostra redonda de cor. Guarda o quadro e as cores cruas nas listas de quem chama.
        internal static Border Swatch(Panel parent, System.Collections.Generic.List<Border> dots,
            System.Collections.Generic.List<int[]> rgbs, int r, int g, int b, string tip, Action<int, int, int> pick)
        {
            // The brush casts each int to byte, which wraps values outside 0-255 in the default
            // unchecked context (300 becomes 44), while pick still receives the caller's original
            // ints.
            Border dot = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
                Background = B(C((byte)r, (byte)g, (byte)b)), BorderThickness = new Thickness(2), BorderBrush = LineBr,
                Margin = new Thickness(0, 0, 10, 10), Cursor = Cursors.Hand, ToolTip = tip
            };
            dot.PreviewMouseLeftButtonUp += delegate { pick(r, g, b); };
            // The border and its colour are appended together, so dots[i] and rgbs[i] always
            // describe the same swatch and callers can pair them by index.
            dots.Add(dot);
            rgbs.Add(new[] { r, g, b });
            parent.Children.Add(dot);
            return dot;
        }

        internal static FrameworkElement SliderRow(string label, string help,
            double min, double max, double value, Action<double> onChange, string format)
        {
            Slider s;
            // Overload for callers that don't need the slider; the out value is discarded.
            return SliderRow(label, help, min, max, value, onChange, format, out s);
        }

        // Versão que devolve o slider, para quem precisa mexer nele depois.
        internal static FrameworkElement SliderRow(string label, string help,
            double min, double max, double value, Action<double> onChange, string format, out Slider slider)
        {
            // Shows the starting value with the caller's format string under the current culture:
            // format "0" turns 42.7 into "43".
            TextBlock valueText = new TextBlock
            {
                Text = value.ToString(format), Foreground = AccBr,
                FontWeight = FontWeights.SemiBold, FontSize = 12.5,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
            };

            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The value text sits in a fixed 78-wide right-aligned column, so labels of different
            // lengths keep the numbers lined up across rows.
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });

            TextBlock labelText = new TextBlock
            {
                Text = label, Foreground = TxtBr, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(labelText, 0);
            head.Children.Add(labelText);
            Grid.SetColumn(valueText, 2);
            head.Children.Add(valueText);

            // Minimum and Maximum are assigned before Value in the initializer, so Value is
            // coerced into the new range; an out-of-range starting value still appears unclamped
            // in the text above. IsMoveToPointEnabled makes a click on the track jump the thumb
            // straight there.
            Slider track = new Slider
            {
                Minimum = min, Maximum = max, Value = value,
                Margin = new Thickness(0, 5, 0, 0), IsMoveToPointEnabled = true
            };
            ControlTemplate sliderTpl = SliderTemplate();
            if (sliderTpl != null) track.Template = sliderTpl;
            // The handler is attached after Value is set, so building the row never calls
            // onChange; only user or later code changes do.
            track.ValueChanged += delegate(object s, RoutedPropertyChangedEventArgs<double> e)
            {
                valueText.Text = e.NewValue.ToString(format);
                onChange(e.NewValue);
            };

            StackPanel group = new StackPanel { Margin = new Thickness(0, 9, 0, 0) };
            group.Children.Add(head);
            group.Children.Add(track);
            if (!string.IsNullOrEmpty(help))
                group.Children.Add(Hint(help));
            slider = track;
            return group;
        }

        /// <summary>
        /// Wrapped grey help text, capped at 720 wide so long hints don't stretch across wide
        /// windows.
        /// </summary>
        internal static TextBlock Hint(string text)
        {
            return new TextBlock
            {
                Text = text, Foreground = Txt2Br, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 720, Margin = new Thickness(0, 6, 0, 0)
            };
        }

        internal static CheckBox Check(string label, bool value, Action<bool> onChange)
        {
            // IsChecked is set before the handlers are attached, so building the box does not call
            // onChange.
            CheckBox c = new CheckBox
            {
                Content = label, IsChecked = value, Foreground = TxtBr,
                FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center
            };
            ControlTemplate tpl = CheckTemplate();
            if (tpl != null) c.Template = tpl;
            // Only Checked and Unchecked are handled; setting IsChecked to null raises
            // Indeterminate, which calls neither.
            c.Checked += delegate { onChange(true); };
            c.Unchecked += delegate { onChange(false); };
            return c;
        }

        internal static Button FlatButton(string text, Action onClick)
        {
            Button b = new Button
            {
                Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(13, 4, 13, 4),
                FontSize = 12, Background = B(CRaise), Foreground = TxtBr, BorderBrush = LineBr, BorderThickness = new Thickness(1)
            };
            // The click handler forwards to the caller's action with no arguments.
            b.Click += delegate { onClick(); };
            return b;
        }

        internal static void AbrirBluetooth()
        {
            // Opens the Windows Bluetooth settings page through its settings URI. UseShellExecute
            // is required because the target is a URI rather than an executable; any failure is
            // swallowed so the panel stays usable.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:bluetooth") { UseShellExecute = true }); }
            catch { }
        }

        // Uma pílula por opção, que encolhe ao texto.
        internal static Border Chip(string label, bool selected, Action onClick)
        {
            TextBlock t = new TextBlock { Text = label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            // The chip has no fixed width, so it sizes to its label; the right and bottom margins
            // space chips that sit in a wrapping row.
            Border b = new Border
            {
                Padding = new Thickness(13, 5, 13, 6), Margin = new Thickness(0, 0, 8, 8),
                CornerRadius = new CornerRadius(15), BorderThickness = new Thickness(1),
                Cursor = onClick != null ? Cursors.Hand : Cursors.Arrow, Child = t
            };
            SetChip(b, selected);
            // With a null onClick the chip shows an arrow cursor and gets no handler, so it only
            // displays its state.
            if (onClick != null)
                b.PreviewMouseLeftButtonUp += delegate { onClick(); };
            return b;
        }

        internal static void SetChip(Border chip, bool selected)
        {
            // SetChip expects the TextBlock child that Chip builds; with any other child only the
            // background and border change.
            if (chip == null) return;
            TextBlock t = chip.Child as TextBlock;
            if (t != null)
                t.Foreground = selected ? AccBr : TxtBr;
            // Selected chips get the accent at alpha 40 of 255, about 16%, over the dark card so
            // the label stays readable.
            chip.Background = selected ? B(Color.FromArgb(40, CAccent.R, CAccent.G, CAccent.B)) : B(CRaise);
            chip.BorderBrush = selected ? AccBr : LineBr;
        }

        // Conversão defensiva: um valor fora de 0-255 fica no limite mais próximo.
        internal static byte Clamp255(int v)
        {
            // Examples: -5 gives 0, 300 gives 255, 128 stays 128.
            return v < 0 ? (byte)0 : (v > 255 ? (byte)255 : (byte)v);
        }

        internal static Color C(byte r, byte g, byte b)
        {
            return Color.FromRgb(r, g, b);
        }

        internal static Color C(int r, int g, int b)
        {
            // Unlike Clamp255, these are plain casts, so out-of-range ints wrap instead of
            // clamping.
            return Color.FromRgb((byte)r, (byte)g, (byte)b);
        }

        internal static Brush B(Color c)
        {
            // Returns a new, unfrozen brush on every call; nothing here shares or caches it.
            return new SolidColorBrush(c);
        }

        public IxteNiaSettingsControl(IxteNiaPlugin plugin)
        {
            _plugin = plugin;
            S = plugin.Settings;

            // The TabControl has to exist before RefreshTabs, which returns early while _tabs is
            // null.
            _tabs = new TabControl { BorderThickness = new Thickness(0), Background = Bg, Padding = new Thickness(0) };
            Content = _tabs;

            // The first RefreshTabs builds the Geral tab, which builds the cards and runs
            // RefreshGeral once.
            RefreshTabs();

            // A Geral mostra o estado da conexão de cada aparelho; refresca enquanto o
            // painel está aberto.
            DispatcherTimer tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            // Each tick repaints the hub from live plugin state; it also detects outside changes
            // to the IFlag settings.
            tick.Tick += delegate { RefreshGeral(); };
            // Loaded refreshes at once so the first frame is current, then starts polling;
            // Unloaded stops the timer so a hidden panel does not keep polling, and a later Loaded
            // starts it again.
            Loaded += delegate { RefreshGeral(); tick.Start(); };
            Unloaded += delegate { tick.Stop(); };
        }

        readonly IxteNiaPlugin _plugin;
        readonly IxteNiaSettings S;
        TabControl _tabs;
        /// <summary>
        /// Cached tab items. They are reused across rebuilds, which keeps page state and lets
        /// RefreshTabs reselect the same object.
        /// </summary>
        TabItem _lampTab, _iflagTab, _ambiTab, _geralTab;
        IFlagSettingsControl _iflagPage;
        Border _lampCard, _iflagCard, _ambiCard;
        Border _ambiBar;
        TextBlock _lampState, _lampSub, _iflagState, _iflagSub, _ambiState, _ambiSub, _verLine;
        DiscRing _lampRing;
        Ui.Led8x8 _iflagMini;
        Button _updateBtn;

        // Linha de firmware de um aparelho na Geral. A mensagem é por linha: a
        // gravação pertence a um aparelho, e aparecer na linha errada confundiria
        // quem tem os três plugados.
        sealed class FwRow
        {
            /// <summary>
            /// Root is the element callers place in the layout; Show sets its visibility. Column 0
            /// (120 wide) holds the name, column 1 the state and column 2 the button; the message
            /// takes a second row spanning columns 1 and 2.
            /// </summary>
            public readonly Grid Root;
            readonly TextBlock _state, _msg;
            readonly Button _btn;

            public FwRow(string name, string button, Action click)
            {
                Root = new Grid { Margin = new Thickness(0, 10, 0, 0) };
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                TextBlock label = Ui.Text(name, 12.5, true);
                label.VerticalAlignment = VerticalAlignment.Center;
                Root.Children.Add(label);

                _state = Ui.Text("", 12.5, false);
                _state.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(_state, 1);
                Root.Children.Add(_state);

                _btn = FlatButton(button, click);
                _btn.Visibility = Visibility.Collapsed;
                Grid.SetColumn(_btn, 2);
                Root.Children.Add(_btn);

                _msg = Ui.Text("", 12.5, true);
                _msg.Margin = new Thickness(0, 4, 0, 0);
                _msg.TextWrapping = TextWrapping.Wrap;
                _msg.Visibility = Visibility.Collapsed;
                Grid.SetRow(_msg, 1);
                Grid.SetColumn(_msg, 1);
                Grid.SetColumnSpan(_msg, 2);
                Root.Children.Add(_msg);
            }

            /// <summary>
            /// A hidden row returns before touching its texts. The button shows only when the
            /// embedded version is newer, the device is connected over USB and no update is
            /// running. Example: emb "1.3.0", board "1.2.5" gives "firmware 1.2.5 · versão 1.3.0
            /// disponível" and the button.
            /// </summary>
            public void Show(bool visible, string name, string emb, string board, bool connected, bool onUsb, bool busy, string status)
            {
                Root.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                if (!visible) return;

                bool avisa = IsNewer(emb, board);
                _state.Text = string.IsNullOrEmpty(board) ? "firmware desconhecido (conecte para ver)"
                    : "firmware " + board + (avisa ? " · versão " + emb + " disponível" : " · atualizado");
                _btn.Visibility = (avisa && connected && onUsb && !busy) ? Visibility.Visible : Visibility.Collapsed;

                string msg = status ?? "";
                // A "Firmware gravado" status is rewritten only once the board reports a version
                // that is no longer older, so the message names the version actually running.
                if (msg.StartsWith("Firmware gravado") && !avisa && !string.IsNullOrEmpty(board))
                    msg = name + " atualizado para o firmware " + board + ".";
                // Hints are added only when there is no status: connected but not on USB asks for
                // the cable, and on USB with no update running asks for the click.
                if (msg.Length == 0 && avisa && connected && !onUsb)
                    msg = "Há firmware novo. Ligue o " + name + " no cabo USB do computador e o botão de atualizar aparece aqui.";
                else if (msg.Length == 0 && avisa && connected && onUsb && !busy)
                    msg = "Há firmware novo: clique em atualizar. Não desligue o cabo durante a gravação.";
                _msg.Text = msg;
                // Message colour: a status starting with "ERRO" is red; text ending in the board
                // version plus a period, with nothing newer, is green; anything else uses the
                // accent.
                _msg.Foreground = Ui.Frozen(msg.StartsWith("ERRO") ? IxteNiaSettingsControl.CAlert
                    : (msg.EndsWith(board + ".") && !avisa ? IxteNiaSettingsControl.COk : IxteNiaSettingsControl.CAccent));
                _msg.Visibility = msg.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        FwRow _fwLamp, _fwIFlag, _fwAmbi;

        /// <summary>
        /// Snapshot of IFlagController.SyncVersion; RefreshGeral compares it to the live value to
        /// spot settings changed elsewhere.
        /// </summary>
        int _iflagSync = IFlagController.SyncVersion;

        // Reconstrói as abas depois do evento atual, pelo dispatcher.
        void RequestTabRefresh()
        {
            // BeginInvoke defers the rebuild until the current handler returns, so the switch or
            // page that asked for it is not taken out of the tab list while its own event is still
            // running.
            Dispatcher.BeginInvoke((Action)RefreshTabs);
        }

        void RefreshTabs()
        {
            if (_tabs == null) return;
            // The selection is remembered before Clear because clearing drops it.
            TabItem keep = _tabs.SelectedItem as TabItem;
            _tabs.Items.Clear();
            _tabs.Items.Add(GeralTab());
            if (S.ShowLampTab) _tabs.Items.Add(LampTab());
            if (S.ShowIFlagTab) _tabs.Items.Add(IFlagTab());
            if (S.ShowAmbiTab) _tabs.Items.Add(AmbiTab());
            // Only a cached tab that is still shown is reselected: with the disc tab open and its
            // device switched off, the tab is not re-added and selection falls to index 0, the
            // Geral tab.
            if (keep != null && _tabs.Items.Contains(keep))
                _tabs.SelectedItem = keep;
            if (_tabs.SelectedItem == null && _tabs.Items.Count > 0)
                _tabs.SelectedIndex = 0;
        }

        TabItem LampTab()
        {
            // Built on first use only; hiding the tab keeps the instance, so its panel survives
            // being switched off and on.
            if (_lampTab == null)
                _lampTab = CreateTab("Glow Disc Gen1", new LampPanel(_plugin));
            return _lampTab;
        }

        TabItem IFlagTab()
        {
            if (_iflagTab != null) return _iflagTab;

            // The page is kept in a field so RefreshGeral can replace it, and OnTabsChanged lets
            // the page request a tab rebuild.
            _iflagPage = new IFlagSettingsControl(_plugin);
            _iflagPage.OnTabsChanged = RequestTabRefresh;
            _iflagTab = CreateTab("Race Control Gen1", _iflagPage);
            return _iflagTab;
        }

        TabItem AmbiTab()
        {
            // Built on first use from the plugin's Ambi engine and reused after that.
            if (_ambiTab == null)
                _ambiTab = CreateTab("Horizon Gen1 BETA", new AmbiPanel(_plugin.Ambi));
            return _ambiTab;
        }

        // A aba Geral: um cartão por aparelho, com o estado da conexão e o interruptor
        // de mostrar. Desligar um aparelho tira a aba dele e solta a porta serial dele,
        // para que outros programas possam usá-la.
        TabItem GeralTab()
        {
            // Built once; RefreshTabs calls this on every rebuild and gets the same tab back.
            if (_geralTab != null) return _geralTab;

            StackPanel page = new StackPanel { Margin = new Thickness(20, 18, 20, 24) };

            // Os três cartões lado a lado, com a mesma largura.
            UniformGrid row = new UniformGrid { Columns = 3 };
            _lampRing = new DiscRing(110, 7);
            // The switch handler writes the flag, queues the tab rebuild, reconnects only when
            // turned on, and repaints. The open action calls LampTab first so the cached tab
            // exists before it is selected.
            _lampCard = DeviceCard("Glow Disc Gen1", _lampRing, S.ShowLampTab,
                v => { S.ShowLampTab = v; RequestTabRefresh(); if (v) _plugin.Reconnect(); RefreshGeral(); },
                delegate { LampTab(); _tabs.SelectedItem = _lampTab; }, out _lampState, out _lampSub);
            _lampCard.Margin = new Thickness(0, 0, 7, 0);
            row.Children.Add(_lampCard);

            _iflagMini = new Ui.Led8x8(110);
            _iflagCard = DeviceCard("Race Control Gen1", _iflagMini, S.ShowIFlagTab,
                v => { S.ShowIFlagTab = v; RequestTabRefresh(); if (v) _plugin.ReconnectIFlag(); RefreshGeral(); },
                delegate { IFlagTab(); _tabs.SelectedItem = _iflagTab; }, out _iflagState, out _iflagSub);
            _iflagCard.Margin = new Thickness(7, 0, 7, 0);
            row.Children.Add(_iflagCard);

            _ambiBar = new Border { Width = 150, Height = 22, CornerRadius = new CornerRadius(11), BorderBrush = LineBr, BorderThickness = new Thickness(1), Background = Ui.Frozen(Ui.CWell) };
            // This card goes through SetAmbiOn instead of writing S.ShowAmbiTab directly, and it
            // does not call a reconnect method.
            _ambiCard = DeviceCard("Horizon Gen1 · BETA", _ambiBar, S.ShowAmbiTab,
                v => { _plugin.SetAmbiOn(v); RequestTabRefresh(); RefreshGeral(); },
                delegate { AmbiTab(); _tabs.SelectedItem = _ambiTab; }, out _ambiState, out _ambiSub);
            _ambiCard.Margin = new Thickness(7, 0, 0, 0);
            row.Children.Add(_ambiCard);
            page.Children.Add(row);
            page.Children.Add(Hint("Desligue o aparelho que você não tem ou guardou: a aba dele some e a porta é liberada."));

            // Versão do plugin e uma linha de firmware por aparelho, com o botão de
            // atualizar quando há versão nova embutida no plugin.
            StackPanel fwBox = new StackPanel();
            _verLine = Ui.Text("", 12.5, false);
            fwBox.Children.Add(_verLine);
            // Each update button starts the plugin's update and refreshes at once instead of
            // waiting for the next tick.
            _fwLamp = new FwRow("Glow Disc", "Atualizar o Glow Disc", delegate { _plugin.UpdateLampFirmware(); RefreshGeral(); });
            _fwIFlag = new FwRow("Race Control", "Atualizar o Race Control", delegate { _plugin.UpdateIFlagFirmware(); RefreshGeral(); });
            _fwAmbi = new FwRow("Horizon", "Atualizar o Horizon", delegate { _plugin.UpdateAmbiFirmware(); RefreshGeral(); });
            fwBox.Children.Add(_fwLamp.Root);
            fwBox.Children.Add(_fwIFlag.Root);
            fwBox.Children.Add(_fwAmbi.Root);

            page.Children.Add(new Border
            {
                BorderBrush = LineBr, BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 14, 0, 0), Margin = new Thickness(0, 18, 0, 0),
                Child = fwBox
            });

            // A header in an Auto row over a star-sized scroll row keeps the header fixed while
            // the page scrolls.
            Grid wrap = new Grid { Background = Bg };
            wrap.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            wrap.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Border hdr = Ui.HeaderBar("central dos aparelhos", null);
            Grid.SetRow(hdr, 0); wrap.Children.Add(hdr);
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = page
            };
            Grid.SetRow(scroll, 1);
            wrap.Children.Add(scroll);
            _geralTab = CreateTab("Geral", wrap);
            // Fills the new cards with live state before the tab is first shown.
            RefreshGeral();
            return _geralTab;
        }

        // Cartão de um aparelho na Geral: cabecinha (nome + interruptor Ligado/Desligado),
        // a arte do aparelho ao vivo, o estado e o botão de abrir a aba dele.
        static Border DeviceCard(string name, UIElement art, bool on, Action<bool> toggled, Action open, out TextBlock state, out TextBlock sub)
        {
            // The caller keeps state and sub through the out parameters so RefreshGeral can
            // rewrite them on each tick.
            StackPanel col = new StackPanel();
            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock nameT = Ui.Text(name, 14, true);
            nameT.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(nameT, 0);
            head.Children.Add(nameT);

            Ui.Switch sw = new Ui.Switch(on);
            // The caller's toggled action runs on every change of the switch.
            sw.Changed += toggled;
            Grid.SetColumn(sw, 1);
            head.Children.Add(sw);
            col.Children.Add(head);

            // The art sits in a fixed 132-high slot so cards line up whatever the art's own size;
            // FrameworkElement art is centred in it.
            col.Children.Add(new Border { Height = 132, Margin = new Thickness(0, 10, 0, 10), Child = art });
            FrameworkElement af = art as FrameworkElement;
            if (af != null) { af.HorizontalAlignment = HorizontalAlignment.Center; af.VerticalAlignment = VerticalAlignment.Center; }

            state = Ui.Text("", 12.5, false);
            state.TextWrapping = TextWrapping.Wrap;
            col.Children.Add(state);
            sub = Ui.Text("", 12, false);
            sub.TextWrapping = TextWrapping.Wrap;
            sub.Margin = new Thickness(0, 3, 0, 0);
            col.Children.Add(sub);

            // The chip starts unselected and calls open on click.
            Border btn = Chip("Ajustar →", false, open);
            btn.HorizontalAlignment = HorizontalAlignment.Left;
            btn.Margin = new Thickness(0, 12, 0, 0);
            col.Children.Add(btn);

            return new Border
            {
                Background = CardBg, BorderBrush = LineBr, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 14, 16, 14),
                Child = col
            };
        }

        // Atualiza os cartões e as linhas de firmware da Geral com o estado atual.
        void RefreshGeral()
        {
            // Ajustes do Race Control mudados por fora: a página dele é recriada.
            if (_iflagTab != null && _iflagSync != IFlagController.SyncVersion)
            {
                // The IFlag page is rebuilt only if its tab was ever created; the snapshot is
                // updated first so the rebuild happens once per change.
                _iflagSync = IFlagController.SyncVersion;
                _iflagPage = new IFlagSettingsControl(_plugin);
                _iflagPage.OnTabsChanged = RequestTabRefresh;
                _iflagTab.Content = _iflagPage;
            }
            // Guards against running before GeralTab has built the cards and texts written below.
            if (_lampCard == null) return;

            bool lampOn = S.ShowLampTab;
            // A switched-off device is drawn at half opacity.
            _lampCard.Opacity = lampOn ? 1 : 0.5;
            if (!lampOn)
                SetState(_lampState, "Desligado · aba escondida, porta liberada", CText2);
            else if (_plugin.IsConnected)
            {
                // One unit shows "Conectado"; several show a count, e.g. 2 of 3 units gives "● 2
                // de 3 conectados · " followed by ResolvedPort.
                string prefix = _plugin.LampUnitCount <= 1 ? "● Conectado · "
                    : "● " + _plugin.LampConnectedCount + " de " + _plugin.LampUnitCount + " conectados · ";
                SetState(_lampState, prefix + _plugin.ResolvedPort, COk);
            }
            else
                SetState(_lampState, _plugin.ConnectionWord(), _plugin.ConnectionWord() == "Não encontrado" ? CAlert : CText2);
            // LampOnly is checked before GameOnly, so if both are set the lamp-only text wins.
            _lampSub.Text = _plugin.EditProfile.LampOnly ? "Só abajur: aceso o tempo todo"
                : _plugin.EditProfile.GameOnly ? "Só no jogo: apagado fora do jogo"
                : "Abajur fora do jogo, disco de freio no jogo";
            // Brightness is clamped to 0-100 and scaled to 0-1 before painting: 150 becomes 1.0,
            // 40 becomes 0.4, -10 becomes 0.
            _lampRing.Paint(Ui.Scale(Ui.Pack(_plugin.EditProfile.LampR, _plugin.EditProfile.LampG, _plugin.EditProfile.LampB),
                Math.Max(0, Math.Min(100, _plugin.EditProfile.DiscBrightness)) / 100.0));

            bool iflagOn = S.ShowIFlagTab;
            _iflagCard.Opacity = iflagOn ? 1 : 0.5;
            if (!iflagOn)
                SetState(_iflagState, "Desligado · aba escondida, porta liberada", CText2);
            else if (_plugin.IFlagConnected)
                SetState(_iflagState, "● Conectado · " + _plugin.IFlagPort, COk);
            else
                SetState(_iflagState, _plugin.IFlagConnectionWord(), _plugin.IFlagConnectionWord() == "Não encontrado" ? CAlert : CText2);
            // A null unit list counts as one unit, and a font index outside GearFonts falls back
            // to 0, so the Names lookup stays in range.
            int units = S.IFlagUnits != null ? S.IFlagUnits.Count : 1;
            int font = S.IFlagFont >= 0 && S.IFlagFont < GearFonts.Count ? S.IFlagFont : 0;
            _iflagSub.Text = units + (units == 1 ? " unidade" : " unidades") + " · fonte " + GearFonts.Names[font];
            // IdleColor keeps only the low 24 bits of the stored value.
            IFlagLook look = new IFlagLook
            {
                GearColor = Ui.Pack(S.IFlagGearR, S.IFlagGearG, S.IFlagGearB),
                SpotterColor = Ui.Pack(S.IFlagSpotterR, S.IFlagSpotterG, S.IFlagSpotterB),
                Font = (IFlagFontStyle)font,
                Anim = (IFlagSpotterAnim)S.IFlagSpotterAnim,
                IdleStyle = (IFlagIdleStyle)IFlagIdle.Current(S),
                IdleColor = S.IFlagIdleColor & 0xFFFFFF
            };
            _iflagMini.Paint(IFlagArt.Render(_plugin.IFlagCurrentState, 255, look));

            bool ambiOn = S.ShowAmbiTab;
            AmbiEngine ambi = _plugin.Ambi;
            _ambiCard.Opacity = ambiOn ? 1 : 0.5;
            // Green only when every link is up; the accent colour when just one link is up and the
            // other is still being searched for.
            if (!ambiOn)
                SetState(_ambiState, "Desligado · aba escondida, porta liberada", CText2);
            else if (ambi.AllUp)
                SetState(_ambiState, "● Conectado · " + ambi.LinkLabel, COk);
            else if (ambi.LinkUp)
                SetState(_ambiState, "● " + ambi.LinkLabel + " · procurando a outra", CAccent);
            else
                SetState(_ambiState, ambi.BarCount == 2 ? "Procurando as barras" : "Procurando a barra", CText2);
            // Two bars with LedCount 60 give "Duo · 2 × 60 LEDs · versão de teste".
            _ambiSub.Text = (ambi.BarCount == 2 ? "Duo · 2 × " : "") + ambi.Settings.LedCount + " LEDs · versão de teste";
            PaintAmbiBar(ambi);

            string version = typeof(IxteNiaPlugin).Assembly.GetName().Version.ToString(3);
            _verLine.Text = "Plugin " + version;
            // One busy flag is shared, so any running update hides all three update buttons.
            bool busy = _plugin.FirmwareUpdating;
            _fwLamp.Show(S.ShowLampTab, "Glow Disc", FirmwareUpdater.EmbeddedVersion(FirmwareUpdater.LampVersionFile),
                _plugin.LampFirmwareVersion, _plugin.IsConnected, _plugin.LampOnUsb, busy, _plugin.LampFirmwareStatus);
            // This row always passes onUsb true and uses the shared FirmwareUpdateStatus instead
            // of a per-device status.
            _fwIFlag.Show(S.ShowIFlagTab, "Race Control", FirmwareUpdater.EmbeddedVersion(),
                _plugin.IFlagFirmwareVersion, _plugin.IFlagConnected, true, busy, _plugin.FirmwareUpdateStatus);
            _fwAmbi.Show(S.ShowAmbiTab, "Horizon", FirmwareUpdater.EmbeddedVersion(FirmwareUpdater.AmbiVersionFile),
                ambi.FirmwareVersion, ambi.LinkUp, ambi.LinkViaUsb, busy, _plugin.AmbiFirmwareStatus);
        }

        // A barra do Horizon no cartão: o degradê das cores atuais dos LEDs, ou a cor do
        // abajur quando não há quadro e a barra está ligada com abajur.
        void PaintAmbiBar(AmbiEngine ambi)
        {
            byte[] other, rgb;
            ambi.Snapshot(out other, out rgb);
            int leds = rgb.Length / 3;
            if (leds == 0)
            {
                // With no LED data, the packed 0xRRGGBB lamp colour is unpacked by shifts and byte
                // casts: 0x12AB34 gives R 0x12, G 0xAB, B 0x34. It is shown only when the tab is
                // on, the link is up and the bar has a lamp.
                int lamp = ambi.Settings.LampColor;
                _ambiBar.Background = S.ShowAmbiTab && ambi.LinkUp && ambi.BarHasLamp
                    ? new SolidColorBrush(Color.FromRgb((byte)(lamp >> 16), (byte)(lamp >> 8), (byte)lamp))
                    : Ui.Frozen(Ui.CWell);
                return;
            }
            GradientStopCollection stops = new GradientStopCollection();
            for (int i = 0; i < leds; i++)
                stops.Add(new GradientStop(Color.FromRgb(rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2]), (i + 0.5) / leds));
            // Angle 0 runs the gradient left to right, matching LED order.
            _ambiBar.Background = new LinearGradientBrush(stops, 0);
        }

        static void SetState(TextBlock t, string text, Color c)
        {
            // Each call creates a new brush for the colour.
            t.Text = text;
            t.Foreground = B(c);
        }

        static bool IsNewer(string candidate, string current)
        {
            Version a, b;
            // True only when both strings are non-empty, both parse, and the candidate is strictly
            // greater. Comparison is per numeric part, so "1.10" is newer than "1.9". Equal
            // versions, a single number such as "2", or text such as "v1.2" all give false.
            return !string.IsNullOrEmpty(candidate) && !string.IsNullOrEmpty(current)
                && Version.TryParse(candidate, out a) && Version.TryParse(current, out b) && a > b;
        }

        static TabItem CreateTab(string header, object content)
        {
            // Every tab uses the shared template when it parsed and keeps the default look when it
            // did not.
            TabItem tab = new TabItem
            {
                Header = header, Foreground = TxtBr, BorderThickness = new Thickness(0), Content = content
            };
            ControlTemplate tpl = TabTemplate();
            if (tpl != null) tab.Template = tpl;
            return tab;
        }
    }
}
