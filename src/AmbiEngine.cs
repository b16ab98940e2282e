using System;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using SimHub.Logging;

namespace User.IxteNia
{
    // Uma barra ligada: enlace, conta de quadros, estado.
    internal sealed class AmbiBar
    {
        public readonly int Slot;                  // 0 ou 1
        public volatile AmbiLink Link = new AmbiLink();
        public string Id = "";                     // ID= da placa
        public volatile bool ConfigDirty = true;   // nova conexão: manda a configuração de novo
        public int SentScene = -1;                 // última cena do abajur mandada
        public int LampRepeat;                     // manda os parâmetros do abajur quantas vezes mais
        public int SentSmooth = -1;
        public bool Sending;
        public byte Seq;
        public int Frames;
        public int FpsT0 = Environment.TickCount;
        public double Fps;
        public string Status = "Procurando…";
        public string Label { get { return Link.Port + (Link.ViaUsb ? " · cabo USB" : " · Bluetooth"); } }
        public bool Up { get { return Link.Connected; } }
        public volatile int FlashUntil = Environment.TickCount;

        public AmbiBar(int slot) { Slot = slot; }
    }

    // O motor no plugin: captura, processa, manda. Uma thread manda os quadros e outra procura
    // as barras; o plugin pergunta o estado e avisa quando a config muda.
    // Modo 2 barras: cada uma tem o seu lado (direita/esquerda/os dois), o seu ID e a sua
    // FPS; a captura roda a 2× as zonas e cada lado pega a metade dela.

    public class AmbiEngine
    {
        public readonly AmbiSettings Settings;

        Thread _worker;
        Thread _scanner;
        volatile bool _stop;
        volatile bool _inGame;
        AmbiGameState _game;
        double _sessionMaxSpeed;
        readonly object _gameGate = new object();

        const int DoingLamp = 0;
        const int DoingScreen = 1;
        const int DoingTelemetry = 2;

        const int SIDE_BOTH = 0;
        const int SIDE_RIGHT = 1;
        const int SIDE_LEFT = 2;

        const int LINK_BLUETOOTH = 1;
        const int LINK_USB = 2;
        const int FAST_CONNECT_MS = 5000;

        public string CaptureError { get; private set; } = "";
        public int ScreenW { get; private set; }
        public int ScreenH { get; private set; }

        // Os parâmetros do abajur vão algumas vezes seguidas: uma vez só a placa pode perder.
        const int LampRepeats = 3;
        const int CommandGapMs = 20;

        // Até duas barras, cada uma dona do próprio enlace. Uma thread manda tudo.
        readonly AmbiBar[] _bars = { new AmbiBar(0), new AmbiBar(1) };
        public int BarCount { get { return Settings.BarCount >= 2 ? 2 : 1; } }
        IEnumerable<AmbiBar> Active() { for (int i = 0; i < BarCount; i++) yield return _bars[i]; }

        AmbiBar FirstUp()
        {   // a barra do cabo USB tem preferência; senão, a primeira por Bluetooth
            AmbiBar blue = null;
            foreach (var b in Active()) if (b.Up) { if (b.Link.ViaUsb) return b; if (blue == null) blue = b; }
            return blue;
        }

