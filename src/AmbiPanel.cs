using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using static User.IxteNia.IxteNiaSettingsControl;
using static User.IxteNia.Ui;
namespace User.IxteNia
{
    // =====================================================================
    //   Painel do Horizon Gen1 (BETA): o que a tela e as barras mostram agora,
    //   o estado de cada barra, e os ajustes que o motor lê.
    //   O que fica gravado na barra (LEDs, brilho, corrente, abajur) só vai
    //   de novo com ConfigChanged(); o resto o motor lê a cada volta.
    // =====================================================================
    public class AmbiPanel : UserControl
    {
        private readonly AmbiEngine _ambi;
        private readonly AmbiSettings S;

        private Pill _pill;
        private Border _screenStrip;
        private readonly Border[] _barStrip = new Border[2];
        private readonly TextBlock[] _barTitle = new TextBlock[2], _barState = new TextBlock[2], _barInfo = new TextBlock[2];
        private TextBlock _cap, _acks, _capture;
        private TextBlock _idHint;
        private WrapPanel _monitors;
        private readonly List<UIElement> _duo = new List<UIElement>(); // só aparece com duas barras

        public AmbiPanel(AmbiEngine ambi)
        {
            _ambi = ambi;
            S = ambi.Settings;
            _pill = new Pill();
            var tabs = new TabbedPanes(
                new[] { "Modo", "Tela", "Telemetria", "Abajur", "Barras" },
                new UIElement[] { PaneModo(), PaneTela(), PaneTelemetria(), PaneAbajur(), PaneBarras() });
            Content = Page(HeaderBar("Horizon Gen1 · BETA", _pill), LeftColumn(), tabs);
            var slow = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            slow.Tick += delegate { RefreshLive(); };
            var fast = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
            fast.Tick += delegate { RenderPreview(); };
            Loaded += delegate { RefreshLive(); slow.Start(); fast.Start(); };
            Unloaded += delegate { slow.Stop(); fast.Stop(); };
            RenderPreview();
            RefreshLive();
        }

        // ---------------- coluna da esquerda: prévia + barras ----------------

        private UIElement LeftColumn()
        {
            var left = new StackPanel();
            var well = new StackPanel();
            _screenStrip = AddStrip(well, "Corte da tela", false);
            _barStrip[0] = AddStrip(well, "Barra 1", false);
            _barStrip[1] = AddStrip(well, "Barra 2", true);
            left.Children.Add(new Border { Background = Frozen(CWell), CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Width = 268, Child = well });

            _cap = AddText(left, 12, 8);

            for (int i = 0; i < 2; i++)
            {
                int slot = i;
                var box = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
                var head = new DockPanel();
                var flash = FlatButton("Piscar", delegate { _ambi.Flash(slot); });
                flash.Margin = new Thickness(8, 0, 0, 0);
                DockPanel.SetDock(flash, Dock.Right);
                head.Children.Add(flash);
                _barTitle[i] = Text("", 13, true);
                _barTitle[i].VerticalAlignment = VerticalAlignment.Center;
                head.Children.Add(_barTitle[i]);
                box.Children.Add(head);
                _barState[i] = AddText(box, 11.5, 4);
                _barInfo[i] = AddText(box, 11.5, 0);
                left.Children.Add(box);
                if (i == 1) _duo.Add(box);
            }

            _acks = AddText(left, 11.5, 12);
            _capture = AddText(left, 11.5, 4);

            _idHint = Hint("Uma barra conectada não informa o ID: atualize o firmware dela na aba Geral para o plugin saber qual barra é qual.");
            _idHint.Foreground = AccBr;
            left.Children.Add(_idHint);

            var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            buttons.Children.Add(FlatButton("Procurar", delegate { _ambi.Rescan(); RefreshLive(); }));
            var swap = FlatButton("Trocar as barras", delegate { _ambi.SwapBars(); RefreshLive(); });
            _duo.Add(swap);
            buttons.Children.Add(swap);
            left.Children.Add(buttons);

            left.Children.Add(Hint("Piscar acende a barra por 2 s, para você ver qual é qual. Trocar as barras põe a 1 no lugar da 2, cada uma com o seu ID e a sua porta."));
            return left;
        }

        // O valor que o slider mostra (formato "0" arredonda), não o truncado.
        private static int Whole(double v) { return (int)Math.Round(v); }

