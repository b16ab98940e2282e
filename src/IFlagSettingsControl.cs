/*
 * Builds the WPF settings page for an 8x8 LED matrix device: a left column with a large preview
 * matrix, connection status, brightness and test chips, and seven tabbed panes that edit the
 * plugin's settings object S. Each control writes straight into S, then either repaints the
 * preview through RenderPreview or starts a timed test that pushes one screen to the device
 * through the plugin. PreviewState decides what the big matrix shows: a running test until
 * _testUntil while nothing is hovered, otherwise the selected tab's sample screen with any hovered
 * choice applied, otherwise the plugin's live state. Two dispatcher timers started on Loaded drive
 * the page: a 90 ms one repaints the preview and the animated thumbnails, and a 400 ms one ends
 * expired tests and refreshes connection text, unit status and firmware hints. Edits replace only
 * the panel they own, such as the flag style editor, the RPM color picker or the unit list, so
 * sliders keep their focus.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace User.IxteNia
{
    // Pagina do Race Control na janela de configuracao: lado a lado, a matriz ao vivo
    // ao lado de cada opcao.
    //
    // Nada aqui reconstroi a tela inteira: as trocas trocam um pedaco do conteudo e as
    // opcoes que so colorem a tela (cores, brilho) nao tocam no layout.
    public class IFlagSettingsControl : UserControl
    {
        /// <summary>
        /// Every device action goes through this plugin instance: tests, appearance pushes, flag
        /// style changes, unit add, remove and reconnect, and all status strings shown on the page.
        /// </summary>
        readonly IxteNiaPlugin _plugin;
        /// <summary>
        /// Settings object taken from plugin.Settings; every control writes into it directly, and
        /// nothing in this class copies or commits it.
        /// </summary>
        readonly IxteNiaSettings S;

        public Action OnTabsChanged;

        // Indices das abas em _panes, na ordem em que aparecem.
        const int TabExibir = 0;
        const int TabMarcha = 1;
        const int TabBandeiras = 2;
        const int TabSpotter = 3;
        const int TabExtras = 4;
        const int TabParado = 5;
        /// <summary>
        /// FollowTestTab and PreviewState switch on these values; TabExibir and TabAparelhos match
        /// no case and fall to their default branch, which shows the live state.
        /// </summary>
        const int TabAparelhos = 6;

        // Partes da tela: a matriz e o que ela mostra.
        Ui.Led8x8 _big;
        /// <summary>
        /// Caption under the big matrix; RenderPreview rewrites it on every call with the text
        /// PreviewState returns.
        /// </summary>
        TextBlock _cap;
        Ui.Pill _pill;
        TextBlock _status;
        TextBlock _conflict;
        FrameworkElement _help;
        Ui.TabbedPanes _panes;
        /// <summary>
        /// Screen and value of the last started test; PreviewState reads them only while the
        /// current time is before _testUntil.
        /// </summary>
        IFlagScreen _testScreen;
        int _testValue;
        /// <summary>
        /// The _hover fields are non-null only while the mouse is over a tile or swatch; any
        /// non-null one overrides that part of the look and makes PreviewState skip the test
        /// branch.
        /// </summary>
        int? _hoverFont;
        int? _hoverGear;       // cor da marcha sendo escolhida no passe do mouse
        int? _hoverSpot;
        int? _hoverAnim;
        int? _hoverIdle;
        int? _hoverIdleColor;
        WrapPanel _testChips;
        Border _liveBtn;
        Ui.ColorPicker _gearPicker, _spotPicker;
        /// <summary>
        /// Tiles are added in option order, so list index equals the stored option number and the
        /// Pick methods select the tile whose index matches.
        /// </summary>
        readonly List<Ui.Tile> _fontTiles = new List<Ui.Tile>();
        readonly List<Ui.Tile> _animTiles = new List<Ui.Tile>();
        readonly List<Ui.Tile> _idleTiles = new List<Ui.Tile>();
        /// <summary>
        /// Thumbnails paired with the function that renders their current frame; three panes fill
        /// this list and Animate repaints the visible ones on every 90 ms tick.
        /// </summary>
        readonly List<KeyValuePair<Ui.Led8x8, Func<int[]>>> _animatedMinis = new List<KeyValuePair<Ui.Led8x8, Func<int[]>>>();
        DateTime _testUntil = DateTime.MinValue;   // ate quando o teste manda na tela
        /// <summary>
        /// Caption text of the running test, shown with the remaining seconds while the test holds
        /// the screen.
        /// </summary>
        string _testLabel = "";
        /// <summary>
        /// Chips of the test category on screen, including the sweep chip; BuildTests clears it
        /// with the panel, so StartTest, GoLive and RefreshLive reset only chips that are actually
        /// shown.
        /// </summary>
        readonly List<Border> _testChipList = new List<Border>();

        // ---- Abas Rotacao e Bandeiras ----
        // Cada aba mexe em UM pedaco:
        // - Rotacao: o switch da cor por RPM, o degrade e o editor de uma cor mostram, escondem ou trocam;
        // - Bandeiras: a grade das artes liga o enfeite de uma bandeira e o editor da bandeira selecionada se refaz;
        // cor e ponto de troca nunca reconstroem o painel, para o slider continuar sob o dedo.
        static readonly int[] StyleKinds = {
            (int)IFlagKind.Green, (int)IFlagKind.Yellow, (int)IFlagKind.DoubleYellow, (int)IFlagKind.Blue,
            (int)IFlagKind.White, (int)IFlagKind.Red, (int)IFlagKind.Checkered, (int)IFlagKind.Black,
            (int)IFlagKind.BlackOrange, (int)IFlagKind.Meatball, (int)IFlagKind.Repair, (int)IFlagKind.Disqualify,
            (int)IFlagKind.RedYellow, (int)IFlagKind.SafetyCar, (int)IFlagKind.PenultimateLap,
            (int)IFlagKind.Warning, (int)IFlagKind.GreenWhite, (int)IFlagKind.BlueYellow
        };
        /// <summary>
        /// The index chosen here is stored in S.IFlagFlagStyle[kind]; 0 keeps the factory art, and
        /// every other index paints with the color in S.IFlagFlagColor[kind].
        /// </summary>
        static readonly string[] StyleNames = { "Original", "Cor sólida", "Tremulando", "Pulsando", "Piscando" };
        /// <summary>
        /// Position i is both the idle style number and bit i of S.IFlagIdleRotateMask; seven names
        /// give the mask value 127 that PaneParado checks against.
        /// </summary>
        static readonly string[] IdleNames = { "Marca", "Scanner", "Semáforo", "Quadriculada", "Brasa", "Respiração", "Relógio" };
        /// <summary>
        /// Flag kind whose editor is open and which the Bandeiras tab previews; it starts on
        /// Yellow.
        /// </summary>
        int _styleKind = (int)IFlagKind.Yellow;
        readonly List<Ui.Tile> _flagTiles = new List<Ui.Tile>();
        /// <summary>
        /// Time origin handed to IFlagShift.Sweep, so resetting it restarts the RPM ramp from the
        /// bottom.
        /// </summary>
        DateTime _sweepStart = DateTime.UtcNow;
        /// <summary>
        /// True only while the running test is the RPM sweep; StartTest clears it and StartSweep
        /// sets it again after calling StartTest.
        /// </summary>
        bool _sweepTest;
        Panel _rpmBox;              // deslizantes e cores da rotacao, so quando ligado
        Border _rpmStrip;           // previa do degrade
        ContentControl _rpmPickerHost;   // o seletor da cor escolhida
        int _rpmSlot;               // que cor o seletor edita: 0, 1 ou 2
        Panel _unitsPanel;          // lista com um bloco por aparelho
        readonly List<KeyValuePair<IFlagUnit, TextBlock>> _unitStatus = new List<KeyValuePair<IFlagUnit, TextBlock>>();
        bool _portsBuilt;           // as portas so aparecem no texto quando ja foram verificadas
        TextBlock _liveFwHint, _extraFwHint, _idleFwHint;  // o aviso de firmware antigo vive na aba, nao no texto de conexao
        TextBlock _idleBrightInfo;  // qual brilho a tela parada usa agora
        ContentControl _styleEditor;
        Panel _advanced;            // firmware e diagnostico, escondidos por padrao
        TextBlock _fwLine, _fwStatus, _diag;
        Ui.Segmented _testCat;      // a categoria de teste segue a aba escolhida

        /// <summary>
        /// Panes are built before LeftColumn, so _big, _testCat and _testChips are still null while
        /// pane builders run; RenderPreview and FollowTestTab return early on null for that reason.
        /// </summary>
        public IFlagSettingsControl(IxteNiaPlugin plugin)
        {
            _plugin = plugin;
            S = plugin.Settings;

            _pill = new Ui.Pill();
            // Title order must match the Tab constants, because the Changed index and
            // _panes.Selected are compared against them.
            _panes = new Ui.TabbedPanes(new[] { "Exibir", "Marcha", "Bandeiras", "Spotter", "Extras", "Tela parada", "Aparelhos" },
                new UIElement[] { PaneExibir(), PaneMarcha(), PaneBandeiras(), PaneSpotter(), PaneExtras(), PaneParado(), PaneAparelhos() }, null, false);
            _panes.Changed += i =>
            {
                // Ao trocar de aba, mostra o estado atual da tela outra vez.
                RenderPreview();

                // E a categoria do teste acompanha: cada aba se testa nos aparelhos,
                // sem cair na da aba anterior.
                FollowTestTab(i);
            };
            // LeftColumn assigns _help, _status and _conflict here, so RefreshLive can only run
            // after this line.
            Content = Ui.Page(Ui.HeaderBar("Race Control Gen1", _pill), LeftColumn(), _panes);

            // Slow timer: ends expired tests and refreshes connection text, unit status and hints
            // through RefreshLive.
            var slow = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };   // status da porta
            slow.Tick += (s, e) => RefreshLive();
            var fast = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };    // animacao da matriz
            fast.Tick += (s, e) => Animate();
            // The timers start only once the page is loaded and stop when it is unloaded, so a
            // hidden page does no polling; loading again restarts both.
            Loaded += (s, e) =>
            {
                // Ao abrir a janela, mostra o que esta acontecendo agora.
                RefreshLive();
                slow.Start();
                fast.Start();
            };
            Unloaded += (s, e) => { slow.Stop(); fast.Stop(); };
            // Paints the preview and the status pill once during construction so they already hold
            // content before the first timer tick.
            RenderPreview();
            RefreshLive();
        }

        // Mostra qual brilho a tela parada usa agora e em que horario vale o proprio.
        void RefreshIdleBright()
        {
            // Returns until PaneParado has created the text block; RefreshLive calls this every
            // 400 ms so the "Agora" line follows the clock.
            if (_idleBrightInfo == null) return;
            // The choice between own and game brightness is delegated to
            // IFlagController.IdleOwnBrightNow with local time.
            bool own = IFlagController.IdleOwnBrightNow(S, DateTime.Now);
            // Schedule off, or equal start and end hours, reads as the whole day; with From 22 and
            // To 6 the text reads "das 22h às 6h".
            string when = !S.IFlagIdleBrightSchedule || S.IFlagIdleBrightFrom == S.IFlagIdleBrightTo
                ? "o dia todo"
                : "das " + S.IFlagIdleBrightFrom + "h às " + S.IFlagIdleBrightTo + "h";
            _idleBrightInfo.Text = "Brilho do jogo: " + S.IFlagBrightness + "%   ·   Brilho próprio: " + S.IFlagIdleBrightness + "% (" + when + ")\nAgora a tela parada usa "
                + (own ? "o brilho próprio (" + S.IFlagIdleBrightness + "%)" : "o brilho do jogo (" + S.IFlagBrightness + "%)") + ".";
        }

        UIElement LeftColumn()
        {
            var stack = new StackPanel();
            // The large preview matrix, 268 px wide; RenderPreview paints it.
            _big = new Ui.Led8x8(268);
            stack.Children.Add(_big);
            _cap = Ui.Text("", 12);
            _cap.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(_cap);
            _status = Ui.Text("", 11.5);
            _status.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(_status);

            // Avisa ANTES de marcar: com os dois plugins ligados, os dois mandam no mesmo aparelho.
            _conflict = Ui.Text("", 11.5);
            _conflict.TextWrapping = TextWrapping.Wrap;
            _conflict.Foreground = IxteNiaSettingsControl.AccBr;
            _conflict.Margin = new Thickness(0, 6, 0, 0);
            _conflict.Visibility = Visibility.Collapsed;
            stack.Children.Add(_conflict);

            // So aparece quando nao ha conexao.
            var help = IxteNiaSettingsControl.FlatButton("Procurar o Race Control", () => { _plugin.ReconnectIFlag(); RefreshLive(); });
            help.HorizontalAlignment = HorizontalAlignment.Left;
            help.Margin = new Thickness(0, 8, 0, 0);
            _help = help;
            stack.Children.Add(help);
            var bright = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            bright.Children.Add(Ui.Label("Brilho", 0));
            // Brightness 10–100; moving it stores the value and repaints the preview, which uses
            // _plugin.IFlagPreviewBrightness.
            bright.Children.Add(Ui.Bar(10, 100, S.IFlagBrightness, v => ((int)v) + "%", v => { S.IFlagBrightness = (int)v; RenderPreview(); }));
            stack.Children.Add(bright);
            stack.Children.Add(Ui.Label("Testar no aparelho", 16));

            // Segment order 0 to 3 matches the cases of BuildTests and the mapping in
            // FollowTestTab.
            var testCat = new Ui.Segmented(new[] { "Marcha", "Bandeira", "Spotter", "Extras" }, 0, cat => BuildTests(cat));
            _testCat = testCat;
            stack.Children.Add(testCat);
            _testChips = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            stack.Children.Add(_testChips);
            // Fills the chips for category 0, matching the segmented control's initial selection.
            BuildTests(0);
            // The live chip starts lit because no test is running when the page opens.
            _liveBtn = IxteNiaSettingsControl.Chip("● Ao vivo", true, GoLive);
            _liveBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            ((TextBlock)_liveBtn.Child).HorizontalAlignment = HorizontalAlignment.Center;
            _liveBtn.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(_liveBtn);
            return stack;
        }

        // A aba ESCOLHIDA manda na categoria do teste: cada aba mostra o que ela
        // edita, em vez de deixar de pé o teste da aba anterior. A seleção é comparada
        // com a atual para não desfazer um teste que a pessoa começou de propósito.
        void FollowTestTab(int pane)
        {
            if (_testCat == null) return;
            int category;
            // Only the four tabs with a test category change it; Exibir, Tela parada and Aparelhos
            // return and keep the current chips.
            switch (pane)
            {
                case TabMarcha: category = 0; break;
                case TabBandeiras: category = 1; break;
                case TabSpotter: category = 2; break;
                case TabExtras: category = 3; break;
                default: return;
            }
            if (_testCat.Selected == category) return;
            _testCat.Select(category);
            BuildTests(category);
        }

        void BuildTests(int category)
        {
            // Clears the visual chips and _testChipList together, so later resets touch only chips
            // that are on screen.
            _testChips.Children.Clear();
            _testChipList.Clear();
            switch (category)
            {
                case 0:
                    // Gear values: 0 is described as N, 100 as R and other numbers as the gear
                    // itself, as Describe shows.
                    AddTest("N", IFlagScreen.Gear, 0, null);
                    for (int g = 1; g <= 8; g++) AddTest(g.ToString(), IFlagScreen.Gear, g, null);
                    AddTest("R", IFlagScreen.Gear, 100, null);
                    // Marcha de dois digitos, que tem desenho proprio.
                    AddTest("12", IFlagScreen.Gear, 12, "marcha 12");
                    AddSweepTest();
                    break;
                case 1:
                    AddTest("Verde", IFlagScreen.Flag, (int)IFlagKind.Green, null);
                    AddTest("Amarela", IFlagScreen.Flag, (int)IFlagKind.Yellow, null);
                    AddTest("Azul", IFlagScreen.Flag, (int)IFlagKind.Blue, null);
                    AddTest("Branca", IFlagScreen.Flag, (int)IFlagKind.White, null);
                    AddTest("Vermelha", IFlagScreen.Flag, (int)IFlagKind.Red, null);
                    AddTest("Quadriculada", IFlagScreen.Flag, (int)IFlagKind.Checkered, null);
                    AddTest("Preta", IFlagScreen.Flag, (int)IFlagKind.Black, null);
                    AddTest("Detritos", IFlagScreen.Flag, (int)IFlagKind.RedYellow, null);
                    AddTest("Agitada dupla", IFlagScreen.Flag, (int)IFlagKind.DoubleYellow, null);
                    AddTest("Safety car", IFlagScreen.Flag, (int)IFlagKind.SafetyCar, null);
                    AddTest("Penúltima volta", IFlagScreen.Flag, (int)IFlagKind.PenultimateLap, null);
                    break;
                case 2:
                    // Describe reads the low four bits as the side: 33 & 0xF = 1 left, 34 gives 2
                    // right, 35 gives 3 both sides.
                    AddTest("←", IFlagScreen.Spotter, 33, "spotter à esquerda");
                    AddTest("→", IFlagScreen.Spotter, 34, "spotter à direita");
                    AddTest("↔", IFlagScreen.Spotter, 35, "spotter dos dois lados");
                    break;
                default:
                    // Pit value 60 has bit 128 clear, read as the limiter at 60; 192 has bit 128
                    // set, so Describe reads it as over the limit with 192 & 127 = 64.
                    AddTest("Pit limiter", IFlagScreen.Pit, 60, "pit limiter a 60");
                    AddTest("Pit acima", IFlagScreen.Pit, 192, "acima do limite do pit");
                    // Fuel value 2 is the number of laps left, shown as "2 voltas" by Describe.
                    AddTest("Combustível", IFlagScreen.Fuel, 2, "pouco combustível (2 voltas)");
                    AddTest("Melhor volta", IFlagScreen.BestLap, 0, "melhor volta");
                    AddTest("Largada", IFlagScreen.Start, 0, "largada");
                    AddTest("Arco-íris", IFlagScreen.Test, 4, "arco-íris");
                    break;
            }
        }

        // "Subir o giro" nao tem um valor so: roda a varredura da rotacao.
        void AddSweepTest()
        {
            // The chip variable is declared first so the click lambda can capture it; the chip is
            // lit after StartSweep because StartTest inside it turns every test chip off.
            Border chip = null; chip = IxteNiaSettingsControl.Chip("Subir o giro", false, () =>
            {
                StartSweep();
                IxteNiaSettingsControl.SetChip(chip, true);
            });
            chip.Margin = new Thickness(0, 0, 6, 6);
            chip.Padding = new Thickness(10, 4, 10, 5);
            _testChipList.Add(chip);
            _testChips.Children.Add(chip);
        }

        void AddTest(string label, IFlagScreen screen, int value, string caption)
        {
            // Same pattern as the sweep chip: StartTest switches all chips off, then this chip
            // alone is switched on.
            Border chip = null; chip = IxteNiaSettingsControl.Chip(label, false, () =>
            {
                // A null caption falls back to Describe: gear 3 becomes "marcha 3", the Yellow
                // flag becomes "bandeira amarela".
                StartTest(screen, value, caption ?? Describe(new IFlagState(screen, value)));
                IxteNiaSettingsControl.SetChip(chip, true);
            });
            chip.Margin = new Thickness(0, 0, 6, 6);
            chip.Padding = new Thickness(10, 4, 10, 5);
            _testChipList.Add(chip);
            _testChips.Children.Add(chip);
        }

        void StartTest(IFlagScreen screen, int value, string caption)
        {
            _sweepTest = false;   // qualquer outro teste desliga a subida do giro
            _testScreen = screen; _testValue = value; _testLabel = caption;
            // Hold time comes from settings; NaN, infinity or zero and below fall back to 8 s, and
            // Math.Max gives a 1 s floor, so 0.3 becomes 1 s.
            double hold = S.IFlagTestHoldSeconds;
            if (double.IsNaN(hold) || double.IsInfinity(hold) || hold <= 0) hold = 8;
            _testUntil = DateTime.UtcNow.AddSeconds(Math.Max(1, hold));
            // Turns the live chip and every test chip off; the caller then lights its own chip.
            IxteNiaSettingsControl.SetChip(_liveBtn, false);
            foreach (var b in _testChipList) IxteNiaSettingsControl.SetChip(b, false);
            // The preview is repainted before the device call, and exceptions from IFlagSendTest
            // are swallowed, so the preview and countdown still show the test if sending fails.
            RenderPreview();
            // So tira a placa do modo ao vivo e segura a tela; o plugin redesenha sozinho.
            try { _plugin.IFlagSendTest(screen, value); } catch { }
        }

        void GoLive()
        {
            _sweepTest = false;
            // MinValue makes the test branch in PreviewState false and makes RefreshLive's expiry
            // check skip.
            _testUntil = DateTime.MinValue;
            // The plugin is told to stop the test, and the preview returns to the tab or live
            // state in the repaint below.
            _plugin.IFlagStopTest();
            IxteNiaSettingsControl.SetChip(_liveBtn, true);
            foreach (var b in _testChipList) IxteNiaSettingsControl.SetChip(b, false);
            RenderPreview();
        }

        // ---- Exibir ----
        UIElement PaneExibir()
        {
            var stack = new StackPanel();
            // These switches only store the flag; they start no test and do not repaint.
            stack.Children.Add(Ui.SwitchRow("Bandeiras de pista", "Amarela, azul, vermelha, quadriculada…", S.IFlagFlagsEnabled, v => S.IFlagFlagsEnabled = v));
            stack.Children.Add(Ui.SwitchRow("Marcha", "N, 1–99, R. Some quando há bandeira urgente.", S.IFlagGearEnabled, v => S.IFlagGearEnabled = v));
            stack.Children.Add(Ui.SwitchRow("Spotter", "Carro ao lado. Tem prioridade sobre tudo.", S.IFlagSpotterEnabled, v => S.IFlagSpotterEnabled = v));
            stack.Children.Add(Ui.SwitchRow("Bandeira verde", "Só aparece quando não há marcha.", S.IFlagShowGreen, v => S.IFlagShowGreen = v));
            var why = new Border { Background = Ui.Frozen(Ui.CWell), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 14, 0, 0), Child = Ui.Text("Prioridade: spotter → bandeira urgente → penúltima volta → pit limiter → melhor volta → combustível → marcha → bandeira verde", 12) };
            ((TextBlock)why.Child).TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(why);
            return stack;
        }

        // Pit limiter, combustivel, melhor volta e bandeiras extras.
        UIElement PaneExtras()
        {
            var stack = new StackPanel();
            stack.Children.Add(Ui.SwitchRow("Pit limiter", "Com o limitador ligado, mostra a velocidade do carro em azul pulsando.", S.IFlagPitLimiter, v =>
            {
                S.IFlagPitLimiter = v;
                if (v) StartTest(IFlagScreen.Pit, 60, "pit limiter");   // sem isso nao da para ver sem esperar
            }));
            stack.Children.Add(Ui.SwitchRow("Avisar acima do limite", "Passou do limite do pit (multa): o número fica vermelho piscando.", S.IFlagPitWarnOver, v =>
            {
                S.IFlagPitWarnOver = v;
                // Value 192 sets bit 128, the over-limit form of the pit screen.
                if (v) StartTest(IFlagScreen.Pit, 192, "acima do limite do pit");
            }));

            stack.Children.Add(Ui.Group("Limite do pit", new Ui.Segmented(new[] { "Da pista", "Sempre o fixo" },
                S.IFlagPitLimitAuto ? 0 : 1, i => S.IFlagPitLimitAuto = i == 0),
                "\"Da pista\" usa o limite que o iRacing informa; nos outros jogos vale o fixo abaixo."));
            // Range 30–120 km/h; the stored value is rounded to a multiple of 5, so 47 becomes 45
            // and 48 becomes 50.
            stack.Children.Add(Ui.Group("Limite fixo", Ui.Bar(30, 120, S.IFlagPitLimitKmh, v => ((int)v) + " km/h", v => S.IFlagPitLimitKmh = (int)Math.Round(v / 5.0) * 5), null));

            // Usa o combustivel calculado que o SimHub ja faz.
            stack.Children.Add(Ui.SwitchRow("Alerta de combustível", "A bomba e as voltas que sobram, sem tomar o lugar da marcha o tempo todo.", S.IFlagFuelAlert, v =>
            {
                S.IFlagFuelAlert = v;
                if (v) StartTest(IFlagScreen.Fuel, 2, "pouco combustível");
            }));
            // Range 1–5 laps, truncated to an int; the label uses the singular only for 1.
            stack.Children.Add(Ui.Group("Avisar abaixo de", Ui.Bar(1, 5, S.IFlagFuelLaps, v => ((int)v) + ((int)v == 1 ? " volta" : " voltas"), v => S.IFlagFuelLaps = (int)v), "Usa a estimativa de combustível do SimHub."));

            // O valor guardado de cada opcao, na ordem em que aparecem na barra.
            int[] fuelModes = { 0, 3, 1, 2 };
            // An unknown stored mode gives IndexOf −1, which Math.Max turns into the first option;
            // stored mode 3 shows as "2x por volta".
            int fuelSel = Math.Max(0, Array.IndexOf(fuelModes, S.IFlagFuelMode));
            stack.Children.Add(Ui.Group("Quando mostrar", new Ui.Segmented(
                new[] { "Uma vez por volta", "2x por volta", "A cada 6 s", "O tempo todo" },
                fuelSel, i => S.IFlagFuelMode = fuelModes[i]),
                "Por volta: 2 s ao cruzar a linha de chegada (e no meio da volta, no 2x). A cada 6 s: 1,5 s aceso, 4,5 s a marcha."));

            stack.Children.Add(Ui.SwitchRow("Melhor volta", "Anéis roxos por 3 s quando você bate o seu recorde.", S.IFlagBestLap, v =>
            {
                S.IFlagBestLap = v;
                if (v) StartTest(IFlagScreen.BestLap, 0, "melhor volta");   // sem isso so aparece depois de uma volta nova
            }));

            stack.Children.Add(Ui.SwitchRow("Bandeiras extras", "Amarela agitada dupla, safety car (SC) e aviso de penúltima volta.", S.IFlagExtraFlags, v =>
            {
                S.IFlagExtraFlags = v;
                // Turning the extras on shows the safety car flag on the device at once.
                if (v) StartTest(IFlagScreen.Flag, (int)IFlagKind.SafetyCar, "safety car");
            }));
            // RefreshLive shows this hint whenever the plugin reports IFlagNeedsLiveFirmware.
            _extraFwHint = IxteNiaSettingsControl.Hint("O Race Control conectado está com firmware antigo: atualize na aba Geral para ver os extras na placa.");
            _extraFwHint.Foreground = IxteNiaSettingsControl.AccBr;
            _extraFwHint.Visibility = Visibility.Collapsed;
            stack.Children.Add(_extraFwHint);
            return stack;
        }

        UIElement PaneMarcha()
        {
            var stack = new StackPanel();

            // As fontes: uma prévia de cada, com o nome em baixo. Passando o mouse a
            // prévia grande mostra a marcha 4 nela; clicando, a escolha vale.
            var row = new WrapPanel();
            // The loop index is the IFlagFontStyle value, so tile index, stored S.IFlagFont and
            // font number stay the same.
            for (int font = 0; font < GearFonts.Count; font++)
            {
                var tag = font;
                var mini = new Ui.Led8x8(58);
                // Thumbnails render gear 3 at full brightness with the current look but this
                // tile's font; RefreshFontMinis repaints them when the gear color changes.
                mini.Paint(IFlagArt.Render(new IFlagState(IFlagScreen.Gear, 3), 255, LookWith(font)));
                var tile = new Ui.Tile(mini, GearFonts.Names[font], () => PickFont(tag),
                    on => { _hoverFont = on ? (int?)tag : null; RenderPreview(); }, 100);
                tile.IsOn = S.IFlagFont == font;
                _fontTiles.Add(tile);
                row.Children.Add(tile);
            }
            stack.Children.Add(Ui.Group("Fonte", row, "Passe o mouse para ver na prévia, clique para escolher. Marcha de 2 dígitos (10+) tem desenho próprio."));

            // The initial color packs the three stored channel settings into one 24-bit value.
            _gearPicker = new Ui.ColorPicker(new[] { 0xDCEBFF, 0xFFFFFF, 0xFFCC00, 0xFF3C00, 0xFF0000, 0x007800, 0x008CFF, 0xB400FF }, Ui.Pack(S.IFlagGearR, S.IFlagGearG, S.IFlagGearB),
                c => { _hoverGear = c; RenderPreview(); },          // passar o mouse pinta a previa
                c =>
                {
                    // Unpacks 24-bit RGB into the three settings: 0xFFCC00 gives R 255, G 204, B
                    // 0.
                    S.IFlagGearR = (c >> 16) & 0xFF; S.IFlagGearG = (c >> 8) & 0xFF; S.IFlagGearB = c & 0xFF;
                    // The font thumbnails are repainted because they are drawn with the gear
                    // color.
                    RefreshFontMinis(); ApplyLook(IFlagScreen.Gear, 4, "marcha 4");
                });
            stack.Children.Add(Ui.Group("Cor dos números", _gearPicker, "N fica sempre verde e R sempre vermelho."));
            stack.Children.Add(Ui.Label("Rotação", 18));
            stack.Children.Add(Ui.SwitchRow("Cores pela rotação", "Os números mudam de cor conforme o giro sobe: degradê de 3 cores até o ponto de troca.", S.IFlagRpmColors,
                v =>
                {
                    S.IFlagRpmColors = v;
                    // The handler reads _rpmBox when clicked, after it has been built below.
                    _rpmBox.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
                    StartSweep();   // ligar e ja mostrar o efeito, sem ir dirigir
                }));

            // Tudo da cor pela rotacao, junto e escondido enquanto o switch esta desligado.
            _rpmBox = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            // Initial visibility follows the saved switch; the handler above keeps it in sync
            // afterward.
            _rpmBox.Visibility = S.IFlagRpmColors ? Visibility.Visible : Visibility.Collapsed;
            _rpmStrip = new Border { Height = 16, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 4, 0, 10) };
            _rpmBox.Children.Add(_rpmStrip);

            var presets = new WrapPanel();
            AddRpmPreset(presets, "Clássico", 0x00C800, 0xFFC800, 0xFF0000);
            AddRpmPreset(presets, "Gelo → fogo", 0x00A0FF, 0xB400FF, 0xFF2000);
            AddRpmPreset(presets, "Néon", 0x00FFD0, 0xFF00C8, 0xFFFFFF);
            AddRpmPreset(presets, "Pôr do sol", 0xFFCC00, 0xFF6A00, 0xFF0040);
            AddRpmPreset(presets, "Matrix", 0x004800, 0x00D000, 0xC8FFC8);
            AddRpmPreset(presets, "Viatura", 0x0050FF, 0xFFFFFF, 0xFF0000);
            AddRpmPreset(presets, "Brasa", 0x780000, 0xFF3C00, 0xFFCC00);
            _rpmBox.Children.Add(Ui.Group("Degradês prontos", presets, null));

            // Uma cor de cada vez: as bolinhas sozinhas nao dizem qual e qual.
            _rpmPickerHost = new ContentControl();
            // The selected segment becomes _rpmSlot, and the picker is rebuilt for that color.
            var segs = new Ui.Segmented(new[] { "Cor 1 · giro baixo", "Cor 2 · meio", "Cor 3 · troca" }, 0,
                i => { _rpmSlot = i; BuildRpmPicker(); });
            var pickBox = new StackPanel();
            pickBox.Children.Add(segs);
            _rpmPickerHost.Margin = new Thickness(0, 10, 0, 0);
            pickBox.Children.Add(_rpmPickerHost);
            _rpmBox.Children.Add(Ui.Group("Ajustar uma cor", pickBox, null));
            // Builds the picker for slot 0, matching the segmented control's initial selection.
            BuildRpmPicker();
            // Range 30–90 percent; each change stores the value and replays the sweep so the new
            // start point shows.
            _rpmBox.Children.Add(Ui.Group("Começa a mudar em", Ui.Bar(30, 90, S.IFlagRpmStart, v => ((int)v) + "% do giro", v => { S.IFlagRpmStart = (int)v; StartSweep(); }), "Abaixo disso os números ficam na cor 1."));
            stack.Children.Add(_rpmBox);

            // O ponto de troca fica FORA do switch: ele tambem e o limite do piscar
            // da marcha, que vale mesmo com o resto desligado.
            stack.Children.Add(Ui.Group("Ponto de troca", Ui.Bar(80, 100, S.IFlagShiftPoint, v => ((int)v) + "% da linha vermelha", v => { S.IFlagShiftPoint = (int)v; StartSweep(); }), "É onde entra a cor 3 e onde a marcha pisca. Cada carro usa a linha vermelha da marcha atual."));
            // Each toggle replays the sweep so the blink can be seen on the preview and the
            // device.
            stack.Children.Add(Ui.SwitchRow("Piscar no ponto de troca", "A marcha pisca rápido quando o giro chega no ponto de troca: hora de subir.", S.IFlagShiftBlink, v => { S.IFlagShiftBlink = v; StartSweep(); }));

            var sweep = IxteNiaSettingsControl.FlatButton("Subir o giro no aparelho", StartSweep);
            sweep.HorizontalAlignment = HorizontalAlignment.Left;
            sweep.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(sweep);
            // RefreshLive shows this hint only while IFlagShift.Active(S) is true and the plugin
            // reports that live firmware is needed.
            _liveFwHint = IxteNiaSettingsControl.Hint("O Race Control conectado está com firmware antigo: atualize na aba Geral para a placa mostrar as cores e o piscar (a prévia já mostra).");
            _liveFwHint.Foreground = IxteNiaSettingsControl.AccBr;
            _liveFwHint.Visibility = Visibility.Collapsed;
            stack.Children.Add(_liveFwHint);
            // Paints the strip with the saved colors now that _rpmStrip exists.
            RefreshRpmStrip();
            return stack;
        }

        // Um degrade pronto.
        void AddRpmPreset(WrapPanel host, string name, int c1, int c2, int c3)
        {
            // The preview strip uses the same frozen three-stop gradient as the main strip.
            var strip = new Border { Width = 74, Height = 14, CornerRadius = new CornerRadius(7), Background = Gradient(c1, c2, c3) };
            var label = Ui.Text(name, 11);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.Margin = new Thickness(0, 3, 0, 0);
            var content = new StackPanel();
            content.Children.Add(strip);
            content.Children.Add(label);
            var chip = new Border
            {
                Child = content,
                Padding = new Thickness(6), Margin = new Thickness(0, 0, 6, 6),
                CornerRadius = new CornerRadius(8),
                Background = Ui.Frozen(Ui.CWell),
                Cursor = Cursors.Hand,
                ToolTip = name
            };
            // A click writes all three colors, rebuilds the picker so it shows the new color of
            // the current slot, and replays the sweep.
            chip.MouseLeftButtonUp += (s, e) =>
            {
                S.IFlagRpmColor1 = c1; S.IFlagRpmColor2 = c2; S.IFlagRpmColor3 = c3;
                BuildRpmPicker();
                StartSweep();
            };
            host.Children.Add(chip);
        }

        // O seletor da cor escolhida.
        void BuildRpmPicker()
        {
            // Returns until the host exists, because the strip and picker are created in
            // PaneMarcha.
            if (_rpmPickerHost == null) return;
            // Slot 0, 1 or 2 selects which of the three saved colors the picker starts on.
            int cur = _rpmSlot == 0 ? S.IFlagRpmColor1 : _rpmSlot == 1 ? S.IFlagRpmColor2 : S.IFlagRpmColor3;
            _rpmPickerHost.Content = new Ui.ColorPicker(new[] { 0x00C800, 0x00A0FF, 0xFFC800, 0xFF6A00, 0xFF0000, 0xB400FF, 0xFF00C8, 0xFFFFFF }, cur,
                c => RenderPreview(),   // passar o mouse pinta a previa
                c =>
                {
                    // The commit writes only the slot being edited; StartSweep then repaints the
                    // strip and replays the ramp.
                    if (_rpmSlot == 0) S.IFlagRpmColor1 = c;
                    else if (_rpmSlot == 1) S.IFlagRpmColor2 = c;
                    else S.IFlagRpmColor3 = c;
                    StartSweep();
                });
            RefreshRpmStrip();
        }

        void RefreshRpmStrip()
        {
            if (_rpmStrip != null) _rpmStrip.Background = Gradient(S.IFlagRpmColor1, S.IFlagRpmColor2, S.IFlagRpmColor3);
        }

        static Brush Gradient(int c1, int c2, int c3)
        {
            // Stops at 0, 0.5 and 1 with angle 0 spread the colors left to right; freezing makes
            // the brush immutable so it can be shared.
            var brush = new LinearGradientBrush(
                new GradientStopCollection { new GradientStop(ToColor(c1), 0), new GradientStop(ToColor(c2), 0.5), new GradientStop(ToColor(c3), 1) }, 0);
            brush.Freeze();
            return brush;
        }
        /// <summary>
        /// Byte casts keep the low 8 bits of each shift: 0xFF6A00 gives R 0xFF, G 0x6A, B 0x00.
        /// </summary>
        static Color ToColor(int c) => Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c);

        // Mostra o degrade inteiro na tela do aparelho, sem depender de estar dirigindo.
        void StartSweep()
        {
            RefreshRpmStrip();
            // Resetting the origin restarts the preview ramp from the bottom.
            _sweepStart = DateTime.UtcNow;
            // StartTest clears _sweepTest, so the flag is set again only after this call.
            StartTest(IFlagScreen.Gear, 4, "giro subindo até o corte");
            _sweepTest = true;
            // The device runs its own sweep; exceptions from the plugin are swallowed as in
            // StartTest.
            try { _plugin.IFlagSendRpmSweep(); } catch { }
        }

        // ---- Spotter ----
        UIElement PaneSpotter()
        {
            var stack = new StackPanel();

            // The array index is the IFlagSpotterAnim value stored in S.IFlagSpotterAnim.
            string[] anims = { "Fixa", "Piscante", "Pulso", "Varredura", "Avanço", "Radar", "Colchete" };
            var animRow = new WrapPanel();
            for (int i = 0; i < anims.Length; i++)
            {
                var tag = i;
                var mini = new Ui.Led8x8(58);
                // The frame function captures tag and calls LookWith on each repaint, so color
                // changes and animation frames show in the thumbnail.
                _animatedMinis.Add(new KeyValuePair<Ui.Led8x8, Func<int[]>>(mini, () => IFlagArt.Render(new IFlagState(IFlagScreen.Spotter, 34), 255, LookWith(anim: tag))));
                mini.Paint(IFlagArt.Render(new IFlagState(IFlagScreen.Spotter, 34), 255, LookWith(anim: tag)));
                var tile = new Ui.Tile(mini, anims[i], () => PickAnim(tag),
                    on => { _hoverAnim = on ? (int?)tag : null; RenderPreview(); }, 100);
                // The tile for the saved animation starts selected.
                tile.IsOn = S.IFlagSpotterAnim == i;
                _animTiles.Add(tile);
                animRow.Children.Add(tile);
            }
            stack.Children.Add(Ui.Group("Animação", animRow, null));

            _spotPicker = new Ui.ColorPicker(new[] { 0xFF8C00, 0xFF0000, 0xFFCC00, 0x007800, 0x008CFF, 0xFFFFFF }, Ui.Pack(S.IFlagSpotterR, S.IFlagSpotterG, S.IFlagSpotterB),
                c => { _hoverSpot = c; RenderPreview(); },          // passar o mouse pinta a previa
                c => { S.IFlagSpotterR = (c >> 16) & 0xFF; S.IFlagSpotterG = (c >> 8) & 0xFF; S.IFlagSpotterB = c & 0xFF; ApplyLook(IFlagScreen.Spotter, 34, "spotter à direita"); });
            stack.Children.Add(Ui.Group("Cor", _spotPicker, "Quanto mais perto o carro, mais forte a cor."));
            return stack;
        }

        // ---- Bandeiras ----
        UIElement PaneBandeiras()
        {
            var stack = new StackPanel();

            // Uma arte por bandeira; clicar abre o editor dela e testa na placa.
            var grid = new WrapPanel();
            // One tile per entry of StyleKinds; Tag stores the kind so PickStyleKind can select
            // the tile by comparing it.
            foreach (int k in StyleKinds)
            {
                var kind = k;
                var mini = new Ui.Led8x8(52);
                // Guardado, para o loop do Animate repintar as que pulsam ou tremem.
                Func<int[]> frame = () => IFlagArt.Render(new IFlagState(IFlagScreen.Flag, kind), 255, Look());
                _animatedMinis.Add(new KeyValuePair<Ui.Led8x8, Func<int[]>>(mini, frame));
                mini.Paint(frame());
                // This tile is given no hover handler, so flag tiles do not override the preview
                // look.
                var tile = new Ui.Tile(mini, ShortFlagName(kind), () => PickStyleKind(kind), null, 88);
                tile.IsOn = kind == _styleKind;
                tile.Tag = kind;
                _flagTiles.Add(tile);
                grid.Children.Add(tile);
            }
            stack.Children.Add(Ui.Group("Escolha a bandeira", grid, "Cada bandeira pode ficar com a arte original ou com a sua cor e o seu efeito."));

            // Host whose content BuildStyleEditor replaces for the selected kind; the first build
            // is for Yellow.
            _styleEditor = new ContentControl();
            stack.Children.Add(_styleEditor);
            BuildStyleEditor();

            // Volta todas as bandeiras para a arte de fabrica.
            var reset = IxteNiaSettingsControl.FlatButton("Voltar todas ao original", () =>
            {
                // BuildStyleEditor already ran EnsureStyleArrays, so the array exists when the
                // button is clicked; kinds already at 0 are skipped, so the plugin is told only
                // about changed ones.
                for (int i = 0; i < S.IFlagFlagStyle.Length; i++)
                {
                    if (S.IFlagFlagStyle[i] == 0) continue;
                    S.IFlagFlagStyle[i] = 0;
                    _plugin.IFlagApplyFlagStyle(i);
                }
                BuildStyleEditor();
                // Re-tests the kind open in the editor so its factory art shows at once.
                StartTest(IFlagScreen.Flag, _styleKind, FlagName(_styleKind));
            });
            reset.HorizontalAlignment = HorizontalAlignment.Left;
            reset.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(reset);
            return stack;
        }

        void PickStyleKind(int kind)
        {
            _styleKind = kind;
            // Tag holds the kind as a boxed int, so the cast compares it with the picked kind.
            foreach (var t in _flagTiles) t.IsOn = (int)t.Tag == kind;
            BuildStyleEditor();
            StartTest(IFlagScreen.Flag, kind, FlagName(kind));
        }

        void EnsureStyleArrays()
        {
            // Grows each array to 19 entries and keeps the saved ones: 12 saved entries become 19,
            // with the last 7 set to 0; longer arrays stay as they are.
            if (S.IFlagFlagStyle == null || S.IFlagFlagStyle.Length < 19)
            {
                var fs = new int[19];
                if (S.IFlagFlagStyle != null) Array.Copy(S.IFlagFlagStyle, fs, Math.Min(19, S.IFlagFlagStyle.Length));
                S.IFlagFlagStyle = fs;
            }
            if (S.IFlagFlagColor == null || S.IFlagFlagColor.Length < 19)
            {
                var fc = new int[19];
                if (S.IFlagFlagColor != null) Array.Copy(S.IFlagFlagColor, fc, Math.Min(19, S.IFlagFlagColor.Length));
                S.IFlagFlagColor = fc;
            }
        }

        void BuildStyleEditor()
        {
            // Returns until PaneBandeiras has created the host.
            if (_styleEditor == null) return;
            EnsureStyleArrays();
            int kind = _styleKind;
            var box = new StackPanel();
            // Capitalizes the first letter of the long name: "bandeira amarela" becomes "Bandeira
            // amarela".
            var title = Ui.Text(char.ToUpper(FlagName(kind)[0]) + FlagName(kind).Substring(1), 13);
            title.FontWeight = System.Windows.FontWeights.SemiBold;
            title.Margin = new Thickness(0, 6, 0, 6);
            box.Children.Add(title);
            box.Children.Add(Ui.Group("Efeito", new Ui.Segmented(StyleNames, S.IFlagFlagStyle[kind], i =>
            {
                // Leaving Original with no color saved (0 counts as unset) seeds the flag's
                // default color, so the effect is not painted with 0.
                if (i != 0 && S.IFlagFlagStyle[kind] == 0 && S.IFlagFlagColor[kind] == 0)
                    S.IFlagFlagColor[kind] = DefaultFlagColor(kind);
                S.IFlagFlagStyle[kind] = i;
                ApplyFlagStyle(kind);
                // The editor is rebuilt so the color picker appears or disappears with the style.
                BuildStyleEditor();
            }), "Original usa o desenho de fábrica. Os outros pintam a tela toda com a cor abaixo."));
            // The color picker exists only for styled flags.
            if (S.IFlagFlagStyle[kind] != 0)
            {
                // A color of 0 is treated as unset and shown as the default.
                int cur = S.IFlagFlagColor[kind] != 0 ? S.IFlagFlagColor[kind] : DefaultFlagColor(kind);
                // The first swatch is always the flag's own default color.
                var picker = new Ui.ColorPicker(new[] { DefaultFlagColor(kind), 0xFFBE00, 0x007800, 0x0046DC, 0xFF0000, 0xFF5A00, 0xAA00FF, 0xEBF0FF }, cur,
                    c => RenderPreview(),
                    c =>
                    {
                        S.IFlagFlagColor[kind] = c;
                        ApplyFlagStyle(kind);
                    });
                box.Children.Add(Ui.Group("Cor", picker, null));
            }
            _styleEditor.Content = box;
        }

        void ApplyFlagStyle(int kind)
        {
            // Pushes the style of this one kind to the plugin, then tests it on the device.
            _plugin.IFlagApplyFlagStyle(kind);
            // So a tela de teste volta; alterar uma cor ja nao muda a aba aberta.
            StartTest(IFlagScreen.Flag, kind, FlagName(kind));
        }

        // A cor de fabrica de cada bandeira, derivada da arte.
        static int DefaultFlagColor(int kind)
        {
            // Kinds are grouped by color family; White, Checkered, Disqualify and PenultimateLap
            // fall to the default.
            switch ((IFlagKind)kind)
            {
                case IFlagKind.Green: case IFlagKind.GreenWhite: return 0x007800;
                case IFlagKind.Yellow: case IFlagKind.DoubleYellow: case IFlagKind.Warning: case IFlagKind.SafetyCar: return 0xFFBE00;
                case IFlagKind.Blue: case IFlagKind.BlueYellow: return 0x0046DC;
                case IFlagKind.Red: case IFlagKind.RedYellow: return 0xFF0000;
                case IFlagKind.Black: case IFlagKind.BlackOrange: case IFlagKind.Meatball: case IFlagKind.Repair: return 0xFF5A00;
                default: return 0xEBF0FF;
            }
        }

        static string ShortFlagName(int kind)
        {
            // Short labels for the tile grid; FlagName supplies the longer text for captions and
            // the editor title.
            switch ((IFlagKind)kind)
            {
                case IFlagKind.Green: return "Verde";
                case IFlagKind.Yellow: return "Amarela";
                case IFlagKind.DoubleYellow: return "Agitada dupla";
                case IFlagKind.Blue: return "Azul";
                case IFlagKind.White: return "Branca";
                case IFlagKind.Red: return "Vermelha";
                case IFlagKind.Checkered: return "Quadriculada";
                case IFlagKind.Black: return "Preta";
                case IFlagKind.BlackOrange: return "Preta/laranja";
                case IFlagKind.Meatball: return "Meatball";
                case IFlagKind.Repair: return "Reparo";
                case IFlagKind.Disqualify: return "Desclassif.";
                case IFlagKind.RedYellow: return "Detritos";
                case IFlagKind.SafetyCar: return "Safety car";
                case IFlagKind.PenultimateLap: return "Penúltima";
                case IFlagKind.Warning: return "Alerta";
                case IFlagKind.GreenWhite: return "Verde/branca";
                case IFlagKind.BlueYellow: return "Azul/amarela";
                default: return "Bandeira";
            }
        }

        // ---- Tela parada ----
        UIElement PaneParado()
        {
            var stack = new StackPanel();
            var names = IdleNames;
            var grid = new WrapPanel();
            for (int i = 0; i < names.Length; i++)
            {
                // The loop index is the IFlagIdleStyle value, used for the tile, PickIdle and bit
                // i of the rotate mask.
                var style = i;
                var mini = new Ui.Led8x8(84);

                // Cada previa roda o seu proprio quadro, para as animacoes aparecerem.
                _animatedMinis.Add(new KeyValuePair<Ui.Led8x8, Func<int[]>>(
                    mini, () => IFlagArt.Render(IFlagState.Idle, 255, LookWith(idle: style))));
                // Paints the first frame now; Animate repaints it later through the stored
                // function.
                mini.Paint(IFlagArt.Render(IFlagState.Idle, 255, LookWith(idle: style)));
                // Hovering sets _hoverIdle so the big preview shows that style.
                var tile = new Ui.Tile(mini, names[i], () => PickIdle(style), on => { _hoverIdle = on ? (int?)style : null; RenderPreview(); }, 124);
                tile.IsOn = S.IFlagIdleStyle == i;
                _idleTiles.Add(tile);
                grid.Children.Add(tile);
            }
            stack.Children.Add(Ui.Group("Sem jogo aberto", grid, "O que a matriz mostra enquanto não há telemetria."));
            _idleFwHint = IxteNiaSettingsControl.Hint("O Race Control conectado está com firmware antigo: atualize na aba Geral para ver as animações novas, a cor, o relógio e a largada na placa.");
            _idleFwHint.Foreground = IxteNiaSettingsControl.AccBr;
            _idleFwHint.Visibility = Visibility.Collapsed;
            stack.Children.Add(_idleFwHint);

            // The saved color is masked to 24 bits, so any high byte is dropped before comparing
            // with the swatches.
            var picker = new Ui.ColorPicker(new[] { 0xFF8A00, 0xFF0000, 0xFFCC00, 0x00C800, 0x008CFF, 0xB400FF, 0xFFFFFF }, S.IFlagIdleColor & 0xFFFFFF,
                c => { _hoverIdleColor = c; RenderPreview(); },     // passar o mouse pinta a previa
                c => { S.IFlagIdleColor = c & 0xFFFFFF; ApplyLook(IFlagScreen.Idle, 0, "tela parada"); });
            stack.Children.Add(Ui.Group("Cor", picker, "Vale para Scanner, Respiração e Relógio."));

            // Brilho: o proprio e mais fraco, so na tela parada, e pode valer so num
            // horario. Fora dele vale o brilho do jogo.
            stack.Children.Add(Ui.Label("Brilho e descanso", 18));
            // brightBox holds every own-brightness control and is shown only while the switch is
            // on.
            var brightBox = new StackPanel { Visibility = S.IFlagIdleOwnBright ? Visibility.Visible : Visibility.Collapsed };
            stack.Children.Add(Ui.SwitchRow("Brilho próprio",
                "Mais fraco que o do jogo, para não ofuscar com o PC ligado à noite. Fora do horário, vale o brilho do jogo.",
                S.IFlagIdleOwnBright, v =>
                {
                    S.IFlagIdleOwnBright = v;
                    brightBox.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
                    // A tela parada e a que muda, e o plugin recoloca o brilho dela na hora.
                    StartTest(IFlagScreen.Idle, 0, "tela parada");
                }));
            brightBox.Children.Add(Ui.Group("Brilho da tela parada",
                Ui.Bar(5, 100, S.IFlagIdleBrightness, v => ((int)v) + "%", v =>
                {
                    S.IFlagIdleBrightness = (int)v;
                    StartTest(IFlagScreen.Idle, 0, "tela parada");
                    RefreshIdleBright();
                }), null));

            // The hour sliders are shown only while the schedule is on.
            var hours = new StackPanel { Visibility = S.IFlagIdleBrightSchedule ? Visibility.Visible : Visibility.Collapsed };
            brightBox.Children.Add(Ui.Group("Quando", new Ui.Segmented(new[] { "Só no horário", "O dia todo" },
                S.IFlagIdleBrightSchedule ? 0 : 1,
                i =>
                {
                    S.IFlagIdleBrightSchedule = i == 0;
                    hours.Visibility = S.IFlagIdleBrightSchedule ? Visibility.Visible : Visibility.Collapsed;
                    RefreshIdleBright();
                }), null));
            // Hours 0–23 are rounded to whole numbers; equal start and end count as the whole day
            // in RefreshIdleBright.
            hours.Children.Add(Ui.Group("Começa às", Ui.Bar(0, 23, S.IFlagIdleBrightFrom, v => ((int)Math.Round(v)) + "h",
                v => { S.IFlagIdleBrightFrom = (int)Math.Round(v); RefreshIdleBright(); }), null));
            hours.Children.Add(Ui.Group("Termina às", Ui.Bar(0, 23, S.IFlagIdleBrightTo, v => ((int)Math.Round(v)) + "h",
                v => { S.IFlagIdleBrightTo = (int)Math.Round(v); RefreshIdleBright(); }), null));
            brightBox.Children.Add(hours);
            _idleBrightInfo = Ui.Text("", 12);
            _idleBrightInfo.Foreground = IxteNiaSettingsControl.Txt2Br;
            _idleBrightInfo.TextWrapping = TextWrapping.Wrap;
            _idleBrightInfo.Margin = new Thickness(0, 2, 0, 8);
            brightBox.Children.Add(_idleBrightInfo);
            // Fills the info line now, because RefreshLive has not run yet.
            RefreshIdleBright();
            stack.Children.Add(brightBox);

            // Minutes before the matrix turns off, with 0 for "Nunca"; a stored value outside the
            // list, such as 20, shows as "Nunca" until a segment is clicked.
            int[] offValues = { 0, 5, 15, 30, 60 };
            int offSel = Math.Max(0, Array.IndexOf(offValues, S.IFlagIdleOffMinutes));
            stack.Children.Add(Ui.Group("Apagar sem jogo", new Ui.Segmented(new[] { "Nunca", "5 min", "15 min", "30 min", "1 h" }, offSel,
                i => S.IFlagIdleOffMinutes = offValues[i]),
                "Depois desse tempo sem jogo a matriz apaga, para os LEDs descansarem. Acende sozinha quando o jogo abre."));

            stack.Children.Add(Ui.Label("Alternar", 18));
            // Rotation settings are shown only while rotation is on.
            var rotBox = new StackPanel { Visibility = S.IFlagIdleRotate ? Visibility.Visible : Visibility.Collapsed };
            stack.Children.Add(Ui.SwitchRow("Alternar animações", "Troca sozinha entre as marcadas abaixo.", S.IFlagIdleRotate,
                v => { S.IFlagIdleRotate = v; rotBox.Visibility = v ? Visibility.Visible : Visibility.Collapsed; }));
            // Range 10–120 s, stored rounded to a multiple of 5.
            rotBox.Children.Add(Ui.Group("Trocar a cada", Ui.Bar(10, 120, S.IFlagIdleRotateSeconds, v => ((int)v) + " s",
                v => S.IFlagIdleRotateSeconds = (int)Math.Round(v / 5.0) * 5), null));
            var pick = new WrapPanel();
            for (int i = 0; i < IdleNames.Length; i++)
            {
                int bit = 1 << i;
                Border chip = null; chip = IxteNiaSettingsControl.Chip(IdleNames[i], (S.IFlagIdleRotateMask & bit) != 0, () =>
                {
                    // XOR toggles this style's bit; 127 covers all seven bits, so with mask 0b100
                    // a click on that chip gives 0 and is ignored, leaving the chip lit.
                    int m = S.IFlagIdleRotateMask ^ bit;
                    if ((m & 127) == 0) return;     // precisa sobrar ao menos uma
                    S.IFlagIdleRotateMask = m;
                    // The chip is relit from the new mask, not from a flipped local state.
                    IxteNiaSettingsControl.SetChip(chip, (m & bit) != 0);
                });
                chip.Margin = new Thickness(0, 0, 6, 6);
                pick.Children.Add(chip);
            }
            rotBox.Children.Add(Ui.Group("Entram na troca", pick, null));
            stack.Children.Add(rotBox);

            // Ao entrar na pista, as luzes da matriz acendem, se apagam e vem o verde.
            stack.Children.Add(Ui.Label("Ao entrar na pista", 18));
            stack.Children.Add(Ui.SwitchRow("Largada", "Quando a telemetria começa: as luzes acendem, apagam e vem o verde, antes da marcha.", S.IFlagStartLights, v =>
            {
                S.IFlagStartLights = v;
                // Turning it on shows the start sequence on the device.
                if (v) StartTest(IFlagScreen.Start, 0, "largada");
            }));
            return stack;
        }

        // ---- Aparelhos ----
        // A lista de unidades, a procura dos aparelhos e o firmware. As portas so
        // passam a aparecer no texto depois da primeira busca.
        UIElement PaneAparelhos()
        {
            var stack = new StackPanel();
            _unitsPanel = new StackPanel();
            stack.Children.Add(_unitsPanel);
            // Adds a unit through the plugin, then rebuilds the list so the new block and its
            // status appear.
            var add = IxteNiaSettingsControl.FlatButton("+ Adicionar outro Race Control", () =>
            {
                _plugin.IFlagAddUnit();
                RebuildUnits();
            });
            add.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(add);
            stack.Children.Add(IxteNiaSettingsControl.Hint("Bandeira e marcha aparecem em todos. O spotter só acende no painel do lado em que o carro está."));

            var dev = Ui.SwitchRow("Modo desenvolvedor", "Firmware, diagnóstico e busca de portas.", S.DeveloperMode,
                v =>
                {
                    S.DeveloperMode = v;
                    // The handler reads _advanced when clicked, after it has been created below.
                    _advanced.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
                    // Enabling the mode rebuilds the unit list and refreshes status so the
                    // firmware and diagnostic text fill in at once.
                    if (v) { RebuildUnits(); RefreshLive(); }
                });
            dev.Margin = new Thickness(0, 22, 0, 0);
            ((Border)dev).BorderThickness = new Thickness(0, 1, 0, 0);
            stack.Children.Add(dev);

            _advanced = new StackPanel { Visibility = S.DeveloperMode ? Visibility.Visible : Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
            _advanced.Children.Add(CardFirmware());
            _advanced.Children.Add(CardDiagnostico());
            stack.Children.Add(_advanced);
            // Builds the unit blocks now that _unitsPanel exists.
            RebuildUnits();
            return stack;
        }

        void RebuildUnits()
        {
            if (_unitsPanel == null) return;
            // Clears the blocks and the status pairs together, so RefreshUnitsLive only writes to
            // blocks on screen.
            _unitsPanel.Children.Clear();
            _unitStatus.Clear();
            // Takes a snapshot of whether the port scan is done; RefreshLive rebuilds once
            // Ports.Known turns true.
            _portsBuilt = Ports.Known;
            // A null list is replaced by an empty one so the loop and the unit count work.
            if (S.IFlagUnits == null) S.IFlagUnits = new List<IFlagUnit>();
            // Null entries are skipped without taking a number, so titles stay consecutive: units
            // A, null, B are numbered 1 and 2.
            int n = 1;
            foreach (var u in S.IFlagUnits)
            {
                if (u == null) continue;
                _unitsPanel.Children.Add(UnitBlock(u, n++));
            }

            // Fills the new status texts now instead of waiting for the next 400 ms tick.
            RefreshUnitsLive();
        }

        UIElement UnitBlock(IFlagUnit unit, int index)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int row = 0;
            // Each call adds an auto-height row with the optional key in column 0 and the value in
            // column 1, then moves to the next row.
            Action<UIElement, UIElement> add = (k, v) =>
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                if (k != null) { Grid.SetRow(k, row); Grid.SetColumn(k, 0); grid.Children.Add(k); }
                Grid.SetRow(v, row); Grid.SetColumn(v, 1); grid.Children.Add(v);
                row++;
            };
            Func<string, TextBlock> key = t =>
            {
                var l = Ui.Text(t, 12.5);
                l.VerticalAlignment = VerticalAlignment.Center;
                l.Margin = new Thickness(0, 0, 0, 10);
                return l;
            };
            Func<UIElement, UIElement> val = e => new Border { Margin = new Thickness(0, 0, 0, 10), Child = e };

            var status = Ui.Text("", 12);
            var statusRow = new Grid();
            statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(status, 0);
            statusRow.Children.Add(status);
            // "Remover" appears only when more than one unit exists, so the last unit cannot be
            // removed from here.
            if (S.IFlagUnits.Count > 1)
            {
                var rm = IxteNiaSettingsControl.FlatButton("Remover", () => { _plugin.IFlagRemoveUnit(unit); RebuildUnits(); });
                Grid.SetColumn(rm, 1);
                statusRow.Children.Add(rm);
            }

            var title = Ui.Text("Race Control " + index, 13.5, true);
            title.Margin = new Thickness(0, 0, 0, 12);
            add(title, val(statusRow));

            // Segment index 0–3 is passed to the plugin as the spotter side of this unit.
            add(key("Spotter"), val(new Ui.Segmented(new[] { "Nenhum", "Esquerda", "Direita", "Os dois" }, unit.SpotterSide, i => _plugin.IFlagSetSpotterSide(unit, i))));
            // Index 0–3 stands for 0°, 90°, 180° and 270°; the current Mirror value is passed
            // along, and the mirror switch passes the current Rotate in the same way.
            add(key("Giro"), val(new Ui.Segmented(new[] { "0°", "90°", "180°", "270°" }, unit.Rotate, i => _plugin.IFlagSetOrientation(unit, i, unit.Mirror))));
            var mirror = new Ui.Switch(unit.Mirror);
            mirror.HorizontalAlignment = HorizontalAlignment.Left;
            mirror.Changed += v => _plugin.IFlagSetOrientation(unit, unit.Rotate, v);
            add(key("Espelhar"), val(mirror));

            // Port choices start collapsed; "trocar" toggles them.
            var ports = new WrapPanel { Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
            FillPortChips(ports, unit);
            var current = new StackPanel { Orientation = Orientation.Horizontal };
            // A blank port name is shown as "Automática".
            current.Children.Add(Ui.Text(string.IsNullOrWhiteSpace(unit.PortName) ? "Automática" : unit.PortName, 12.5, true));
            var change = Ui.Text("  ·  trocar", 12.5);
            change.Foreground = IxteNiaSettingsControl.AccBr;
            change.Cursor = Cursors.Hand;
            change.PreviewMouseLeftButtonUp += (s, e) => ports.Visibility = ports.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            current.Children.Add(change);
            var portBox = new StackPanel();
            portBox.Children.Add(current);
            portBox.Children.Add(ports);
            add(key("Porta"), val(portBox));

            // Registers the status text so RefreshUnitsLive can update it without rebuilding the
            // block.
            _unitStatus.Add(new KeyValuePair<IFlagUnit, TextBlock>(unit, status));
            return new Border { BorderBrush = IxteNiaSettingsControl.LineBr, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 4), Margin = new Thickness(0, 0, 0, 12), Child = grid };
        }

        // As portas que o aparelho pode usar; "Automática" procura sozinha.
        void FillPortChips(WrapPanel ports, IFlagUnit unit)
        {
            // A null port name is handled like a blank one, which means automatic.
            string current = unit.PortName ?? "";
            // Before the first scan only a placeholder is added; RefreshLive rebuilds the blocks
            // when the scan finishes.
            if (!_portsBuilt)
            {
                ports.Children.Add(Ui.Text("Procurando as portas do computador…", 11.5));
                return;
            }

            // "Automática" is lit when no port is saved; clicking it clears the name, reconnects
            // this unit and rebuilds the list.
            ports.Children.Add(IxteNiaSettingsControl.Chip("Automática", string.IsNullOrWhiteSpace(current), () =>
            {
                unit.PortName = "";
                _plugin.IFlagReconnectUnit(unit);
                RebuildUnits();
            }));

            // So entram as portas USB ou de tipo desconhecido.
            var shown = new List<string>();
            // Each listed port becomes a chip, lit when its name equals the saved one; clicking
            // saves it and reconnects the unit.
            foreach (var p in Ports.List(false))
            {
                if (p.Transport != PortTransport.UsbSerial && p.Transport != PortTransport.Unknown) continue;
                shown.Add(p.Name);
                string n = p.Name;
                ports.Children.Add(IxteNiaSettingsControl.Chip(n + "  ·  " + p.Label, n == current, () =>
                {
                    unit.PortName = n;
                    _plugin.IFlagReconnectUnit(unit);
                    RebuildUnits();
                }));
            }

            // A saved port missing from the list still gets a lit chip with no action, so the
            // choice stays visible.
            if (!string.IsNullOrWhiteSpace(current) && !shown.Contains(current))
                ports.Children.Add(IxteNiaSettingsControl.Chip(current + "  ·  desligado agora", true, null));
        }

        // So o texto de cada status — rodar a cada 400 ms nao pode refazer a lista.
        void RefreshUnitsLive()
        {
            foreach (var pair in _unitStatus)
            {
                // Connected units get a leading dot and the success color; the others get the
                // secondary text color.
                bool connected = _plugin.IFlagUnitConnected(pair.Key);
                pair.Value.Text = (connected ? "● " : "") + _plugin.IFlagUnitStatus(pair.Key);
                pair.Value.Foreground = IxteNiaSettingsControl.B(connected ? IxteNiaSettingsControl.COk : IxteNiaSettingsControl.CText2);
            }
        }

        // ---- Firmware (so no modo desenvolvedor) ----
        // O firmware viaja dentro do plugin.
        UIElement CardFirmware()
        {
            var stack = new StackPanel();
            _fwLine = new TextBlock { Foreground = IxteNiaSettingsControl.Txt2Br, FontFamily = new FontFamily("Consolas"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
            stack.Children.Add(_fwLine);

            string why;
            // IsAvailable reports through why the reason the updater cannot run, shown in
            // _fwStatus below.
            bool ready = FirmwareUpdater.IsAvailable(out why);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            actions.Children.Add(IxteNiaSettingsControl.FlatButton("Atualizar firmware", () =>
            {
                // The status text is read right after the update call, then RefreshLive updates
                // the version line.
                _plugin.UpdateIFlagFirmware();
                _fwStatus.Text = _plugin.FirmwareUpdateStatus;
                RefreshLive();
            }));
            actions.Children.Add(IxteNiaSettingsControl.FlatButton("Procurar todas as unidades", () =>
            {
                // Reconnects every unit and rebuilds the list so ports and statuses are current.
                _plugin.ReconnectIFlag();
                RebuildUnits();
                RefreshLive();
            }));
            stack.Children.Add(actions);
            // Starts empty when the updater is available; otherwise it shows the reason.
            _fwStatus = Ui.Text(ready ? "" : "Atualizador indisponível: " + why, 11.5);
            _fwStatus.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(_fwStatus);
            stack.Children.Add(IxteNiaSettingsControl.Hint("O firmware viaja dentro do plugin. Gravar leva alguns segundos e o cabo não pode sair no meio."));
            return IxteNiaSettingsControl.Card("Firmware", stack);
        }

        UIElement CardDiagnostico()
        {
            var stack = new StackPanel();
            // RefreshLive fills this text from IFlagStatusText on each slow tick.
            _diag = new TextBlock { Foreground = IxteNiaSettingsControl.Txt2Br, FontFamily = new FontFamily("Consolas"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
            stack.Children.Add(_diag);
            stack.Children.Add(IxteNiaSettingsControl.Hint("O mesmo texto do log do SimHub."));
            return IxteNiaSettingsControl.Card("Diagnóstico", stack);
        }

        // ---- Escolhas ----
        void PickFont(int font)
        {
            S.IFlagFont = font;
            // Tile index equals font number, so exactly the picked tile is lit.
            for (int i = 0; i < _fontTiles.Count; i++) _fontTiles[i].IsOn = i == font;
            ApplyLook(IFlagScreen.Gear, 4, "marcha 4");
        }
        void PickAnim(int anim)
        {
            S.IFlagSpotterAnim = anim;
            for (int i = 0; i < _animTiles.Count; i++) _animTiles[i].IsOn = i == anim;
            ApplyLook(IFlagScreen.Spotter, 34, "spotter à direita");
        }
        void PickIdle(int style)
        {
            S.IFlagIdleStyle = style;
            for (int i = 0; i < _idleTiles.Count; i++) _idleTiles[i].IsOn = i == style;
            ApplyLook(IFlagScreen.Idle, 0, "tela parada");
        }

        // Mostra a escolha e, se o aparelho esta por aqui, ja pinta a escolha.
        void ApplyLook(IFlagScreen screen, int value, string caption)
        {
            // Shows the choice as a test first, then pushes the whole appearance to the plugin;
            // exceptions from that push are swallowed.
            StartTest(screen, value, caption);
            try { _plugin.IFlagApplyAppearance(); } catch { }
        }

        // As miniaturas das fontes usam a cor atual da marcha — e nao mudam com o
        // mouse por cima, entao nao podem ficar so na hora de abrir a aba.
        void RefreshFontMinis()
        {
            // Each mini is the first child of the tile's StackPanel; each one is redrawn as gear 3
            // with its own font and the current color.
            for (int i = 0; i < _fontTiles.Count; i++)
                ((Ui.Led8x8)((StackPanel)_fontTiles[i].Child).Children[0]).Paint(IFlagArt.Render(new IFlagState(IFlagScreen.Gear, 3), 255, LookWith(font: i)));
        }

        /// <summary>
        /// A fresh look is built on each call; channels are clamped to 0–255 before packing, so R =
        /// 300 becomes 255, and FlagStyle and FlagColor are the settings' own array instances.
        /// </summary>
        IFlagLook Look() => new IFlagLook
        {
            GearColor = Ui.Pack(Clamp255(S.IFlagGearR), Clamp255(S.IFlagGearG), Clamp255(S.IFlagGearB)),
            SpotterColor = Ui.Pack(Clamp255(S.IFlagSpotterR), Clamp255(S.IFlagSpotterG), Clamp255(S.IFlagSpotterB)),
            Font = (IFlagFontStyle)S.IFlagFont,
            Anim = (IFlagSpotterAnim)S.IFlagSpotterAnim,
            IdleStyle = (IFlagIdleStyle)S.IFlagIdleStyle,
            IdleColor = S.IFlagIdleColor & 0xFFFFFF,
            FlagStyle = S.IFlagFlagStyle,
            FlagColor = S.IFlagFlagColor
        };

        // Look atual, trocando a fonte, a animacao ou a tela parada de uma miniatura.
        IFlagLook LookWith(int? font = null, int? anim = null, int? idle = null)
        {
            // Starts from the saved look and replaces only the options that are given.
            var look = Look();
            if (font.HasValue) look.Font = (IFlagFontStyle)font.Value;
            if (anim.HasValue) look.Anim = (IFlagSpotterAnim)anim.Value;
            if (idle.HasValue) look.IdleStyle = (IFlagIdleStyle)idle.Value;
            return look;
        }

        // O que a matriz grande mostra: o teste em andamento, a aba aberta ou o ao vivo.
        IFlagState PreviewState(out IFlagLook look, out string caption)
        {
            // Hovered values replace parts of the saved look before the state is chosen.
            look = Look();
            if (_hoverFont.HasValue) look.Font = (IFlagFontStyle)_hoverFont.Value;
            if (_hoverGear.HasValue) look.GearColor = _hoverGear.Value;
            if (_hoverSpot.HasValue) look.SpotterColor = _hoverSpot.Value;
            if (_hoverAnim.HasValue) look.Anim = (IFlagSpotterAnim)_hoverAnim.Value;
            if (_hoverIdle.HasValue) look.IdleStyle = (IFlagIdleStyle)_hoverIdle.Value;
            if (_hoverIdleColor.HasValue) look.IdleColor = _hoverIdleColor.Value;
            bool hover = _hoverFont.HasValue || _hoverGear.HasValue || _hoverSpot.HasValue || _hoverAnim.HasValue || _hoverIdle.HasValue || _hoverIdleColor.HasValue;
            var now = DateTime.UtcNow;
            // A running test wins only while nothing is hovered, so hovering a tile shows the
            // choice even during a test.
            if (!hover && now < _testUntil)
            {
                // Rounds the remaining time up: 2.3 s left shows as 3 s.
                int left = Math.Max(0, (int)Math.Ceiling((_testUntil - now).TotalSeconds));
                caption = "No aparelho: " + _testLabel + " · volta ao vivo em " + left + " s";
                // Gear tests get the RPM look; the sweep uses the time since _sweepStart, other
                // gear tests use rpm 0.
                if (_testScreen == IFlagScreen.Gear) ApplyRpmLook(ref look, _sweepTest ? IFlagShift.Sweep(_sweepStart, now) : 0);
                return new IFlagState(_testScreen, _testValue);
            }
            // A null _panes falls back to the Exibir index, which takes the live branch.
            switch (_panes == null ? TabExibir : _panes.Selected)
            {
                case TabMarcha:
                    // On the Marcha tab with RPM colors active, the preview loops the sweep unless
                    // a font or gear color is being hovered.
                    if (IFlagShift.Active(S) && !_hoverFont.HasValue && !_hoverGear.HasValue)
                    {
                        ApplyRpmLook(ref look, IFlagShift.Sweep(_sweepStart, now));
                        caption = "Prévia: giro subindo até o ponto de troca";
                        return new IFlagState(IFlagScreen.Gear, 4);
                    }
                    caption = hover ? "Prévia · clique para escolher" : "Ajustando a marcha (exemplo: 4)";
                    return new IFlagState(IFlagScreen.Gear, 4);
                case TabBandeiras:
                    caption = "Ajustando: " + FlagName(_styleKind);
                    return new IFlagState(IFlagScreen.Flag, _styleKind);
                case TabSpotter:
                    caption = hover ? "Prévia · clique para escolher" : "Ajustando o spotter (carro à direita)";
                    return new IFlagState(IFlagScreen.Spotter, 34);
                case TabParado:
                    caption = hover ? "Prévia · clique para escolher" : "Ajustando a tela parada";
                    return IFlagState.Idle;
                default:
                    // The live branch covers Exibir and Aparelhos and shows what the plugin
                    // reports now.
                    var live = _plugin.IFlagCurrentState;
                    caption = "Ao vivo: " + Describe(live);
                    if (live.Screen == IFlagScreen.Idle)
                        look.IdleStyle = (IFlagIdleStyle)IFlagIdle.Current(S);
                    int cLive; bool blink;
                    // Live gear color and blink are used only when the plugin returns them.
                    if (live.Screen == IFlagScreen.Gear && _plugin.IFlagLiveLook(out cLive, out blink))
                    {
                        // A cor e o piscar da marcha ao vivo vem do plugin.
                        look.HasLive = true; look.LiveColor = cLive; look.Blink = blink;
                    }
                    return live;
            }
        }

        // O degrade da prévia, pelo mesmo calculo que o aparelho usa.
        void ApplyRpmLook(ref IFlagLook look, double rpm)
        {
            // With RPM features off nothing changes, so the gear keeps its normal color.
            if (!IFlagShift.Active(S)) return;
            int color; bool blink;
            // Color and blink for this rpm come from IFlagShift.Look, and HasLive makes the
            // renderer use them.
            IFlagShift.Look(S, rpm, out color, out blink);
            look.HasLive = true; look.LiveColor = color; look.Blink = blink;
        }

        void RenderPreview()
        {
            // Returns until LeftColumn has created the matrix.
            if (_big == null) return;
            IFlagLook look; string cap;
            var state = PreviewState(out look, out cap);
            // The big preview uses the plugin's preview brightness, while thumbnails render at
            // 255.
            _big.Paint(IFlagArt.Render(state, _plugin.IFlagPreviewBrightness, look));
            _cap.Text = cap;
        }

        void Animate()
        {
            // The preview is repainted on every 90 ms tick so the countdown, the sweep and
            // animations move.
            RenderPreview();

            // As miniaturas so sao repintadas nas abas que as tem: bandeiras, spotter e tela parada.
            if (_panes.Selected != TabBandeiras && _panes.Selected != TabSpotter && _panes.Selected != TabParado) return;
            foreach (var pair in _animatedMinis)
                if (pair.Key.IsVisible) pair.Key.Paint(pair.Value());
        }

        static string Describe(IFlagState state)
        {
            switch (state.Screen)
            {
                case IFlagScreen.Flag: return FlagName(state.Value);
                case IFlagScreen.Gear:
                    // Same gear mapping as the test chips: 0 is N, 100 is R, any other value is
                    // the number.
                    if (state.Value == 0) return "marcha N";
                    if (state.Value == 100) return "marcha R";
                    return "marcha " + state.Value;
                case IFlagScreen.Spotter:
                    // Os bits baixos dizem o lado: 1 esquerda, 2 direita, 3 os dois.
                    int side = state.Value & 0xF;
                    return side == 3 ? "carro dos dois lados"
                         : (side & 1) != 0 ? "carro à esquerda"
                         : (side & 2) != 0 ? "carro à direita" : "spotter";
                case IFlagScreen.Test: return "teste";
                // Bit 128 selects the over-limit text with the low 7 bits as speed: 192 gives
                // "acima do limite do pit (64)", 60 gives "pit limiter (60)".
                case IFlagScreen.Pit: return (state.Value & 128) == 0 ? "pit limiter (" + state.Value + ")" : "acima do limite do pit (" + (state.Value & 127) + ")";
                // The unit is singular only for 1 lap: value 2 gives "pouco combustível (2
                // voltas)".
                case IFlagScreen.Fuel: return "pouco combustível (" + state.Value + (state.Value == 1 ? " volta)" : " voltas)");
                case IFlagScreen.BestLap: return "melhor volta";
                case IFlagScreen.Start: return "largada";
                default: return "sem jogo (tela parada)";
            }
        }

        static string FlagName(int kind)
        {
            switch ((IFlagKind)kind)
            {
                case IFlagKind.Green: return "bandeira verde";
                case IFlagKind.Yellow: return "bandeira amarela";
                case IFlagKind.Blue: return "bandeira azul";
                case IFlagKind.White: return "bandeira branca (última volta)";
                case IFlagKind.Red: return "bandeira vermelha";
                case IFlagKind.Checkered: return "bandeira quadriculada";
                case IFlagKind.Black: return "bandeira preta";
                case IFlagKind.BlackOrange: return "preta/laranja";
                case IFlagKind.Meatball: return "meatball";
                case IFlagKind.Repair: return "reparo";
                case IFlagKind.Disqualify: return "desclassificado";
                case IFlagKind.Warning: return "alerta";
                case IFlagKind.GreenWhite: return "verde/branca";
                case IFlagKind.RedYellow: return "bandeira de detritos (pista suja)";
                case IFlagKind.BlueYellow: return "azul/amarela";
                case IFlagKind.DoubleYellow: return "amarela agitada dupla";
                case IFlagKind.SafetyCar: return "safety car";
                case IFlagKind.PenultimateLap: return "penúltima volta";
                default: return "bandeira";
            }
        }

        void RefreshLive()
        {
            // Runs first so the idle brightness line follows the clock even while the tab is
            // hidden.
            RefreshIdleBright();

            // Quando o teste termina sozinho, "Ao vivo" volta a acender.
            if (_testUntil != DateTime.MinValue && DateTime.UtcNow >= _testUntil)
            {
                // An expired test is cleared once: the live chip is relit and the test chips go
                // dark.
                _testUntil = DateTime.MinValue;
                IxteNiaSettingsControl.SetChip(_liveBtn, true);
                foreach (var b in _testChipList) IxteNiaSettingsControl.SetChip(b, false);
            }

            RenderPreview();
            string word = _plugin.IFlagConnectionWord();
            bool connected = _plugin.IFlagConnected;
            // The pill uses the alert color only when the plugin's word equals this exact text;
            // any other unconnected state uses the secondary text color.
            bool notfound = (word == "Não encontrado");
            string port = _plugin.IFlagPort;
            string fw = _plugin.IFlagFirmwareVersion;
            // When connected, the pill adds port and firmware only if known: "● Conectado · <port>
            // · fw <version>".
            _pill.Set(connected ? "● Conectado" + (string.IsNullOrEmpty(port) ? "" : " · " + port) + (string.IsNullOrEmpty(fw) ? "" : " · fw " + fw) : word,
                connected ? IxteNiaSettingsControl.COk : (notfound ? IxteNiaSettingsControl.CAlert : IxteNiaSettingsControl.CText2));

            // The plain status line shows only while disconnected.
            _status.Text = connected ? "" : _plugin.IFlagSimpleStatus();
            _status.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;

            if (_conflict != null)
            {
                string warn = _plugin.IFlagConflictWarning();
                _conflict.Text = warn;
                _conflict.Visibility = warn.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            _help.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;

            if (_diag != null)
                _diag.Text = _plugin.IFlagStatusText();
            if (_extraFwHint != null)
                _extraFwHint.Visibility = _plugin.IFlagNeedsLiveFirmware ? Visibility.Visible : Visibility.Collapsed;
            if (_idleFwHint != null)
                _idleFwHint.Visibility = _plugin.IFlagNeedsIdleFirmware ? Visibility.Visible : Visibility.Collapsed;
            if (_liveFwHint != null)
                _liveFwHint.Visibility = IFlagShift.Active(S) && _plugin.IFlagNeedsLiveFirmware ? Visibility.Visible : Visibility.Collapsed;
            if (_fwLine != null)
            {
                // The line compares the port, the board's firmware version and the version
                // embedded in the plugin.
                var embedded = FirmwareUpdater.EmbeddedVersion();
                _fwLine.Text = "porta: " + (string.IsNullOrEmpty(port) ? "(nenhuma)" : port)
                    + "   na placa: " + (string.IsNullOrEmpty(fw) ? "(desconhecido)" : fw)
                    + "   no plugin: " + (string.IsNullOrEmpty(embedded) ? "(não instalado)" : embedded);
            }
            // The text is replaced only when the plugin has a status, so the "unavailable" reason
            // set in CardFirmware stays until then.
            if (_fwStatus != null && !string.IsNullOrEmpty(_plugin.FirmwareUpdateStatus))
                _fwStatus.Text = _plugin.FirmwareUpdateStatus;
            RefreshUnitsLive();

            // As portas aparecem assim que a busca termina.
            if (!_portsBuilt && Ports.Known) RebuildUnits();
        }

        /// <summary>
        /// Limits a channel to 0–255: −5 gives 0 and 300 gives 255.
        /// </summary>
        static int Clamp255(int v) => v < 0 ? 0 : (v > 255 ? 255 : v);
    }
}