        public string Status { get { if (_worker == null) return "Desligado"; if (BarCount == 1) return _bars[0].Status; return "Barra 1: " + _bars[0].Status + "\nBarra 2: " + _bars[1].Status; } }
        public bool LinkUp { get { return FirstUp() != null; } }
        public bool AllUp { get { foreach (var b in Active()) if (!b.Up) return false; return true; } }
        public int ConnectedCount { get { int n = 0; foreach (var b in Active()) if (b.Up) n++; return n; } }
        public string LinkPort { get { return FirstUp()?.Link.Port ?? ""; } }
        public string LinkIdentity { get { return FirstUp()?.Link.Identity ?? ""; } }
        public bool LinkViaUsb { get { var b = FirstUp(); return b != null && b.Link.ViaUsb; } }
        public bool BarUp(int slot) { return slot < BarCount && _bars[slot].Up; }
        public string BarStatus(int slot) { return _worker != null ? _bars[slot].Status : "Desligado"; }
        public string BarLabel(int slot) { return _bars[slot].Up ? _bars[slot].Label : ""; }
        public string BarId(int slot) { return _bars[slot].Up ? _bars[slot].Id : ""; }
        public string BarFirmware(int slot) { return _bars[slot].Up ? Field(_bars[slot].Link.Identity, "FW") : ""; }
        public double BarFps(int slot) { return _bars[slot].Up ? _bars[slot].Fps : 0; }
        public string LinkLabel { get {
            var parts = new List<string>();
            foreach (var b in Active()) if (b.Up) parts.Add(b.Label);
            if (BarCount == 1) return parts.Count > 0 ? parts[0] : "";
            return parts.Count + " de 2 barras" + (parts.Count > 0 ? " · " + string.Join(" + ", parts) : ""); } }
        public string FirmwareVersion { get {                  // a desatualizada puxa o texto todo pra ela,
            string fw = "";                                    // que é o que pode estar faltando
            foreach (var b in Active()) if (b.Up)
            {
                var v = Field(b.Link.Identity, "FW");
                if (fw == "" || CompareVersion(v, fw) < 0) fw = v;
            }
            return fw; } }
        public bool Running { get { return _worker != null; } }
        public double SendFps { get { double m = 0; foreach (var b in Active()) if (b.Up) m = Math.Max(m, b.Fps); return m; } }
        public double CaptureMs { get; private set; }
        public long AckOk { get { long n = 0; foreach (var b in Active()) if (b.Up) n += b.Link.AckOk; return n; } }
        public long AckBad { get { long n = 0; foreach (var b in Active()) if (b.Up) n += b.Link.AckBad; return n; } }
        public bool BarHasLamp { get { return (FirstUp()?.Link.Identity ?? "").Contains(",LAMP=1"); } }
        public bool NeedsIdFirmware { get {                // a caçada precisa saber qual placa é qual
            foreach (var b in Active()) if (b.Up && b.Id == "") return true;
            return false; } }

        public AmbiEngine(AmbiSettings settings) { Settings = settings; }

        // ---- telemetria: o plugin lê no tique do jogo e entrega aqui ----

        public void Feed(SimHub.Plugins.PluginManager pm, GameReaderCommon.GameData data)
        {   // Sem jogo rodando só guarda o estado; a telemetria só é lida no modo de telemetria.
            _inGame = data.GameRunning;
            if (!data.GameRunning || data.NewData == null) { _sessionMaxSpeed = 0; return; }
            if (_worker == null || Settings.GameMode != 1) return;
            var gd = data.NewData;
            object gdp = gd;
            double rl = gd.CarSettings_CurrentGearRedLineRPM;
            if (rl <= 0) rl = gd.CarSettings_RedLineRPM;
            if (rl <= 0) rl = gd.MaxRpm;
            // O velocímetro usa SpeedKmh; o fundo de escala é o mais rápido que de fato ocorreu
            // na sessão (ou a máxima que o jogo informa), com piso de 100 km/h.
            _sessionMaxSpeed = Math.Max(_sessionMaxSpeed, Math.Max(gd.MaxSpeedKmh, gd.SpeedKmh));
            double speedMax = Math.Max(_sessionMaxSpeed, 100);
            // Spotter desligado zera os lados e o nível.
            int sides, level;
            if (!Settings.TelemetrySpotter) { sides = 0; level = 0; }
            else sides = IFlagReader.ReadSpotter(pm, gdp, out level);
            var snap = new AmbiGameState
            {
                Rpm = rl > 0 ? gd.Rpms / rl : 0,
                Throttle = gd.Throttle / 100.0,
                Brake = gd.Brake / 100.0,
                Speed = gd.SpeedKmh / speedMax,
                Flag = Settings.TelemetryFlags ? IFlagReader.ReadFlag(pm, gdp) : IFlagKind.None,
                Sides = sides,
                Level = level
            };
            lock (_gameGate) { _game = snap; }
        }