        private static TextBlock AddText(Panel host, double size, double top)
        {
            var t = Text("", size, false);
            t.Margin = new Thickness(0, top, 0, 0);
            host.Children.Add(t);
            return t;
        }

        private Border AddStrip(StackPanel well, string label, bool duo)
        {
            var box = new StackPanel { Margin = new Thickness(0, well.Children.Count > 0 ? 10 : 0, 0, 0) };
            box.Children.Add(Ui.Label(label));
            var strip = new Border { Height = 16, CornerRadius = new CornerRadius(3), BorderBrush = LineBr, BorderThickness = new Thickness(1) };
            box.Children.Add(strip);
            well.Children.Add(box);
            if (duo) _duo.Add(box);
            return strip;
        }

        // ---------------- abas ----------------

        private UIElement PaneModo()
        {
            return new StackPanel
            {
                Children =
                {
                    SwitchRow("Horizon ligado", "Desligado, as barras ficam apagadas.", S.Enabled, delegate (bool v) { S.Enabled = v; }),
                    Group("No jogo", new Segmented(new[] { "Tela", "Telemetria", "Abajur" }, S.GameMode, delegate (int i) { S.GameMode = i; }),
                        "Tela: as cores da faixa da tela. Telemetria: giro, pedais ou velocidade. Abajur: a cena da aba Abajur."),
                    Group("Fora do jogo", new Segmented(new[] { "Abajur", "Tela", "Apagada" }, S.OutOfGame, delegate (int i) { S.OutOfGame = i; }),
                        "Com o SimHub aberto e nenhum jogo rodando.")
                }
            };
        }

        private UIElement PaneTela()
        {
            var page = new StackPanel();
            _monitors = Chips();
            FillMonitors();
            page.Children.Add(Group("Monitor", _monitors, null));
            page.Children.Add(SliderRow("Centro da faixa", "Onde fica a faixa capturada: 0% é o alto da tela, 100% o pé.", 0, 1, S.BandCenter, delegate (double v) { S.BandCenter = v; }, "0%"));
            page.Children.Add(SliderRow("Altura da faixa", "Quanto da altura da tela a faixa pega.", 0.02, 1, S.BandHeight, delegate (double v) { S.BandHeight = v; }, "0%"));
            page.Children.Add(SliderRow("Zonas", "Em quantos pedaços a faixa se divide. A barra usa no máximo o que o firmware dela aceita.", 4, 48, S.Zones, delegate (double v) { S.Zones = Whole(v); }, "0"));
            page.Children.Add(SliderRow("Quadros por segundo", null, 10, 60, S.Fps, delegate (double v) { S.Fps = Whole(v); }, "0"));
            page.Children.Add(SliderRow("Suavização", "0 = muda na hora. Mais alto = transições mais lentas. A telemetria vai sem suavização.", 0, 9, S.Smoothing, delegate (double v) { S.Smoothing = Whole(v); }, "0"));
            page.Children.Add(SliderRow("Saturação", "1,0× = as cores da tela. Mais alto = cores mais vivas; 0 = cinza.", 0, 2, S.Saturation, delegate (double v) { S.Saturation = v; }, "0.0×"));
            page.Children.Add(SliderRow("Corte do preto", "Zonas mais escuras que isso apagam: o preto da tela não acende a barra.", 0, 255, S.BlackCut, delegate (double v) { S.BlackCut = Whole(v); }, "0"));
            var rev = SwitchRow("Inverter a barra 1", "Para a barra montada ao contrário. Vale também na telemetria.", S.Reverse, delegate (bool v) { S.Reverse = v; });
            rev.Margin = new Thickness(0, 12, 0, 0);
            page.Children.Add(rev);
            var rev2 = SwitchRow("Inverter a barra 2", null, S.Reverse2, delegate (bool v) { S.Reverse2 = v; });
            _duo.Add(rev2);
            page.Children.Add(rev2);
            return page;
        }

        private void FillMonitors()
        {
            _monitors.Children.Clear();
            var names = ScreenBand.ListMonitors();
            for (int i = 0; i < names.Count; i++)
            {
                int m = i;
                _monitors.Children.Add(Chip(names[i], i == S.Monitor, delegate { S.Monitor = m; FillMonitors(); }));
            }
            if (names.Count == 0) _monitors.Children.Add(Hint("Nenhum monitor encontrado."));
        }

