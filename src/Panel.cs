/*
 * Builds and runs the WPF settings panel for the lamp mode of one or more discs. It has a left
 * column with a disc selector, a live preview ring with logo dots, a hold-to-brake button and
 * connection hints, plus tabs for mode, lamp colour, animation, brake, logo, extras and a
 * developer footer. Every control writes straight into the plugin settings S or into the edited
 * profile L, which is re-read from _plugin.EditProfile on each access. While loaded, a 40 ms timer
 * ticks the plugin and redraws the preview. A 400 ms timer refreshes connection state and rebuilds
 * the whole content when the plugin's sync version or disc count changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using static User.IxteNia.IxteNiaSettingsControl;
using static User.IxteNia.Ui;
namespace User.IxteNia
{
    // =====================================================================
    //   Painel para o modo ABAJUR: preview do disco (com as animações) +
    //   cor, brilho, modo e animações.
    // =====================================================================
    public class LampPanel : UserControl
    {
        /// <summary>
        /// Converts between the brake tab's fade time in seconds and S.CoolRate as rate = FadeSpan
        /// / seconds, so 5 s gives 0.17 and 0.17 gives back 5 s.
        /// </summary>
        private const double FadeSpan = 0.85;

        private readonly IxteNiaPlugin _plugin;
        /// <summary>
        /// Shared plugin settings: disc count, port, brake tuning and developer mode; values per
        /// disc go through L instead.
        /// </summary>
        private readonly IxteNiaSettings S;
        // Perfil do disco em edição.
        private LampProfile L { get { return _plugin.EditProfile; } }
        /// <summary>
        /// Disc count the current content was built for; RefreshLive rebuilds when it differs from
        /// the plugin's count, and -1 forces that rebuild on the next refresh.
        /// </summary>
        private int _unitsShown = -1;
        /// <summary>
        /// Bit i is set when disc i was connected at the last RefreshUnits; starting at -1 makes
        /// the first call always treat the mask as changed.
        /// </summary>
        private int _unitMask = -1; // máscara dos discos conectados

        private DiscRing _ring;
        private Ellipse[] _logoDots;
        private TextBlock _logoText, _cap, _status, _conflict;
        private FrameworkElement _help;
        private Border _brake;
        private Pill _pill;
        private Tile _modeNormal, _modeLamp, _modeGame;
        private FrameworkElement _gameLogoRow;
        /// <summary>
        /// While non-null, RenderPreview uses this hovered colour in place of the saved one; null
        /// means nothing is hovered.
        /// </summary>
        private int? _hoverLamp, _hoverLogo; // override de cor para a prévia (passar o mouse)
        /// <summary>
        /// Local simulation of the lamp animation, used only for the preview; it keeps its own
        /// state between frames, so RenderPreview feeds it the elapsed time on every animated tick.
        /// </summary>
        private readonly LampAnimPreview _anim = new LampAnimPreview();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Buffer that the animation fills each frame and the ring paints; its length follows
        /// DiscRing.Leds.
        /// </summary>
        private readonly int[] _frame = new int[DiscRing.Leds]; // 30 ou 38 LEDs
        /// <summary>
        /// Clock time of the last animated frame, used to work out the step passed to the
        /// animation.
        /// </summary>
        private double _lastMs;
        /// <summary>
        /// Logo colour returned by the last animation frame, used for the logo dots while the
        /// animation owns the ring.
        /// </summary>
        private int _animLogo;
        /// <summary>
        /// True when the ring currently shows an animation frame rather than one static colour.
        /// </summary>
        private bool _animDrawn;

        private StackPanel _advanced;
        private WrapPanel _portChips;
        private TextBlock _diag;
        /// <summary>
        /// LampSyncVersion seen at the last Build; a different value in RefreshLive triggers a
        /// rebuild.
        /// </summary>
        private int _seenSync;
        private Segmented _unitSeg;
        private TextBlock _unitState;
        private StackPanel _animParams;
        private WrapPanel _animChips;
        private TextBlock _animDesc;
        private TextBlock _animFw;
        private StackPanel _ledsHost;
        /// <summary>
        /// int.MinValue means not drawn yet and forces RefreshLeds to rebuild; it is kept apart
        /// from negative LED counts, which RefreshLeds treats as no count available.
        /// </summary>
        private int _ledsShown = int.MinValue;

        public LampPanel(IxteNiaPlugin plugin)
        {
            _plugin = plugin;
            S = plugin.Settings;
            // Build reads _plugin and S, so both are assigned first.
            Build();
            // The slow timer refreshes connection state every 400 ms and may rebuild the content.
            var slow = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            slow.Tick += delegate { RefreshLive(); };
            // The fast timer runs every 40 ms, about 25 frames per second. It lets the plugin do
            // its panel work and then redraws the preview.
            var fast = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            fast.Tick += delegate { _plugin.PanelTick(); RenderPreview(); };
            // Timers only run while the panel is in the visual tree. Loaded also refreshes at
            // once, so the state is current before the first slow tick.
            Loaded += delegate { RefreshLive(); slow.Start(); fast.Start(); };
            // Unloaded releases any brake hold, so leaving the panel while the button is pressed
            // does not leave the hold on.
            Unloaded += delegate { slow.Stop(); fast.Stop(); _plugin.BrakeHold(false); };
            // Filled once before the panel loads, so the first view already shows the preview and
            // status.
            RenderPreview();
            RefreshLive();
        }

        // ---------------- construção ----------------

        private void Build()
        {
            // Stored so RefreshLive can tell when the plugin's lamp data or disc count changed
            // after this build.
            _seenSync = _plugin.LampSyncVersion;
            _unitsShown = _plugin.LampUnitCount;
            _pill = new Pill();
            // Tab labels and panes are parallel arrays, so their order must match; the developer
            // footer is passed separately.
            var tabs = new TabbedPanes(
                new[] { "Modo", "Abajur", "Animação", "Freio", "Logo", "Extras" },
                new UIElement[] { PaneModo(), PaneAbajur(), PaneAnimacao(), PaneFreio(), PaneLogo(), PaneExtras() },
                DevFooter(),
                true);
            // Replacing Content discards all previous controls, and each Build re-points every
            // control field. Hover colours, the clock and the animation state live on the panel
            // itself and carry over.
            Content = Page(HeaderBar("Glow Disc Gen1", _pill), LeftColumn(), tabs);
        }

        // ---------------- coluna da esquerda: preview + freio + conexão ----------------

        private UIElement LeftColumn()
        {
            var left = new StackPanel();
            int n = _plugin.LampUnitCount;
            // Cleared first so that a rebuild with a single disc leaves RefreshUnits with nothing
            // to update.
            _unitSeg = null;
            _unitState = null;
            // The disc selector appears only with two or more discs; with one, nothing is added
            // and RefreshUnits returns early.
            if (n > 1)
            {
                string[] labels = new string[n];
                for (int i = 0; i < n; i++) labels[i] = "Disco " + (i + 1);
                // Clamps the selected segment into 0..n-1, so EditIndex 3 with two discs shows
                // "Disco 2".
                int shown = Math.Max(0, Math.Min(n - 1, _plugin.EditIndex));
                left.Children.Add(Text("Ajustando", 12, false));
                // Choosing a disc changes EditIndex. Because L reads _plugin.EditProfile on every
                // access, later edits target that disc.
                _unitSeg = new Segmented(labels, shown, delegate(int i) { _plugin.EditIndex = i; });
                _unitSeg.Margin = new Thickness(0, 4, 0, 4);
                left.Children.Add(_unitSeg);
                _unitState = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
                left.Children.Add(_unitState);
                // Called only after both fields exist, since it returns early while either is
                // null.
                RefreshUnits();
                var copy = FlatButton("Copiar para os outros discos", delegate { _plugin.CopyProfileToAll(); });
                copy.Margin = new Thickness(0, 0, 0, 12);
                left.Children.Add(copy);
            }
            var wellBorder = new Border
            {
                Background = Frozen(CWell),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14),
                Width = 268
            };
            var well = new StackPanel();
            // The ring is drawn either with a frame of per-LED colours or with one colour,
            // depending on the branch RenderPreview takes.
            _ring = new DiscRing(220, 11) { HorizontalAlignment = HorizontalAlignment.Center };
            well.Children.Add(_ring);
            var logoRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // The four dots and the text all receive the same logo brush in RenderPreview.
            _logoDots = new Ellipse[4];
            for (int i = 0; i < 4; i++)
            {
                _logoDots[i] = new Ellipse { Width = 7, Height = 7, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
                logoRow.Children.Add(_logoDots[i]);
            }
            _logoText = new TextBlock { Text = "GLOW DISC", FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            logoRow.Children.Add(_logoText);
            well.Children.Add(logoRow);
            wellBorder.Child = well;
            left.Children.Add(wellBorder);

            _cap = Text("", 12, false);
            _cap.Margin = new Thickness(0, 8, 0, 0);
            left.Children.Add(_cap);

            _status = Text("", 11.5, false);
            _status.Margin = new Thickness(0, 4, 0, 0);
            left.Children.Add(_status);

            _conflict = Text("", 11.5, false);
            _conflict.TextWrapping = TextWrapping.Wrap;
            _conflict.Foreground = AccBr;
            _conflict.Margin = new Thickness(0, 6, 0, 0);
            // Hidden until RefreshLive finds a non-empty conflict warning.
            _conflict.Visibility = Visibility.Collapsed;
            left.Children.Add(_conflict);

            var help = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Both buttons sit in _help, which RefreshLive shows only while disconnected.
            help.Children.Add(FlatButton("Procurar o Glow Disc", delegate { _plugin.Reconnect(); RefreshLive(); }));
            help.Children.Add(FlatButton("Abrir o Bluetooth do Windows", AbrirBluetooth));
            _help = help;
            left.Children.Add(help);

            _brake = new Border
            {
                Margin = new Thickness(0, 14, 0, 0),
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock { Text = "Segure para frear", FontSize = 13, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center }
            };
            // Painted up front so the button has colours before the first press.
            PaintBrake(false);
            // Capturing the mouse keeps the release on the button even if the pointer leaves it.
            // Handled stops the press from reaching parent handlers.
            _brake.PreviewMouseLeftButtonDown += delegate (object s, System.Windows.Input.MouseButtonEventArgs e) { _brake.CaptureMouse(); _plugin.BrakeHold(true); PaintBrake(true); e.Handled = true; };
            // Releasing only drops the capture; the hold itself ends in LostMouseCapture.
            _brake.PreviewMouseLeftButtonUp += delegate { _brake.ReleaseMouseCapture(); };
            // Ending the hold here covers a normal release and any other loss of capture, so the
            // hold ends however the capture goes away.
            _brake.LostMouseCapture += delegate { _plugin.BrakeHold(false); PaintBrake(false); };
            left.Children.Add(_brake);

            left.Children.Add(Hint("Acende o disco de verdade com os ajustes atuais, mesmo sem jogo."));
            return left;
        }

        private void PaintBrake(bool down)
        {
            // Pressing changes only the fill and the text colour; the border colour is the same in
            // both states.
            _brake.Background = Frozen(C(down ? 110 : 42, down ? 26 : 21, down ? 12 : 18));
            _brake.BorderBrush = Frozen(C(90, 42, 32));
            ((TextBlock)_brake.Child).Foreground = Frozen(down ? Colors.White : C(0xFF, 0xB5, 0x9A));
        }

        // ---------------- abas ----------------

        private UIElement PaneModo()
        {
            var tiles = new WrapPanel();
            // Each tile passes a mode number to SetMode: 0 normal, 1 lamp only, 2 game only.
            _modeNormal = OptionTile("Normal", "Abajur fora do jogo, disco de freio dentro do jogo.", delegate { SetMode(0); });
            _modeLamp = OptionTile("Só abajur", "Fica aceso como luminária o tempo todo. O efeito de freio não aparece.", delegate { SetMode(1); });
            _modeGame = OptionTile("Só no jogo", "Apagado fora do jogo. Acende quando o jogo abre, com o efeito de freio.", delegate { SetMode(2); });
            tiles.Children.Add(_modeNormal);
            tiles.Children.Add(_modeLamp);
            tiles.Children.Add(_modeGame);
            // A opção filha do modo "Só no jogo": aparece (esmaecida) nos outros modos também,
            // para o usuário sempre encontrar este ajuste no mesmo lugar.
            var logoGrid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            logoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            logoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var logoLbl = Text("Logo acesa fora do jogo", 11.5, true);
            logoLbl.VerticalAlignment = VerticalAlignment.Center;
            logoGrid.Children.Add(logoLbl);
            // The switch writes straight into the edited profile in every mode; SetMode only
            // changes how visible this row is.
            var logoSw = new Ui.Switch(L.GameOnlyLogo);
            logoSw.Changed += delegate (bool v) { L.GameOnlyLogo = v; };
            Grid.SetColumn(logoSw, 1);
            logoGrid.Children.Add(logoSw);
            _gameLogoRow = logoGrid;
            ((Panel)_modeGame.Child).Children.Add(logoGrid);
            // LampOnly wins when both flags are set, and SetMode then writes the flags back so
            // only one stays true. It also needs _gameLogoRow assigned above to set the row's
            // opacity.
            SetMode(L.LampOnly ? 1 : (L.GameOnly ? 2 : 0));
            var page = new StackPanel();
            page.Children.Add(tiles);
            // Clamps the saved count into 1..DeviceManager.MaxLamps, so the segment index units -
            // 1 is not negative.
            int units = Math.Max(1, Math.Min(DeviceManager.MaxLamps, S.LampUnits));
            // Choosing a count resets _unitsShown to -1, so the RefreshLive call rebuilds the
            // whole panel with the new selector.
            var units_ = Group("Quantos Glow Disc você tem", new Segmented(new[] { "1", "2", "3", "4" }, units - 1, delegate (int i) { S.LampUnits = i + 1; _unitsShown = -1; RefreshLive(); }),
                "Todos mostram o mesmo efeito de freio. Cor, brilho, logo e modo são de cada disco: escolha qual ajustar no alto, à esquerda. Cada um conecta pelo cabo ou pelo próprio Bluetooth.");
            units_.Margin = new Thickness(0, 18, 0, 0);
            page.Children.Add(units_);
            return page;
        }

        private void SetMode(int mode)
        {
            // Both flags false means Normal; this method cannot set both at once.
            L.LampOnly = mode == 1;
            L.GameOnly = mode == 2;
            _modeNormal.IsOn = mode == 0;
            _modeLamp.IsOn = mode == 1;
            _modeGame.IsOn = mode == 2;
            // The logo row stays usable in the other modes but is dimmed to 45% opacity.
            if (_gameLogoRow != null) _gameLogoRow.Opacity = mode == 2 ? 1.0 : 0.45;
        }

        private UIElement PaneAbajur()
        {
            var page = new StackPanel();
            var presets = new[] { 0xFF3800, 0xFF5A00, 0xFF8A00, 0xFF0000, 0xFFB46E, 0xC8DCFF, 0x005AFF };
            // The hover callback sets _hoverLamp so the ring previews a swatch before it is
            // clicked; a null hover restores the saved colour in the preview.
            var swatches = new ColorPicker(presets, Pack(L.LampR, L.LampG, L.LampB), delegate (int? c) { _hoverLamp = c; },
                delegate (int c)
                {
                    // Splits the 0xRRGGBB value into channels, so 0x123456 gives R 0x12, G 0x34
                    // and B 0x56.
                    L.LampR = (c >> 16) & 0xFF; L.LampG = (c >> 8) & 0xFF; L.LampB = c & 0xFF;
                    _plugin.SendLampColorNow(); // no abajur sem jogo a cor muda na hora
                });
            page.Children.Add(Group("Cor do abajur", swatches, "Fica gravada no aparelho: vale até ligado só na tomada. Tons quentes puxam menos corrente."));
            // The bar stores whole percents from 10 to 100. RenderPreview uses the same value
            // scaled to 0..255 for the ring.
            page.Children.Add(Group("Brilho", Bar(10, 100, L.DiscBrightness, delegate (double v) { return ((int)v) + "%"; }, delegate (double v) { L.DiscBrightness = (int)v; }),
                "Vale como abajur e como disco de freio."));
            // Any stored limit under 800 selects "Reduzido", so only 800 or more counts as Normal.
            int maCurrent = L.LampMaxMa < 800 ? 1 : 0;
            page.Children.Add(Group("Limite de corrente", new Segmented(new[] { "Normal (800 mA)", "Reduzido (400 mA)" }, maCurrent,
                delegate (int i) { L.LampMaxMa = i == 0 ? 800 : 400; _plugin.SendPowerLimitNow(); }),
                "Vale para a USB do PC e para o carregador. Fica gravado no aparelho, que reduz o brilho para não passar do limite. Se a luz piscar ou o aparelho reiniciar, use Reduzido."));
            return page;
        }

        private UIElement PaneFreio()
        {
            return new StackPanel
            {
                Children =
                {
                    Group("Quanto acende", Bar(0.2, 5, S.HeatGain, delegate (double v) { return v.ToString("0.0") + "×"; }, delegate (double v) { S.HeatGain = v; }),
                        "Mais alto = o disco brilha mais na mesma freada."),
                    Group("Tempo para apagar", Bar(0.5, 8, SecondsFromCool(), delegate (double v) { return v.ToString("0.0") + " s"; }, SecondsToCool),
                        "Quanto tempo o brilho leva para sumir depois que você solta o freio."),
                    Hint("Use \"Segure para frear\" ao lado para sentir o efeito. Limiar, velocidade e taxa de envio ficam no modo desenvolvedor.")
                }
            };
        }

        private UIElement PaneLogo()
        {
            var page = new StackPanel();
            page.Children.Add(SwitchRow("Logo acesa", "Dentro e fora do jogo. Fica gravado no aparelho.", L.LogoEnabled, delegate (bool v) { L.LogoEnabled = v; }));
            var logoPresets = new[] { 0xFFFFFF, 0x005AFF, 0x00BEFF, 0xFF0000, 0x00FF00, 0xFFB400, 0xFF5A00, 0xA000FF, 0x00FFFF };
            var logoCol = Group("Cor da logo", new ColorPicker(logoPresets, Pack(L.LogoR, L.LogoG, L.LogoB), delegate (int? c) { _hoverLogo = c; },
                delegate (int c) { L.LogoR = (c >> 16) & 0xFF; L.LogoG = (c >> 8) & 0xFF; L.LogoB = c & 0xFF; }), null);
            logoCol.Margin = new Thickness(0, 16, 0, 20);
            page.Children.Add(logoCol);
            page.Children.Add(Group("Brilho da logo", Bar(1, 100, L.LogoBrightness, delegate (double v) { return ((int)v) + "%"; }, delegate (double v) { L.LogoBrightness = (int)v; }), null));
            // The logo effect is one slot of L.Anim read and written through A and SetA; the
            // segment index is the stored value.
            var logoAnim = Group("Logo fora do jogo", new Segmented(new[] { "Fixo", "Acompanha o disco", "Batimento", "Arco-íris" }, A(LampAnim.Logo), delegate (int i) { SetA(LampAnim.Logo, i); }),
                "Efeito da logo enquanto o disco é abajur (precisa do firmware 1.6.0).");
            logoAnim.Margin = new Thickness(0, 20, 0, 0);
            page.Children.Add(logoAnim);
            return page;
        }

        /// <summary>
        /// Reads one slot of the packed animation settings in L.Anim by its LampAnim index.
        /// </summary>
        private int A(int index) { return LampAnim.Get(L.Anim, index); }
        /// <summary>
        /// LampAnim.Set returns a new value that replaces L.Anim, so every change goes through the
        /// profile's property.
        /// </summary>
        private void SetA(int index, int value) { L.Anim = LampAnim.Set(L.Anim, index, value); }
        /// <summary>
        /// The Flags slot holds bit flags; a flag is on when any of its bits is set.
        /// </summary>
        private bool FlagA(int flag) { return (A(LampAnim.Flags) & flag) != 0; }
        /// <summary>
        /// Read-modify-write of the Flags slot: with flags 0b0101, turning off flag 0b0100 gives
        /// 0b0001, and the other bits stay as they were.
        /// </summary>
        private void SetFlagA(int flag, bool on) { int f = A(LampAnim.Flags); SetA(LampAnim.Flags, on ? f | flag : f & ~flag); }

        private UIElement PaneAnimacao()
        {
            var page = new StackPanel();
            // Firmware warning at the top of the tab, filled by RefreshAnimFw.
            _animFw = Text("", 11.5, false);
            _animFw.Foreground = AccBr;
            _animFw.TextWrapping = TextWrapping.Wrap;
            _animFw.Margin = new Thickness(0, 0, 0, 10);
            page.Children.Add(_animFw);
            _animChips = new WrapPanel();
            page.Children.Add(Group("Fora do jogo, o disco faz", _animChips, null));
            _animDesc = Text("", 11.5, false);
            _animDesc.TextWrapping = TextWrapping.Wrap;
            _animDesc.Margin = new Thickness(0, 4, 0, 14);
            page.Children.Add(_animDesc);
            _animParams = new StackPanel();
            page.Children.Add(_animParams);
            // Fills _animChips, _animDesc and _animParams, so it must run after all three are
            // created above.
            BuildAnimParams();
            page.Children.Add(Hint("Tudo fica gravado no aparelho: as animações rodam até com o disco ligado só na tomada."));
            // Run here so the warning matches the connection state at build time.
            RefreshAnimFw();
            return page;
        }

        private UIElement PaneExtras()
        {
            var page = new StackPanel();
            // Start lights are a bit in the Flags slot, not a separate setting.
            var start = SwitchRow("Largada quando o jogo abre", "Cinco luzes vermelhas acendem uma a uma e apagam juntas antes do disco virar freio.", FlagA(LampAnim.FlagStart), delegate (bool v) { SetFlagA(LampAnim.FlagStart, v); });
            start.Margin = new Thickness(0, 16, 0, 0);
            page.Children.Add(start);
            // Runs the start sequence on demand, whatever the flag is set to.
            var testStart = FlatButton("Testar a largada", delegate { _plugin.TestStartLights(); });
            testStart.HorizontalAlignment = HorizontalAlignment.Left;
            testStart.Margin = new Thickness(0, 6, 0, 0);
            page.Children.Add(testStart);
            var rotBox = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            // Rotation interval slider of 1..60 minutes in the Rotate slot, visible only while
            // FlagRotate is on.
            var rotBarEl = Bar(1, 60, A(LampAnim.Rotate), delegate (double v) { return ((int)v) + " min"; }, delegate (double v) { SetA(LampAnim.Rotate, (int)v); });
            rotBarEl.Visibility = FlagA(LampAnim.FlagRotate) ? Visibility.Visible : Visibility.Collapsed;
            rotBox.Children.Add(SwitchRow("Rodízio", "Troca sozinho entre as animações (menos a cor fixa).", FlagA(LampAnim.FlagRotate), delegate (bool v)
            {
                SetFlagA(LampAnim.FlagRotate, v);
                rotBarEl.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
            }));
            rotBox.Children.Add(rotBarEl);
            page.Children.Add(rotBox);
            // The Sleep slot holds minutes. The formatter shows 0 as "Desligado", 45 as "45 min",
            // 90 as "1 h 30 min" and 120 as "2 h " with no minutes part.
            var sleep = Group("Timer para dormir", Bar(0, 240, A(LampAnim.Sleep), delegate (double v)
            {
                return (int)v == 0 ? "Desligado" : ((int)v < 60 ? ((int)v) + " min" : ((int)v / 60) + " h " + ((int)v % 60 > 0 ? ((int)v % 60) + " min" : ""));
            }, delegate (double v) { SetA(LampAnim.Sleep, (int)v); }),
                "Fora do jogo, depois desse tempo o abajur apaga devagar em 1 minuto. Volta quando o jogo abrir, ao mexer no painel ou ao religar.");
            sleep.Margin = new Thickness(0, 16, 0, 0);
            page.Children.Add(sleep);
            var ownBright = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            // The LampBright slot holds 0..255 but the bar shows 1..100%. A stored 128 reads as
            // 50%, 50% saves as 128 (127.5 rounded to even), and a stored 0 shows as 1%.
            var obBarEl = Bar(1, 100, Math.Max(1, (int)Math.Round(A(LampAnim.LampBright) * 100.0 / 255.0)), delegate (double v) { return ((int)v) + "%"; }, delegate (double v) { SetA(LampAnim.LampBright, (int)Math.Round(v * 255.0 / 100.0)); });
            obBarEl.Visibility = FlagA(LampAnim.FlagOwnBright) ? Visibility.Visible : Visibility.Collapsed;
            ownBright.Children.Add(SwitchRow("Brilho próprio do abajur", "Separado do brilho do disco no jogo (por exemplo, mais fraco à noite).", FlagA(LampAnim.FlagOwnBright), delegate (bool v)
            {
                SetFlagA(LampAnim.FlagOwnBright, v);
                obBarEl.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
            }));
            ownBright.Children.Add(obBarEl);
            page.Children.Add(ownBright);
            return page;
        }

        private void BuildAnimParams()
        {
            // Rebuilds the chips, description and parameter controls from the current kind;
            // picking a chip stores the new kind and calls this method again.
            int kind = A(LampAnim.Kind);
            _animChips.Children.Clear();
            // Only kinds listed in LampAnim.Shown get chips, but KindDesc and the switch below use
            // whatever kind is stored.
            foreach (int k in LampAnim.Shown)
            {
                // Copied per iteration so each chip's handler keeps its own kind.
                int kk = k;
                _animChips.Children.Add(Chip(LampAnim.KindNames[k], k == kind, delegate { SetA(LampAnim.Kind, kk); BuildAnimParams(); }));
            }
            // KindDesc is indexed by kind number and has seven entries, for kinds 0 to 6.
            _animDesc.Text = KindDesc[kind];
            _animParams.Children.Clear();
            Action<string, FrameworkElement, string> add = delegate (string label, FrameworkElement el, string hint)
            {
                var box = Group(label, el, hint);
                box.Margin = new Thickness(0, 0, 0, 12);
                _animParams.Children.Add(box);
            };
            // Turns a 0..255 slot into a whole percent: 255 gives 100 and 128 gives 50.
            Func<int, double> pct = delegate (int idx) { return Math.Round(A(idx) * 100.0 / 255.0); };
            Func<double, string> percent = delegate (double v) { return ((int)v) + "%"; };
            // Speed 50 reads as 1.0× and 255 as 5.1×.
            Func<double, string> mult = delegate (double v) { return (v / 50.0).ToString("0.0") + "×"; };
            // The same Speed and Strength slots mean different things per kind: rpm for spin,
            // warm-up time for brake, and a multiplier for the rest.
            switch (kind)
            {
                case LampAnim.Spin:
                    // Maps 1..255 to rpm as v * 60 / 256, so 128 shows 30 rpm and 255 shows 60 rpm
                    // (59.77 rounded).
                    add("Velocidade do giro", Bar(1, 255, A(LampAnim.Speed), delegate (double v) { return Math.Round(v * 60.0 / 256.0) + " rpm"; }, delegate (double v) { SetA(LampAnim.Speed, (int)v); }),
                        "Voltas por minuto do ponto em volta do disco.");
                    // Dots stores 1..4, and the segment index is one less.
                    add("Pontos girando", new Segmented(new[] { "1", "2", "3", "4" }, A(LampAnim.Dots) - 1, delegate (int i) { SetA(LampAnim.Dots, i + 1); }), null);
                    add("Cor da frente", SpinColorPicker(LampAnim.SpinA), null);
                    add("Cor do fim do rastro", SpinColorPicker(LampAnim.SpinB), "Padrão: frente amarela e rastro vermelho.");
                    break;
                case LampAnim.Brake:
                    // Here Speed counts 16 ms steps. 2.0 s saves 125, which reads back as 2.0 s,
                    // and the 0.2..4 s range maps to 12..250.
                    add("Tempo para esquentar", Bar(0.2, 4, A(LampAnim.Speed) * 16 / 1000.0, delegate (double v) { return v.ToString("0.0") + " s"; }, delegate (double v) { SetA(LampAnim.Speed, (int)Math.Round(v * 1000 / 16.0)); }),
                        "Quanto tempo a freada leva para chegar ao tom mais quente.");
                    add("Intervalo entre freadas", Bar(1, 60, A(LampAnim.Interval), delegate (double v) { return ((int)v) + " s"; }, delegate (double v) { SetA(LampAnim.Interval, (int)v); }), null);
                    add("Força da freada", Bar(15, 100, pct(LampAnim.Strength), percent, delegate (double v) { SetA(LampAnim.Strength, (int)Math.Round(v * 255.0 / 100.0)); }), null);
                    // Cool stores tenths of a second, so 8 s saves 80 and 0.3 s saves 3.
                    add("Tempo para esfriar", Bar(0.3, 8, A(LampAnim.Cool) / 10.0, delegate (double v) { return v.ToString("0.0") + " s"; }, delegate (double v) { SetA(LampAnim.Cool, (int)Math.Round(v * 10)); }), null);
                    add("Variação", Bar(0, 100, pct(LampAnim.Var), percent, delegate (double v) { SetA(LampAnim.Var, (int)Math.Round(v * 255.0 / 100.0)); }),
                        "0% = todas as freadas iguais. Mais alto = força e intervalo mudam a cada freada.");
                    break;
                case LampAnim.Ember:
                    add("Velocidade", Bar(1, 255, A(LampAnim.Speed), mult, delegate (double v) { SetA(LampAnim.Speed, (int)v); }), "Mais alto = as brasas apagam mais rápido.");
                    add("Faíscas", Bar(0, 100, pct(LampAnim.Strength), percent, delegate (double v) { SetA(LampAnim.Strength, (int)Math.Round(v * 255.0 / 100.0)); }), null);
                    break;
                case LampAnim.Temper:
                    add("Velocidade", Bar(1, 255, A(LampAnim.Speed), mult, delegate (double v) { SetA(LampAnim.Speed, (int)v); }), null);
                    break;
                case LampAnim.Breathe:
                    add("Velocidade", Bar(1, 255, A(LampAnim.Speed), mult, delegate (double v) { SetA(LampAnim.Speed, (int)v); }), null);
                    add("Profundidade", Bar(10, 100, pct(LampAnim.Strength), percent, delegate (double v) { SetA(LampAnim.Strength, (int)Math.Round(v * 255.0 / 100.0)); }),
                        "Quanto a luz diminui no fim de cada respiração.");
                    break;
                // Any other kind has no parameters here and only shows a pointer to the Abajur
                // tab.
                default:
                    _animParams.Children.Add(Hint("A cor e o brilho ficam na aba Abajur."));
                    break;
            }
        }

        private FrameworkElement SpinColorPicker(int index)
        {
            // A spin colour takes three consecutive slots starting at index, packed back into
            // 0xRRGGBB for the picker.
            int cur = (A(index) << 16) | (A(index + 1) << 8) | A(index + 2);
            // The empty hover callback means hovering these swatches does not change the preview.
            return new ColorPicker(new[] { 0xFFA000, 0xFF0000, 0xFF5A00, 0xFFFFFF, 0x005AFF, 0x00BEFF, 0xA000FF, 0x00FF00 }, cur, delegate { },
                delegate (int c) { SetA(index, (c >> 16) & 0xFF); SetA(index + 1, (c >> 8) & 0xFF); SetA(index + 2, c & 0xFF); });
        }

        private void RefreshAnimFw()
        {
            if (_animFw == null) return;
            // Warns only when a disc is connected and the edited disc reports no animation
            // support; nothing shows while disconnected.
            bool legacy = _plugin.IsConnected && !_plugin.EditSupportsAnim;
            _animFw.Text = legacy ? "Este disco ainda não tem o firmware 1.6.0: atualize em Modo desenvolvedor para as animações funcionarem. Os ajustes ficam guardados." : "";
            _animFw.Visibility = legacy ? Visibility.Visible : Visibility.Collapsed;
        }

        private double SecondsFromCool()
        {
            // A CoolRate of zero or less shows the slider's top value, 8 s. Otherwise CoolRate
            // 0.17 gives 5 s.
            return S.CoolRate > 0 ? FadeSpan / S.CoolRate : 8.0;
        }

        private void SecondsToCool(double seconds)
        {
            // A value of 2 s gives 0.425. The slider's 0.5 s minimum keeps seconds positive, so
            // the 0.10 fallback covers only zero or less.
            S.CoolRate = seconds > 0 ? FadeSpan / seconds : 0.10;
        }

        // ---------------- modo desenvolvedor ----------------

        private UIElement DevFooter()
        {
            var box = new StackPanel { Margin = new Thickness(0, 26, 0, 0) };
            // The delegate reads _advanced, which is assigned below; that works because the
            // delegate runs only on a later toggle.
            var sw = SwitchRow("Modo desenvolvedor", "Porta, testes de bancada, ajustes finos e diagnóstico.", S.DeveloperMode,
                delegate (bool v) { S.DeveloperMode = v; _advanced.Visibility = v ? Visibility.Visible : Visibility.Collapsed; });
            ((Border)sw).BorderThickness = new Thickness(0, 1, 0, 0);
            box.Children.Add(sw);
            // The initial visibility follows the saved developer setting.
            _advanced = new StackPanel { Margin = new Thickness(0, 10, 0, 0), Visibility = S.DeveloperMode ? Visibility.Visible : Visibility.Collapsed };
            _advanced.Children.Add(CardEquipamento());
            _advanced.Children.Add(CardTestes());
            _advanced.Children.Add(CardAjustes());
            _advanced.Children.Add(CardDiagnostico());
            box.Children.Add(_advanced);
            return box;
        }

        private UIElement CardEquipamento()
        {
            var box = new StackPanel();
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            // Passes true so the port chips are built from a forced listing after reconnecting.
            buttons.Children.Add(FlatButton("Procurar o Glow Disc", delegate { _plugin.Reconnect(); RefreshPorts(true); RefreshLive(); }));
            buttons.Children.Add(FlatButton("Reenviar as cores", delegate { _plugin.SendColorsNow(); RefreshLive(); }));
            box.Children.Add(buttons);
            box.Children.Add(Hint("Deixe em Automático: o plugin acha o Glow Disc pelo cabo e, se não estiver plugado, pelo Bluetooth."));
            _ledsHost = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            box.Children.Add(_ledsHost);
            // Resets the sentinel so the new host is filled even if the LED count has not changed.
            _ledsShown = int.MinValue;
            RefreshLeds();
            _portChips = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            box.Children.Add(_portChips);
            // Builds the chips without forcing a new port listing; the search button and the port
            // chips pass true.
            RefreshPorts(false);
            return Card("Equipamento", box, false);
        }

        private UIElement CardTestes()
        {
            var box = new StackPanel();
            var buttons = new WrapPanel();
            // Fixed test levels of 255, 128 and 0; StopTest ends a running test.
            buttons.Children.Add(FlatButton("Tudo no máximo", delegate { _plugin.SendTestValue(255); }));
            buttons.Children.Add(FlatButton("Meio", delegate { _plugin.SendTestValue(128); }));
            buttons.Children.Add(FlatButton("Apagar disco", delegate { _plugin.SendTestValue(0); }));
            buttons.Children.Add(FlatButton("Parar o teste", delegate { _plugin.StopTest(); }));
            box.Children.Add(buttons);
            // Hold time from 2 to 60 s, shown as whole seconds.
            box.Children.Add(SliderRow("Tempo do teste (s)", null, 2, 60, S.TestFrameHoldSeconds, delegate (double v) { S.TestFrameHoldSeconds = v; }, "0"));
            return Card("Testes", box, false);
        }

        private UIElement CardAjustes()
        {
            var box = new StackPanel();
            box.Children.Add(SliderRow("Limiar para acender", "Só acende acima deste calor. Baixo = acende com qualquer toque.", 0.00, 0.95, S.GlowThreshold, delegate (double v) { S.GlowThreshold = v; }, "0.00"));
            box.Children.Add(SliderRow("Velocidade de brilho máximo (km/h)", "Acima disso o brilho para de aumentar.", 30, 400, S.SpeedRefKmh, delegate (double v) { S.SpeedRefKmh = v; }, "0"));
            // Stored as whole milliseconds, truncated from the slider value.
            box.Children.Add(SliderRow("Taxa de atualização (ms)", "33 ms ≈ 30 vezes por segundo. Abaixo de 20 pode engasgar.", 10, 200, S.SendIntervalMs, delegate (double v) { S.SendIntervalMs = (int)v; }, "0"));
            return Card("Ajustes finos", box, false);
        }

        private UIElement CardDiagnostico()
        {
            var box = new StackPanel();
            // Filled by RefreshLive on every slow tick with the plugin's status text.
            _diag = new TextBlock { Foreground = Txt2Br, FontFamily = new FontFamily("Consolas"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
            box.Children.Add(_diag);
            box.Children.Add(Hint("O mesmo texto do log do SimHub."));
            return Card("Diagnóstico", box, false);
        }

        /// <summary>Quantos LEDs o firmware nativo do disco conectado tem, com o botão de troca.</summary>
        private void RefreshLeds()
        {
            if (_ledsHost == null) return;
            int n = _plugin.EditDiscLeds;
            // Skips the rebuild while the count is unchanged, so the segment is not recreated
            // every 400 ms.
            if (n == _ledsShown) return;
            _ledsShown = n;
            _ledsHost.Children.Clear();
            // A negative count means none is available, so only the firmware hint is shown.
            if (n < 0)
            {
                _ledsHost.Children.Add(Hint("LEDs do disco: conecte um Glow Disc com firmware 1.5.0 ou mais novo para escolher 30 ou 38."));
                return;
            }
            // 38 selects the second segment and 30 the first. Any other count selects none and is
            // quoted in the hint, so 34 adds "(gravado hoje: 34)".
            int shown = n == 38 ? 1 : (n == 30 ? 0 : -1);
            // Choosing sends 30 or 38 and resets _ledsShown, so the next refresh redraws with the
            // new count.
            _ledsHost.Children.Add(Group("LEDs do disco", new Segmented(new[] { "30 LEDs", "38 LEDs" }, shown,
                delegate (int i) { _plugin.SetEditDiscLeds(i == 1 ? 38 : 30); _ledsShown = int.MinValue; }),
                "Quantos LEDs tem a fita deste disco" + (shown >= 0 ? "" : " (gravado hoje: " + n + ")") + ". Fica gravado na placa e não muda ao atualizar o firmware."));
        }

        private void RefreshPorts(bool force)
        {
            if (_portChips == null) return;
            // An empty or whitespace PortName means automatic selection.
            string mine = S.PortName;
            _portChips.Children.Clear();
            _portChips.Children.Add(Chip("Automático", String.IsNullOrWhiteSpace(mine), delegate { SelectPort(""); }));
            var seen = new List<string>();
            foreach (PortInfo p in Ports.List(force))
            {
                seen.Add(p.Name);
                string nm = p.Name;
                _portChips.Children.Add(Chip(nm + "  ·  " + p.Label, nm == mine, delegate { SelectPort(nm); }));
            }
            // A saved port missing from the current list still gets a selected chip, with no click
            // handler, so the configured port stays visible.
            if (!String.IsNullOrWhiteSpace(mine) && !seen.Contains(mine))
                _portChips.Children.Add(Chip(mine + "  ·  desligado agora", true, null));
        }

        private void SelectPort(string name)
        {
            // The port is saved before reconnecting, so the new port or automatic mode is used.
            // The chips and status are refreshed afterwards.
            S.PortName = name;
            _plugin.Reconnect();
            RefreshPorts(true);
            RefreshLive();
        }

        // ---------------- prévia e estado ----------------

        private void RenderPreview()
        {
            // Nothing can be drawn before LeftColumn has built the ring.
            if (_ring == null) return;
            // The brightness percent is clamped to 0..100 and then scaled to 0..255, so 60% gives
            // 153.
            double br = Math.Max(0, Math.Min(100, L.DiscBrightness)) / 100.0;
            int brightness = (int)Math.Round(br * 255.0);

            int staticColor;
            string caption;
            // The game view wins unless a lamp colour is hovered, so the swatch preview still
            // works during a brake test.
            if (_plugin.DiscGameView && _hoverLamp == null)
            {
                // O teste do freio mostra o MESMO degradê do jogo (abajur dá lugar ao degradê).
                int heat = _plugin.DiscBrakeLevel;
                // The plugin's brake level is used directly as the 0..255 heat index into
                // HeatColor.
                staticColor = HeatColor(heat, brightness);
                caption = _plugin.BrakeTesting
                    ? (_plugin.BrakeHeld ? "Teste: freando" : "Teste: esfriando")
                    : (heat > 0 ? "No jogo: freando" : "No jogo: disco apagado (sem freio)");
            }
            else if (L.GameOnly && !L.LampOnly && _hoverLamp == null)
            {
                // In game-only mode outside the game, the ring is drawn off and the animation's
                // logo colour is cleared.
                staticColor = 0; _animLogo = 0;
                caption = "Só no jogo · apagado até o jogo abrir";
            }
            else
            {
                double ms = _clock.Elapsed.TotalMilliseconds;
                // The step is capped at 200 ms so a pause, or time spent in the other branches,
                // does not make the animation jump; _lastMs only advances here.
                double dt = Math.Min(200, ms - _lastMs);
                _lastMs = ms;
                int src = _hoverLamp ?? Pack(L.LampR, L.LampG, L.LampB);
                int logoBase = L.LogoEnabled ? Scale(_hoverLogo ?? Pack(L.LogoR, L.LogoG, L.LogoB), L.LogoBrightness / 100.0) : 0;
                int kind = LampAnim.Get(L.Anim, LampAnim.Kind);
                // Frame fills _frame with the ring colours and returns the logo colour for this
                // step.
                _animLogo = _anim.Frame(L.Anim, src, logoBase, (int)Math.Round(br * 255.0), dt, _frame);
                _ring.Paint(_frame);
                _animDrawn = true;
                // The hover caption wins. Otherwise the caption is the mode plus the kind name,
                // with "freando" added for brake, lap and spin while the simulated heat is above
                // 60.
                caption = _hoverLamp != null ? "Prévia · clique para escolher" : ((L.LampOnly ? "Só abajur · " : "Fora do jogo · ") + LampAnim.KindNames[kind] + ((kind == LampAnim.Brake || kind == LampAnim.Lap || kind == LampAnim.Spin) && _anim.Heat > 60 ? " · freando" : ""));
                // -1 tells the code below that the ring is already painted.
                staticColor = -1;
            }
            if (staticColor >= 0)
            {
                _ring.Paint(staticColor);
                _animDrawn = false;
            }
            // Base logo colour: the saved or hovered colour scaled by the logo brightness, or 0
            // when the logo is off.
            int logoColor = L.LogoEnabled ? Scale(_hoverLogo ?? Pack(L.LogoR, L.LogoG, L.LogoB), L.LogoBrightness / 100.0) : 0;
            // A hovered logo colour is shown even while the logo is disabled.
            if (_hoverLogo != null && !L.LogoEnabled) logoColor = _hoverLogo.Value; // prévia da cor escolhida
            // While the animation drives the ring, its logo output replaces the base, unless a
            // logo colour is hovered.
            if (_animDrawn && _hoverLogo == null) logoColor = _animLogo;
            // Game-only mode without the outside-game logo option blanks the logo, except in game
            // view or while hovering.
            if (L.GameOnly && !L.LampOnly && !L.GameOnlyLogo && !_plugin.DiscGameView && _hoverLamp == null && _hoverLogo == null)
                logoColor = 0; // logo só aparece com o freio real ou com a tecla do teste
            // 0 means off and is drawn as a dim grey, so the dots stay visible.
            Brush logoBrush = logoColor == 0 ? Frozen(C(42, 42, 50)) : Rgb(logoColor);
            foreach (Ellipse el in _logoDots) el.Fill = logoBrush;
            _logoText.Foreground = logoBrush;
            _cap.Text = caption;
        }

        /// <summary>
        /// Maps a 0..255 heat index to a colour on the 16-step Heat curve, blending each step with
        /// the next, then scales every channel by bright out of 255.
        /// </summary>
        internal static int HeatColor(int index, int bright)
        {
            // Clamping keeps k within 0..15, so Heat[k] stays in range.
            index = Math.Max(0, Math.Min(255, index)); // 16 patamares com mistura
            // The high nibble picks the step and the low nibble is the fraction; index 40 gives k
            // 2 and f 8.
            int k = index >> 4, f = index & 15;
            int a = Heat[k], b = k < 15 ? Heat[k + 1] : a;
            // For index 40, f2 is 128 and f1 is 127. On the last step f2 is 0, so indexes 240..255
            // use Heat[15] unblended.
            int f2 = k < 15 ? f << 4 : 0, f1 = 255 - f2;
            // Each channel is (a * f1 + b * f2) / 255, then times bright / 255, with integer
            // truncation at each division.
            Func<int, int> mix = s => ((((a >> s) & 0xFF) * f1 + ((b >> s) & 0xFF) * f2) / 255) * bright / 255;
            return mix(16) << 16 | mix(8) << 8 | mix(0);
        }

        private void RefreshLive()
        {
            // Build records both values again, so the rebuild happens once per change.
            if (_seenSync != _plugin.LampSyncVersion || _unitsShown != _plugin.LampUnitCount)
            {
                Build(); // cor, brilho, modo ou quantidade de discos mudaram onde não se olha
                // Redraws at once so the new ring does not wait for the next fast tick.
                RenderPreview();
            }
            RefreshLeds();
            RefreshAnimFw();
            string word = _plugin.ConnectionWord();
            bool up = _plugin.IsConnected;
            // An exact match with this word picks the alert colour; other disconnected states use
            // the secondary text colour.
            bool missing = word == "Não encontrado";
            string port = _plugin.ResolvedPort;
            int units = _plugin.LampUnitCount;
            int conn = _plugin.LampConnectedCount;
            // With several discs the pill counts the connected ones, as in "● 1 de 2 conectados",
            // and appends the resolved port when it is known.
            string pillText = units > 1
                ? "● " + conn + " de " + units + " conectados"
                : "● Conectado";
            _pill.Set(up ? (pillText + (String.IsNullOrEmpty(port) ? "" : " · " + port)) : word, up ? COk : (missing ? CAlert : CText2));
            // The plain status line shows only while disconnected.
            _status.Text = up ? "" : _plugin.SimpleStatus();
            _status.Visibility = up ? Visibility.Collapsed : Visibility.Visible;
            if (_conflict != null)
            {
                // An empty warning hides the line.
                string warn = _plugin.LampConflictWarning();
                _conflict.Text = warn;
                _conflict.Visibility = warn.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            _help.Visibility = up ? Visibility.Collapsed : Visibility.Visible;
            if (_diag != null) _diag.Text = _plugin.GetStatusText();
            // Runs last because RefreshUnits may change EditIndex and return early.
            RefreshUnits();
        }

        /// <summary>Um indicador de conexão por disco, no seletor e num resumo logo abaixo.</summary>
        private void RefreshUnits()
        {
            // Does nothing when only one disc is configured, since LeftColumn then built no
            // selector.
            if (_unitSeg == null || _unitState == null) return;
            int n = _plugin.LampUnitCount;
            int mask = 0;
            // Bit i is set when disc i is connected, so discs 2 and 3 of three give 0b110.
            for (int i = 0; i < n; i++) if (_plugin.LampUnitConnected(i)) mask |= 1 << i;
            if (mask != _unitMask)
            {
                _unitMask = mask;
                int shown = _plugin.EditIndex;
                // When the set changes and the edited disc is not connected, the selection jumps
                // to the first connected disc and returns. The next refresh sees the same mask and
                // draws the badges. With mask 0 the selection stays where it is.
                if (mask != 0 && (mask & (1 << shown)) == 0)
                    for (int i = 0; i < n; i++)
                        if ((mask & (1 << i)) != 0) { _plugin.EditIndex = i; return; }
            }
            // The summary lines and badges are rebuilt on every refresh that gets this far.
            _unitState.Inlines.Clear();
            for (int i = 0; i < n; i++)
            {
                bool up = _plugin.LampUnitConnected(i);
                Brush b = up ? B(COk) : B(CText2);
                _unitSeg.SetBadge(i, "Disco " + (i + 1), b);
                if (i > 0) _unitState.Inlines.Add(new LineBreak());
                string port = _plugin.LampUnitPort(i);
                _unitState.Inlines.Add(new Run("● ") { Foreground = b });
                // The port is appended only when the plugin reports a non-empty one for that disc.
                _unitState.Inlines.Add(new Run("Disco " + (i + 1) + ": " + (up ? "ligado" + (port.Length > 0 ? " · " + port : "") : "desligado")) { Foreground = up ? TxtBr : Txt2Br });
            }
        }

        /// <summary>
        /// Descriptions indexed by kind number, 0 to 6, shown under the kind chips.
        /// </summary>
        private static readonly string[] KindDesc = new[]
        {
            "A cor do abajur, parada, como antes.",
            "Freadas simuladas sem parar, com o mesmo degradê do jogo e do \"Segure para frear\": apagado, laranja, vermelho e esfriando de volta.",
            "Uma sequência de freadas fortes e leves, como numa volta de circuito.",
            "Pontos de luz correm em volta do anel, deixando um rastro que vai da cor da frente até a cor do fim.",
            "Metal em brasa: pontos que acendem e apagam como carvão vivo.",
            "As cores que o aço e o titânio ganham com o calor: palha, dourado, roxo e azul.",
            "A cor do abajur pulsa devagar, como um carro em standby."
        };

        // Curva Heat[16]: do apagado ao laranja e ao vermelho.
        private static readonly int[] Heat = { 0x000000, 0xFF5000, 0xFF4A00, 0xFF4500, 0xFF3F00, 0xFF3900, 0xFF3300, 0xFF2E00, 0xFF2800, 0xFF2200, 0xFF1D00, 0xFF1700, 0xFF1100, 0xFF0B00, 0xFF0600, 0xFF0000 };
    }
}