        AmbiGameState GameNow() { lock (_gameGate) { return _game; } }

        public void Start()
        {
            if (_worker != null) return;
            _stop = false;
            foreach (var b in _bars) b.ConfigDirty = true;
            _worker = new Thread(Work) { IsBackground = true, Name = "IxteNiaAmbi.worker" };
            _scanner = new Thread(ScanLoop) { IsBackground = true, Name = "IxteNiaAmbi.scanner" };
            _worker.Start();
            _scanner.Start();
            SimHub.Logging.Current.Info("IxteNia Horizon Gen1 (BETA): iniciado (" + BarCount + (BarCount == 1 ? " barra)." : " barras).")); }

        public void Stop()
        {
            if (_worker == null) return;
            _stop = true;
            try { _worker.Join(1500); } catch { }
            try { _scanner.Join(6000); } catch { }   // espera a sonda terminar (timeout 5 s)
            _worker = null; _scanner = null;
            foreach (var b in _bars) { b.Link.Close(); b.Fps = 0; b.Status = "Desligado"; }
            lock (_snapGate) { _snapScreen = new byte[0]; _snapBars = new[] { new byte[0], new byte[0] }; }
            SimHub.Logging.Current.Info("IxteNia Horizon Gen1 (BETA): finalizado.");
        }

        public void ConfigChanged() { foreach (var b in _bars) b.ConfigDirty = true; }   // manda a configuração de novo na próxima volta
        volatile bool _rescan;
        public void Rescan() { _rescan = true; }          // esquecer as portas já vistas e tentar de novo
        public void BarCountChanged()
        {   // voltando pra uma barra: a que não entra mais fecha
            if (BarCount == 1) { _bars[1].Link.Close(); _bars[1].Status = "Fora de uso"; }
            ConfigChanged();
        }
        readonly object _swapGate = new object();          // mudar a posição não pode rodar no meio da conexão
        public void SwapBars()
        {   // troca as duas barras de posição: enlace, ID, estado, IDs e portas salvas
            lock (_swapGate)
            {
                var x = _bars[0]; var y = _bars[1];
                var k = x.Link; x.Link = y.Link; y.Link = k;
                var i = x.Id; x.Id = y.Id; y.Id = i;
                var s = x.Status; x.Status = y.Status; y.Status = s;
                var t = Settings;
                var id = t.Bar1Id; t.Bar1Id = t.Bar2Id; t.Bar2Id = id;          // cada uma segue o seu ID
                var p = t.LastPort; t.LastPort = t.LastPort2; t.LastPort2 = p;  // e a sua porta
                x.ConfigDirty = y.ConfigDirty = true; x.SentScene = y.SentScene = -1;
                x.Sending = y.Sending = false;
            }
        }

        public void Flash(int slot) { _bars[slot].FlashUntil = Environment.TickCount + 2000; }  // pisca pra identificar a barra

        // Cortes pra tela da bandeja (os brutos; o processado é o que foi mandado).
        readonly object _snapGate = new object();
        byte[] _snapScreen = new byte[0];
        byte[][] _snapBars = new[] { new byte[0], new byte[0] };
        public void Snapshot(out byte[] screen, out byte[] output)
        {   // a saída vai inteira, as duas barras emendadas; a do lado 2 vai antes quando só ela é desse lado
            byte[][] all; Snapshot(out screen, out all);
            if (all.Length == 1) { output = all[0]; return; }
            bool swap = Settings.Side2 == SIDE_LEFT && Settings.Side1 != SIDE_LEFT;
            var first = swap ? all[1] : all[0];
            var second = swap ? all[0] : all[1];
            output = new byte[first.Length + second.Length];
            System.Buffer.BlockCopy(first, 0, output, 0, first.Length);
            System.Buffer.BlockCopy(second, 0, output, first.Length, second.Length);
        }
        public void Snapshot(out byte[] screen, out byte[][] bars)
        {   // um por barra, na ordem do painel
            lock (_snapGate)
            {
                screen = (byte[])_snapScreen.Clone();
                bars = new byte[BarCount][];
                for (int i = 0; i < bars.Length; i++) bars[i] = (byte[])_snapBars[i].Clone();
            }
        }