        private UIElement PaneTelemetria()
        {
            var page = new StackPanel();
            page.Children.Add(Group("Mostrar", new Segmented(new[] { "RPM", "Pedais", "Velocidade" }, S.TelemetryShow, delegate (int i) { S.TelemetryShow = i; }),
                "Pedais: freio à esquerda, acelerador à direita."));
            page.Children.Add(SliderRow("Início do RPM", "Abaixo deste giro a barra fica apagada.", 0, 95, S.TelemetryRpmStart, delegate (double v) { S.TelemetryRpmStart = Whole(v); }, "0'%'"));
            var rows = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            rows.Children.Add(SwitchRow("Do centro para as pontas", "RPM e velocidade crescem do meio para os lados.", S.TelemetryFromCenter, delegate (bool v) { S.TelemetryFromCenter = v; }));
            rows.Children.Add(SwitchRow("Piscar na troca", "A barra toda pisca em vermelho no ponto de troca.", S.TelemetryShiftBlink, delegate (bool v) { S.TelemetryShiftBlink = v; }));
            rows.Children.Add(SwitchRow("Bandeiras", "A cor da bandeira de pista aparece na barra.", S.TelemetryFlags, delegate (bool v) { S.TelemetryFlags = v; }));
            rows.Children.Add(SwitchRow("Spotter", "Carro ao lado: acende a ponta desse lado.", S.TelemetrySpotter, delegate (bool v) { S.TelemetrySpotter = v; }));
            page.Children.Add(rows);
            return page;
        }

        private UIElement PaneAbajur()
        {
            var scenes = new string[5];
            for (int i = 0; i < 5; i++) { string n = AmbiEngine.SceneNames[i + 1]; scenes[i] = char.ToUpper(n[0]) + n.Substring(1); }
            var page = new StackPanel();
            page.Children.Add(Group("Cena", new Segmented(scenes, Math.Max(1, Math.Min(5, S.LampScene)) - 1, delegate (int i) { S.LampScene = i + 1; }), null));
            var presets = new[] { 0xFF8A00, 0xFF5A00, 0xFF3800, 0xFF0000, 0xFFB46E, 0xC8DCFF, 0x005AFF, 0xA000FF };
            page.Children.Add(Group("Cor do abajur", new ColorPicker(presets, S.LampColor & 0xFFFFFF, delegate { }, delegate (int c) { S.LampColor = c; _ambi.ConfigChanged(); }), null));
            page.Children.Add(SliderRow("Brilho do abajur", null, 0, 255, S.LampBrightness, delegate (double v) { S.LampBrightness = Whole(v); _ambi.ConfigChanged(); }, "0"));
            page.Children.Add(SliderRow("Velocidade", "Das cenas que se mexem.", 1, 9, S.LampSpeed, delegate (double v) { S.LampSpeed = Whole(v); _ambi.ConfigChanged(); }, "0"));
            page.Children.Add(Hint("O abajur é o que a barra mostra quando o modo pede Abajur. Precisa de firmware com abajur."));
            return page;
        }