        void Work()
        {
            var cap = new CaptureClient();
            var raw = new byte[0];
            while (!_stop)
            {
                var S = Settings;
                int n = BarCount;
                int doing = WhatNow(S);
                // Abajur apagado com o plugin desligado ou, fora de jogo, no modo 2.
                int scene = (!S.Enabled || (!_inGame && S.OutOfGame == 2)) ? 0 : Clamp(S.LampScene, 1, 5);
                int smooth = doing == DoingTelemetry ? 0 : Clamp(S.Smoothing, 0, 9);  // telemetria vai sem suavização

                // Os comandos de configuração correm sob a trava de troca.
                bool anyUp = false, anyFlash = false;
                lock (_swapGate)
                for (int i = 0; i < n; i++)
                {
                    var b = _bars[i];
                    if (!b.Up) { b.Fps = 0; continue; }
                    anyUp = true;
                    if (b.FlashUntil - Environment.TickCount > 0) anyFlash = true;   // o pisca segue pelo caminho normal
                    SendCommands(b, S, scene, smooth);
                }
                if (!anyUp)
                {   // sem barra nenhuma: some o corte da tela da bandeja
                    lock (_snapGate) { _snapScreen = new byte[0]; _snapBars = new[] { new byte[0], new byte[0] }; }
                    Thread.Sleep(100); continue;
                }

                if (doing == DoingLamp && !anyFlash)
                {   // nenhuma barra precisa de quadro — só o abajur; o pisca segue pelo caminho de baixo
                    foreach (var b in Active())
                    { b.Fps = 0; b.Sending = false; if (b.Up) b.Status = "Conectado em " + b.Label + " · " + LampWord(b, scene); }
                    lock (_snapGate) { _snapScreen = new byte[0]; _snapBars = new[] { new byte[0], new byte[0] }; }
                    Thread.Sleep(150); continue;
                }

                int requested = Clamp(S.Zones, 4, MaxZonesOfBars(n));
                bool anySplit = false;
                for (int i = 0; i < n; i++) if (SideOf(i) != SIDE_BOTH) anySplit = true;
                int capZones = anySplit ? requested * 2 : requested;   // o que a tela é dividida a fim de pegar

                int t0 = Environment.TickCount;
                byte[] full;
                if (doing == DoingLamp) full = new byte[capZones * 3];   // quadro preto; só o pisca usa
                else if (doing == DoingTelemetry) { full = AmbiTelemetry.Render(GameNow(), S, capZones, t0, false); raw = new byte[0]; }
                else
                {
                    if (raw.Length != capZones * 3) raw = new byte[capZones * 3];
                    if (!cap.Get(S, raw, capZones, out string cerr))
                    {
                        CaptureError = cerr;
                        for (int i = 0; i < n; i++) if (_bars[i].Up) _bars[i].Status = "Captura: " + cerr;
                        Thread.Sleep(300); continue;
                    }
                    CaptureError = ""; CaptureMs = cap.CaptureMs; ScreenW = cap.ScreenW; ScreenH = cap.ScreenH;
                    // Processa uma vez; cada barra corta o seu pedaço e inverte se preciso.
                    full = Process(raw, capZones, S, false);
                }

                var snaps = new byte[][] { new byte[0], new byte[0] };
                lock (_swapGate) for (int i = 0; i < n; i++)
                {
                    var b = _bars[i];
                    if (!b.Up) { continue; }
                    bool flash = b.FlashUntil - t0 > 0;
                    if (doing == DoingLamp && !flash)
                    { b.Sending = false; b.Fps = 0; b.Status = "Conectado em " + b.Label + " · " + LampWord(b, scene); continue; }
                    var frame = Slice(full, capZones, requested, SideOf(i));
                    if (i == 0 ? S.Reverse : S.Reverse2) frame = Mirror(frame, requested);
                    if (flash) frame = FlashFrame(requested, t0);
                    if (!b.Sending) { b.Sending = true; b.Link.ResetAckTimer(); }   // começa a contar as respostas agora
                    if (!b.Link.Write(Frame(++b.Seq, frame)))
                    { b.Status = "Conexão perdida · procurando de novo…"; continue; }   // a sonda reconecta
                    // Sem resposta da barra há mais de 3 s: fecha e deixa a sonda reconectar.
                    if (Environment.TickCount - b.Link.LastAckTick > 3000)
                    { SimHub.Logging.Current.Info("IxteNia Horizon: a barra " + (i + 1) + " parou de responder em " + b.Link.Port + ", reconectando."); b.Link.Close(); b.Status = "Parou de responder · procurando de novo…"; continue; }
                    snaps[i] = frame;
                    b.Frames++;
                    int el = Environment.TickCount - b.FpsT0;
                    if (el >= 1000) { b.Fps = b.Frames * 1000.0 / el; b.Frames = 0; b.FpsT0 = Environment.TickCount; }
                    b.Status = "Conectado em " + b.Label + (flash ? " · piscando" : doing == DoingTelemetry ? " · telemetria" : "");
                }

                lock (_snapGate) { _snapScreen = (byte[])raw.Clone(); _snapBars = snaps; }

                // FPS: dorme o que faltar
                var target = 1000 / Clamp(S.Fps, 10, 60);
                var spent = Environment.TickCount - t0;
                if (target - spent > 0) Thread.Sleep(target - spent);
            }
            cap.Dispose();
        }

        // Configuração e parâmetros do abajur, só quando mudam, com folga entre um comando e outro.
        void SendCommands(AmbiBar b, AmbiSettings S, int scene, int smooth)
        {
            var l = b.Link;
            if (b.ConfigDirty)
            {
                b.ConfigDirty = false;
                int leds = Clamp(S.LedCount, 1, 144);
                if (!(l.Identity ?? "").Contains(",LEDS=" + leds + ","))
                { Send(l, "L" + leds); Thread.Sleep(CommandGapMs); }
                Send(l, "B" + Clamp(S.Brightness, 0, 255));
                Send(l, "M" + Clamp(S.MaxMa, 100, 20000));
                b.LampRepeat = LampRepeats; b.SentSmooth = -1;
            }
            if (scene != b.SentScene) { b.SentScene = scene; b.LampRepeat = LampRepeats; }  // cena nova
            if (b.LampRepeat > 0)
            {
                b.LampRepeat--;
                Send(l, "C" + (S.LampColor & 0xFFFFFF));
                Send(l, "A" + Clamp(S.LampBrightness, 0, 255));
                Send(l, "V" + Clamp(S.LampSpeed, 1, 9));
                Send(l, "I" + scene);
            }
            if (smooth != b.SentSmooth) { Send(l, "S" + smooth); b.SentSmooth = smooth; }
        }