        private UIElement PaneBarras()
        {
            var page = new StackPanel();
            page.Children.Add(Group("Quantas barras", new Segmented(new[] { "1", "2" }, S.BarCount >= 2 ? 1 : 0, delegate (int i) { S.BarCount = i + 1; _ambi.BarCountChanged(); RefreshLive(); }),
                "Com duas, cada uma tem o seu lado, o seu ID e a sua conexão."));
            var sideNames = new[] { "Os dois", "Direita", "Esquerda" };
            var sides = new StackPanel
            {
                Children =
                {
                    Group("Lado da barra 1", new Segmented(sideNames, S.Side1, delegate (int i) { S.Side1 = i; }), null),
                    Group("Lado da barra 2", new Segmented(sideNames, S.Side2, delegate (int i) { S.Side2 = i; }),
                        "Direita ou esquerda: a barra pega a sua metade da tela. Os dois: a tela inteira.")
                }
            };
            _duo.Add(sides);
            page.Children.Add(sides);
            page.Children.Add(SliderRow("LEDs por barra", "Quantos LEDs tem a fita. Fica gravado na barra.", 1, 144, S.LedCount, delegate (double v) { S.LedCount = Whole(v); _ambi.ConfigChanged(); }, "0"));
            page.Children.Add(SliderRow("Brilho", null, 0, 255, S.Brightness, delegate (double v) { S.Brightness = Whole(v); _ambi.ConfigChanged(); }, "0"));
            page.Children.Add(SliderRow("Limite de corrente (mA)", "A barra reduz o brilho para não passar do limite. Se a luz piscar ou a barra reiniciar, baixe.", 100, 20000, S.MaxMa, delegate (double v) { S.MaxMa = Whole(v); _ambi.ConfigChanged(); }, "0"));
            var link = Group("Conexão", new Segmented(new[] { "USB e Bluetooth", "Só Bluetooth", "Só USB" }, S.LinkMode, delegate (int i) { S.LinkMode = i; _ambi.Rescan(); }),
                "Ao trocar, as barras são procuradas de novo.");
            link.Margin = new Thickness(0, 20, 0, 0);
            page.Children.Add(link);
            return page;
        }

        // ---------------- prévia e estado ----------------

        private void RenderPreview()
        {
            byte[] screen;
            byte[][] bars;
            _ambi.Snapshot(out screen, out bars);
            bool any = screen.Length > 0;
            _screenStrip.Background = Strip(screen);
            for (int i = 0; i < 2; i++)
            {
                byte[] o = i < bars.Length ? bars[i] : new byte[0];
                _barStrip[i].Background = Strip(o);
                any |= o.Length > 0;
            }
            _cap.Text = any ? "" : "Nada a mostrar agora: abajur, apagada ou sem barra conectada.";
            _cap.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        }

        // Uma faixa por zona, de borda dura: três bytes (RGB) por zona.
        private static Brush Strip(byte[] rgb)
        {
            int n = rgb.Length / 3;
            if (n == 0) return Frozen(COff);
            var stops = new GradientStopCollection();
            for (int z = 0; z < n; z++)
            {
                var c = Color.FromRgb(rgb[z * 3], rgb[z * 3 + 1], rgb[z * 3 + 2]);
                stops.Add(new GradientStop(c, (double)z / n));
                stops.Add(new GradientStop(c, (z + 1.0) / n));
            }
            return new LinearGradientBrush(stops, 0);
        }

        private void RefreshLive()
        {
            int n = _ambi.BarCount, up = _ambi.ConnectedCount;
            foreach (var e in _duo) e.Visibility = n == 2 ? Visibility.Visible : Visibility.Collapsed;
            if (!_ambi.Running) _pill.Set("Desligado", CText2);
            else if (up == 0) _pill.Set(n == 2 ? "Procurando as barras" : "Procurando a barra", CText2);
            else _pill.Set("● " + (n == 1 ? "Conectado" : up + " de 2 conectadas"), up == n ? COk : CAccent);
            for (int i = 0; i < 2; i++)
            {
                bool on = _ambi.BarUp(i);
                string label = _ambi.BarLabel(i), id = _ambi.BarId(i), fw = _ambi.BarFirmware(i);
                _barTitle[i].Text = "Barra " + (i + 1) + (label.Length > 0 ? " · " + label : "");
                _barState[i].Text = "● " + _ambi.BarStatus(i);
                _barState[i].Foreground = B(on ? COk : CText2);
                _barInfo[i].Text = (id.Length > 0 ? "ID " + id : "sem ID") + " · firmware " + (fw.Length > 0 ? fw : "?") + " · " + _ambi.BarFps(i).ToString("0") + " fps";
                _barInfo[i].Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            }
            _acks.Text = "Respostas das barras: " + _ambi.AckOk + " certas · " + _ambi.AckBad + " com erro";
            string err = _ambi.CaptureError ?? "";
            _capture.Text = err.Length > 0 ? "Captura: " + err
                : (_ambi.ScreenW > 0 ? "Captura em " + _ambi.CaptureMs.ToString("0.0") + " ms · tela " + _ambi.ScreenW + "×" + _ambi.ScreenH : "Captura: ainda não rodou");
            _capture.Foreground = err.Length > 0 ? AccBr : Txt2Br;
            _idHint.Visibility = _ambi.NeedsIdFirmware ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