        // Qual lado dessa barra; com uma barra só, ou valor fora da faixa, os dois lados
        int SideOf(int slot)
        {
            if (BarCount == 1) return SIDE_BOTH;
            int s = slot == 0 ? Settings.Side1 : Settings.Side2;
            return s >= 0 && s <= 2 ? s : SIDE_BOTH;
        }
        // O pedaço da captura que cabe numa barra: a captura inteira, uma das metades,
        // ou as duas metades em média.
        internal static byte[] Slice(byte[] full, int capZones, int zones, int side)
        {
            var frame = new byte[zones * 3];
            if (capZones == zones) { System.Buffer.BlockCopy(full, 0, frame, 0, frame.Length); return frame; }
            if (side == SIDE_RIGHT || side == SIDE_LEFT)   // cada barra que peça a SUA metade
                System.Buffer.BlockCopy(full, side == SIDE_LEFT ? 0 : zones * 3, frame, 0, frame.Length);
            else
                for (int z = 0; z < zones; z++)                                     // a mesma tela nos dois
                    for (int c = 0; c < 3; c++) frame[z * 3 + c] = (byte)((full[z * 6 + c] + full[z * 6 + 3 + c] + 1) / 2);
            return frame;
        }

        static byte[] Mirror(byte[] o, int zones)
        {   // inverte a ordem das zonas
            var r = new byte[o.Length];
            for (int z = 0; z < zones; z++) Buffer.BlockCopy(o, z * 3, r, (zones - 1 - z) * 3, 3);
            return r;
        }

        static byte[] FlashFrame(int zones, int tick)
        {   // pisca a 4 Hz: 125 ms aceso, 125 ms apagado
            var f = new byte[zones * 3];
            if ((tick & 0x7FFFFFFF) / 125 % 2 == 0)
                for (int i = 0; i < f.Length; i++) f[i] = 200;
            return f;
        }

        static void Send(AmbiLink link, string cmd)
        { link.Command(cmd); Thread.Sleep(CommandGapMs); }   // folga entre comandos

        int WhatNow(AmbiSettings S)
        {
            if (!S.Enabled) return DoingLamp;
            if (_inGame)
            {
                if (S.GameMode == 1) return DoingTelemetry;
                return S.GameMode == 2 ? DoingLamp : DoingScreen;
            }
            return S.OutOfGame == 1 ? DoingScreen : DoingLamp;
        }
        static string LampWord(AmbiBar b, int scene) { return scene == 0 ? "apagada" : ((b.Link.Identity ?? "").Contains(",LAMP=1") ? "abajur: " + SceneNames[scene] : "atualize o firmware para usar o abajur"); }

        // A thread que caça as placas: só roda quando falta alguma barra. Sem achar, tenta de novo
        // em 2 s se há porta conhecida, 5 s sem.
        readonly Dictionary<string, int> _seenBad = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _usbNotBar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string _usbSet = "";

        void ScanLoop()
        {
            int nextScan = Environment.TickCount;
            while (!_stop)
            {
                if (_rescan) { _rescan = false; foreach (var b in _bars) b.Link.Close(); _seenBad.Clear(); _usbNotBar.Clear(); nextScan = Environment.TickCount; }
                bool anyDown = false;
                foreach (var b in Active()) if (!b.Up) anyDown = true;
                if (!anyDown || Environment.TickCount - nextScan < 0) { Thread.Sleep(150); continue; }
                foreach (var b in Active()) if (!b.Up) b.Status = "Procurando a barra…";
                string err;
                if (ScanOnce(out err)) { nextScan = Environment.TickCount; continue; }
                foreach (var b in Active()) if (!b.Up) b.Status = "Não encontrada" + (err != "" ? " · " + err : "");
                bool lastKnown = !string.IsNullOrEmpty(Settings.LastPort) || (BarCount == 2 && !string.IsNullOrEmpty(Settings.LastPort2));
                nextScan = Environment.TickCount + (lastKnown ? 2000 : 5000);   // porta conhecida: reconexão rápida
            }
        }

        bool ScanOnce(out string lastError)
        {
            lastError = "";
            var S = Settings;
            bool tryUsb = S.LinkMode != LINK_BLUETOOTH;
            bool tryBluetooth = S.LinkMode != LINK_USB;
            var usbPorts = tryUsb ? AmbiLink.UsbPorts() : new List<string>();
            var outs = tryBluetooth ? AmbiLink.BluetoothOutPorts() : new List<string>();
            string set = string.Join(",", usbPorts); if (set != _usbSet) { _usbSet = set; _usbNotBar.Clear(); }  // trocaram as portas: cada uma vale de novo
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in _bars) if (b.Up) taken.Add(b.Link.Port);
            var cands = new List<KeyValuePair<string, bool>>();        // (porta, é a USB)
            // Porta já conhecida do slot em falta (salva na última conexão): confere essa primeiro.
            var lastNow = new List<string>();
            for (int i = 0; i < BarCount; i++) if (!_bars[i].Up) lastNow.Add(i == 0 ? (S.LastPort ?? "") : (S.LastPort2 ?? ""));
            foreach (var last in lastNow)
            {
                if (last == "" || taken.Contains(last) || _usbNotBar.Contains(last)) continue;
                if (usbPorts.Contains(last)) cands.Add(new KeyValuePair<string, bool>(last, true));
                else if (outs.Contains(last)) cands.Add(new KeyValuePair<string, bool>(last, false));
            }
            foreach (var p in usbPorts) if (!taken.Contains(p) && !_usbNotBar.Contains(p) && !lastNow.Contains(p)) cands.Add(new KeyValuePair<string, bool>(p, true));
            foreach (var p in outs) if (!taken.Contains(p) && !lastNow.Contains(p) && (!_seenBad.TryGetValue(p, out int bad) || Environment.TickCount - bad >= 60000)) cands.Add(new KeyValuePair<string, bool>(p, false));
            foreach (var c in cands)
            {
                if (_stop || _rescan) return false;
                var p = c.Key; bool u = c.Value; bool kp = lastNow.Contains(p);
                foreach (var b in Active()) if (!b.Up) b.Status = "Procurando " + (u ? "no cabo" : "no Bluetooth") + "… (" + p + ")";
                var probe = new AmbiLink();
                if (!probe.TryConnect(p, u, FAST_CONNECT_MS)) { lastError = probe.LastError; if (u && !kp) _usbNotBar.Add(p); if (!u && !kp) _seenBad[p] = Environment.TickCount; continue; }
                if (Place(probe)) return true;
                probe.Close();
                if (u) _usbNotBar.Add(p); else _seenBad[p] = Environment.TickCount;
            }
            return false;
        }

        // Põe a placa achada num slot: a mesma barra já ligada só troca do Bluetooth pro cabo;
        // senão o slot livre que conhece esse ID, depois um livre sem ID, depois qualquer livre.
        bool Place(AmbiLink probe)
        {
            var S = Settings;
            string id = Field(probe.Identity, "ID");
            lock (_swapGate)
            {
                int n = BarCount;
                int slot = -1;
                if (id != "")
                    for (int i = 0; i < n; i++) if (_bars[i].Up && _bars[i].Id == id)
                        {
                            if (!probe.ViaUsb || _bars[i].Link.ViaUsb) return false;   // a mesma barra, já ligada
                            slot = i;   // pelo cabo: troca o Bluetooth pelo cabo
                        }
                if (id != "")
                    for (int i = 0; i < n && slot < 0; i++) if (!_bars[i].Up && KnownId(i) == id) slot = i;
                for (int i = 0; i < n && slot < 0; i++) if (!_bars[i].Up && KnownId(i) == "") slot = i;
                for (int i = 0; i < n && slot < 0; i++) if (!_bars[i].Up) slot = i;
                if (slot < 0) return false;
                var b = _bars[slot];
                var oldLink = b.Link;
                b.Link = probe; b.Id = id; oldLink.Close();
                b.ConfigDirty = true; b.SentScene = -1; b.SentSmooth = -1; b.Sending = false;
                b.FpsT0 = Environment.TickCount; b.Frames = 0;
                b.Status = "Conectado em " + b.Label;
                if (slot == 0) S.LastPort = probe.Port; else S.LastPort2 = probe.Port;
                if (id != "") { if (slot == 0) S.Bar1Id = id; else S.Bar2Id = id; }
                if (id != "" && slot == 0 && S.Bar2Id == id) S.Bar2Id = "";   // mesmo físico nos dois slots: não
                if (id != "" && slot == 1 && S.Bar1Id == id) S.Bar1Id = "";   // fica no outro
                Ports.NoteOther(probe.Port);
                SimHub.Logging.Current.Info("IxteNia Horizon: barra " + (slot + 1) + " conectada em " + b.Label + " (" + probe.Identity + ")");
                return true;
            }
        }

        string KnownId(int slot)
        {
            return (slot == 0 ? Settings.Bar1Id : Settings.Bar2Id) ?? "";
        }

        // ---- pipeline ----
        const int MAX_ZONES = 48;

        internal static byte[] Process(byte[] raw, int zones, AmbiSettings S) => Process(raw, zones, S, S.Reverse);
        internal static byte[] Process(byte[] raw, int zones, AmbiSettings S, bool reverse)
        {
            var outp = new byte[zones * 3];
            double sat = S.Saturation;
            for (int i = 0; i < zones; i++)
            {
                double r = raw[i * 3], g = raw[i * 3 + 1], b = raw[i * 3 + 2];
                if (Math.Max(r, Math.Max(g, b)) < S.BlackCut) { r = g = b = 0; }   // preto morto: o piso da tela apaga mesmo
                else
                {
                    double gray = (r + g + b) / 3.0;
                    r = gray + (r - gray) * sat; g = gray + (g - gray) * sat; b = gray + (b - gray) * sat;
                }
                int j = (reverse ? zones - 1 - i : i) * 3;
                // Curva de brilho (gamma 1.8): a luz fraca dos pretos da tela quase apaga.
                outp[j] = Curve(r); outp[j + 1] = Curve(g); outp[j + 2] = Curve(b);
            }
            return outp;
        }
        static byte Curve(double v) => v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)Math.Round(255.0 * Math.Pow(v / 255.0, 1.8));

        internal static byte[] Frame(byte seq, byte[] rgb)
        {
            int n = rgb.Length;   // quadro: 0xA5 <seq> <len lo> <len hi> <rgb> <xor>
            var f = new byte[n + 5];
            f[0] = 0xA5; f[1] = seq; f[2] = (byte)(n & 0xFF); f[3] = (byte)(n >> 8);
            byte x = (byte)(seq ^ f[2] ^ f[3]);
            for (int i = 0; i < n; i++) { f[4 + i] = rgb[i]; x ^= rgb[i]; }
            f[4 + n] = x;
            return f;
        }

        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }
        int MaxZonesOfBars(int count)
        {   // a capacidade é a menor das barras conectadas; placa sem ZONES= vale 36
            int cap = MAX_ZONES;
            for (int s = 0; s < count; s++) if (_bars[s].Up)
                {
                    var m = Regex.Match(_bars[s].Link.Identity ?? "", @"ZONES=(\d+)");
                    int z = m.Success && int.TryParse(m.Groups[1].Value, out int zv) && zv >= 4 ? Math.Min(zv, MAX_ZONES) : 36;
                    cap = Math.Min(cap, z);
                }
            return cap;
        }

        static string Field(string identity, string key)
        {
            foreach (var part in (identity ?? "").Split(','))
                if (part.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) return part.Substring(key.Length + 1).Trim();
            return "";
        }

        static int CompareVersion(string a, string b)
        {
            System.Version va, vb;
            if (!System.Version.TryParse(a, out va)) va = new System.Version(0, 0);
            if (!System.Version.TryParse(b, out vb)) vb = new System.Version(0, 0);
            return va.CompareTo(vb);
        }

        internal static readonly string[] SceneNames = { "apagada", "cor fixa", "respirar", "onda", "arco-íris", "brasa" };
    }
}
