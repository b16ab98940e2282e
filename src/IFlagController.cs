using System;
using System.Collections.Generic;
using System.Globalization;

namespace User.IxteNia
{
    /// <summary>
    /// Envia o estado da IFlag (racecontrol) pelo USB do DeviceLink e mantém o
    /// visual da placa: orientação, cor da marcha, cor do spotter, fonte,
    /// animação, tela parada e desenho das bandeiras.
    /// </summary>
    public sealed class IFlagController
    {
        private readonly DeviceLink _link;
        private readonly IxteNiaSettings _s;
        private readonly IFlagUnit _unit;
        private readonly IFlagFeed _feed;
        private bool _configSent;
        private const double StartSeconds = 5d;
        private DateTime _lastSend = DateTime.MinValue;
        private DateTime _manualUntil = DateTime.MinValue;
        private IFlagState _manual = IFlagState.Idle;
        private IFlagState _current = IFlagState.Idle;
        private DateTime _idleSince = DateTime.MinValue;
        private DateTime _sweepStart = DateTime.MinValue;
        private DateTime _sweepUntil = DateTime.MinValue;

        public IFlagController(DeviceLink link, IxteNiaSettings settings, IFlagUnit unit, IFlagFeed feed)
        {
            _link = link;
            _s = settings;
            _unit = unit;
            _feed = feed;
        }

        public IFlagState Current
        {
            get { return _current; }
        }

        public bool IsConnected
        {
            get { return _link != null && _link.IsConnected; }
        }

        /// <summary>Porta COM da placa (vazio sem link).</summary>
        public string PortName
        {
            get { return _link == null ? "" : _link.PortName; }
        }

        /// <summary>Firmware reportado, vazio sem link.</summary>
        public string FirmwareVersion
        {
            get { return _link == null ? "" : _link.FirmwareVersion; }
        }

        /// <summary>Última mensagem de status do link.</summary>
        public string LastStatus
        {
            get { return _link == null ? "" : _link.LastStatus; }
        }

        public void Update()
        {
            if (_link == null)
            {
                return;
            }

            if (!IsConnected)
            {
                _configSent = false;
                _adopted = false;
            }
            else if (!_configSent)
            {
                // Primeira leitura após abrir a porta: a placa fala as cores dela
                // e quem segue é ela.
                if (!_adopted)
                {
                    _adopted = true;
                    AdoptFromBoard();
                }
                SendConfig();
            }

            DateTime now = DateTime.UtcNow;
            bool manualOverride = now < _manualUntil;
            IFlagState state = manualOverride ? _manual : _feed.Build(_unit, SupportsExtra);
            if (state.Screen == IFlagScreen.Pit && !HasCap("PITOVER"))
            {
                state = new IFlagState(IFlagScreen.Pit, state.Value & 0x7f);
            }

            // Largada: nos primeiros segundos depois que a corrida começa,
            // mostra a tela de largada no lugar do estado da feed.
            if (!manualOverride && _s.IFlagStartLights && SupportsIdle2 && _feed.Running)
            {
                double sinceStart = (now - _feed.StartAt).TotalSeconds;
                if (sinceStart < StartSeconds)
                {
                    state = new IFlagState(IFlagScreen.Start, 0);
                }
            }

            _current = state;

            // Marca desde quando a tela está parada; o teste manual não conta.
            bool idleNow = state.Screen == IFlagScreen.Idle && !manualOverride;
            if (idleNow)
            {
                if (_idleSince == DateTime.MinValue)
                {
                    _idleSince = now;
                }
            }
            else
            {
                _idleSince = DateTime.MinValue;
            }

            if (IsConnected && SupportsIdle2)
            {
                IdleExtras(now, manualOverride && _manual.Screen == IFlagScreen.Idle);
            }

            int interval = Math.Max(10, _s.IFlagSendIntervalMs);
            if ((now - _lastSend).TotalMilliseconds < interval)
            {
                return;
            }
            _lastSend = now;

            Send(state);
        }

        /// <summary>
        /// Reenvia o visual de uma vez: orientação, cores, fonte e desenho das
        /// bandeiras. Chamado quando a porta abre e de novo enquanto não sair inteiro.
        /// </summary>
        public void SendConfig()
        {
            if (_link == null)
            {
                return;
            }

            bool ok = true;
            // Três vezes e cada comando sai separado; quem já foi enviado
            // apenas repete.
            for (int pass = 0; pass < 3; pass++)
            {
                ok &= SendOrientation();
                ok &= SendColors();
                ok &= SendFont();
                ok &= SendAnim();
                ok &= SendIdleStyle();
                ok &= SendIdleColor();
                ok &= SendFlagStyles(false);
                if (pass < 2)
                {
                    System.Threading.Thread.Sleep(15);
                }
            }
            _configSent = ok;
            _sentTemp = -1;
            _clockSent = DateTime.MinValue;
        }

        private bool _adopted;

        /// <summary>
        /// Quando a placa acaba de ser reconhecida, o visual que importa é o DELA:
        /// cores, fonte, animação, estilo da tela parada, cor do IDLE e orientação
        /// chegam lidas do handshake e entram na config. Chamado uma vez, assim
        /// que a porta abre.
        /// </summary>
        private void AdoptFromBoard()
        {
            DeviceIdentity id = _link == null ? null : _link.Identity;
            if (id == null || !HasCap("SYNC") || string.IsNullOrEmpty(id.Raw))
            {
                return;
            }

            Dictionary<string, string> f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in id.Raw.Trim().Split(','))
            {
                int eq = part.IndexOf('=');
                if (eq > 0)
                {
                    f[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
                }
            }

            bool changed = false;
            int v;

            v = Hex6(f, "GEARC");
            if (v >= 0 && v != Pack(_s.IFlagGearR, _s.IFlagGearG, _s.IFlagGearB))
            {
                _s.IFlagGearR = (v >> 16) & 0xFF;
                _s.IFlagGearG = (v >> 8) & 0xFF;
                _s.IFlagGearB = v & 0xFF;
                changed = true;
            }
            v = Hex6(f, "SPOTC");
            if (v >= 0 && v != Pack(_s.IFlagSpotterR, _s.IFlagSpotterG, _s.IFlagSpotterB))
            {
                _s.IFlagSpotterR = (v >> 16) & 0xFF;
                _s.IFlagSpotterG = (v >> 8) & 0xFF;
                _s.IFlagSpotterB = v & 0xFF;
                changed = true;
            }
            v = Hex6(f, "IDLEC");
            if (v >= 0 && v != (_s.IFlagIdleColor & 0xFFFFFF))
            {
                _s.IFlagIdleColor = v;
                changed = true;
            }
            if (Num(f, "FONT", out v) && v != _s.IFlagFont)
            {
                _s.IFlagFont = v;
                changed = true;
            }
            if (Num(f, "SANIM", out v) && v <= 6 && v != _s.IFlagSpotterAnim)
            {
                _s.IFlagSpotterAnim = v;
                changed = true;
            }
            if (Num(f, "IDLES", out v) && v != _s.IFlagIdleStyle)
            {
                _s.IFlagIdleStyle = v;
                changed = true;
            }
            if (_unit != null)
            {
                if (Num(f, "ROT", out v) && v <= 3 && v != _unit.Rotate)
                {
                    _unit.Rotate = v;
                    changed = true;
                }
                if (Num(f, "MIRROR", out v) && v <= 1 && (v == 1) != _unit.Mirror)
                {
                    _unit.Mirror = v == 1;
                    changed = true;
                }
            }

            if (!changed)
            {
                return;
            }
            SyncVersion++;
            SimHub.Logging.Current.Info(string.Concat(
                "IxteNia: Race Control", string.IsNullOrEmpty(_link.PortName) ? "" : " em " + _link.PortName,
                ": visual lido da placa (marcha #", Pack(_s.IFlagGearR, _s.IFlagGearG, _s.IFlagGearB).ToString("X6"),
                ", spotter #", Pack(_s.IFlagSpotterR, _s.IFlagSpotterG, _s.IFlagSpotterB).ToString("X6"),
                ", fonte ", _s.IFlagFont.ToString(), ", animacao ", _s.IFlagSpotterAnim.ToString(),
                ", tela parada ", _s.IFlagIdleStyle.ToString(), _unit == null ? "" : ", giro " + (_unit.Rotate * 90).ToString() + (_unit.Mirror ? " espelhado" : ""), ")."));
        }

        /// <summary>Versão monotônica do visual da placa: sobe toda vez que a configuração é lida da placa e muda algo.</summary>
        public static int SyncVersion { get; private set; }

        private static int Pack(int r, int g, int b)
        {
            return ((r & 0xFF) << 16) | ((g & 0xFF) << 8) | (b & 0xFF);
        }

        private static int Hex6(Dictionary<string, string> f, string key)
        {
            string s;
            int v;
            return f.TryGetValue(key, out s) && s.Length == 6
                && int.TryParse(s, NumberStyles.HexNumber, null, out v) ? v : -1;
        }

        private static bool Num(Dictionary<string, string> f, string key, out int v)
        {
            v = 0;
            string s;
            return f.TryGetValue(key, out s) && int.TryParse(s, out v) && v >= 0 && v <= 255;
        }

        /// <summary>Orientação do visual (giro em 90°) e espelho horizontal.</summary>
        public bool SendOrientation()
        {
            if (_link == null)
            {
                return false;
            }
            int rot = _unit != null ? (_unit.Rotate & 3) : 0;
            bool mirror = _unit != null && _unit.Mirror;
            return _link.Write("#O" + Hex2(rot | (mirror ? 0x04 : 0x00)) + "\n");
        }

        /// <summary>Cores da marcha e do spotter. Retorna se mandou inteiro.</summary>
        public bool SendColors()
        {
            if (_link == null)
            {
                return false;
            }
            bool a = _link.Write("#G" + Rgb(_s.IFlagGearR, _s.IFlagGearG, _s.IFlagGearB) + "\n");
            bool b = _link.Write("#S" + Rgb(_s.IFlagSpotterR, _s.IFlagSpotterG, _s.IFlagSpotterB) + "\n");
            return a && b;
        }

        /// <summary>Fonte do display (#T). Retorna se mandou inteiro.</summary>
        public bool SendFont()
        {
            if (_link == null)
            {
                return false;
            }
            return _link.Write("#T" + Hex2(_s.IFlagFont) + "\n");
        }

        /// <summary>Animação do modo Spotter (#N). Retorna se mandou inteiro.</summary>
        public bool SendAnim()
        {
            if (_link == null)
            {
                return false;
            }
            return _link.Write("#N" + Hex2(_s.IFlagSpotterAnim) + "\n");
        }

        /// <summary>
        /// Reenvia os estilos das bandeiras. Sem <paramref name="all"/>, só os kinds
        /// com estilo diferente do padrão.
        /// </summary>
        public bool SendFlagStyles(bool all)
        {
            if (_link == null || !SupportsExtra)
            {
                return true;
            }
            bool ok = true;
            for (int kindToSend = 1; kindToSend < 19; kindToSend++)
            {
                if (StyleOf(_s, kindToSend) != 0 || all)
                {
                    ok &= SendFlagStyle(kindToSend);
                }
            }
            return ok;
        }

        /// <summary>Desenho + cor de 1 bandeira (#F).</summary>
        public bool SendFlagStyle(int kind)
        {
            if (_link == null || !SupportsExtra)
            {
                return true;
            }
            int c = ColorOf(_s, kind);
            return _link.Write("#F" + Hex2(kind) + Rgb((c >> 16) & 0xFF, (c >> 8) & 0xFF, c & 0xFF)
                + Hex2(StyleOf(_s, kind)) + "\n");
        }

        public static int StyleOf(IxteNiaSettings s, int kind)
        {
            int[] styles = s.IFlagFlagStyle;
            int v = styles != null && kind >= 0 && kind < styles.Length ? styles[kind] : 0;
            return v >= 0 && v <= 4 ? v : 0;
        }

        public static int ColorOf(IxteNiaSettings s, int kind)
        {
            int[] colors = s.IFlagFlagColor;
            return colors != null && kind >= 0 && kind < colors.Length ? (colors[kind] & 0xFFFFFF) : 0xFFFFFF;
        }

        /// <summary>Placa de firmware novo: hora, valor da tela parada e largada.</summary>
        public bool SupportsIdle2
        {
            get { return HasCap("IDLE2"); }
        }

        private DateTime _clockSent = DateTime.MinValue;
        private DateTime _tempSent = DateTime.MinValue;
        private int _sentTemp = -1;

        /// <summary>Hora (a cada 30s) e valor da tela parada (ao mudar ou a cada 5s).</summary>
        private void IdleExtras(DateTime now, bool testingIdle)
        {
            if ((now - _clockSent).TotalSeconds >= 30)
            {
                DateTime local = DateTime.Now;
                if (_link.Write("#H" + Hex2(local.Hour) + Hex2(local.Minute) + "\n"))
                {
                    _clockSent = now;
                }
            }
            int temp = _s.IFlagIdleRotate && !testingIdle ? IFlagIdle.Current(_s) : 0xFF;
            if (temp != _sentTemp || (now - _tempSent).TotalSeconds >= 5)
            {
                if (_link.Write("#J" + Hex2(temp) + "\n"))
                {
                    _sentTemp = temp;
                    _tempSent = now;
                }
            }
        }

        /// <summary>Cor do IDLE em tela parada (#K).</summary>
        public bool SendIdleColor()
        {
            if (_link == null || !SupportsIdle2)
            {
                return true;
            }
            int c = _s.IFlagIdleColor & 0xFFFFFF;
            return _link.Write("#K" + Rgb((c >> 16) & 0xFF, (c >> 8) & 0xFF, c & 0xFF) + "\n");
        }

        /// <summary>True quando a placa conhece os comandos extras (desenho e cor das bandeiras).</summary>
        public bool SupportsExtra
        {
            get { return HasCap("EXTRA"); }
        }

        private bool HasCap(string cap)
        {
            DeviceIdentity id = _link == null ? null : _link.Identity;
            if (id == null || string.IsNullOrEmpty(id.Caps))
            {
                return false;
            }
            foreach (string part in id.Caps.Split(new char[] { ',', ' ', '|' }))
            {
                if (string.Equals(part.Trim(), cap, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return id.Raw != null && id.Raw.IndexOf("," + cap, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Estilo da tela parada (#I).</summary>
        public bool SendIdleStyle()
        {
            if (_link == null)
            {
                return false;
            }
            return _link.Write("#I" + Hex2(_s.IFlagIdleStyle) + "\n");
        }

        private void Send(IFlagState state)
        {
            if (_link == null)
            {
                return;
            }

            // A cor que a tela de marcha pinta fica publicada em LiveColor/LiveBlink.
            HasLive = false;

            // Barra de RPM numa placa #L: a cor e o piscar da marcha seguem o
            // RPM em tempo real. Varredura de teste manda o RPM dela; sem
            // firmware com #L a barra simplesmente fica parada como antes.
            if (state.Screen == IFlagScreen.Gear && IFlagShift.Active(_s))
            {
                double rpm = _sweepUntil > DateTime.UtcNow ? IFlagShift.Sweep(_sweepStart, DateTime.UtcNow)
                           : (_manualUntil > DateTime.UtcNow ? 0.0 : _feed.Rpm);
                int shiftColor;
                bool shiftBlink;
                IFlagShift.Look(_s, rpm, out shiftColor, out shiftBlink);
                LiveColor = shiftColor;
                LiveBlink = shiftBlink;
                HasLive = true;
                if (SupportsLive)
                {
                    _link.Write("#L" + Rgb((shiftColor >> 16) & 0xFF, (shiftColor >> 8) & 0xFF, shiftColor & 0xFF)
                        + Hex2(shiftBlink ? 1 : 0) + "\n");
                }
            }

            int bright = Percent255(_s.IFlagBrightness);

            if (state.Screen == IFlagScreen.Idle)
            {
                // Brilho próprio da tela parada quando a agenda bater.
                if (IdleOwnBrightNow(_s, DateTime.Now))
                {
                    bright = Percent255(_s.IFlagIdleBrightness);
                }
                // Tela parada esquecida: depois do tempo escolhido, apaga de vez.
                DateTime now = DateTime.UtcNow;
                if (now >= _manualUntil && _s.IFlagIdleOffMinutes > 0
                    && _idleSince != DateTime.MinValue
                    && (now - _idleSince).TotalMinutes >= _s.IFlagIdleOffMinutes)
                {
                    bright = 0;
                }
            }

            _link.Write(BuildFrame(state, bright));
        }

        public static bool IdleOwnBrightNow(IxteNiaSettings s, DateTime now)
        {
            if (!s.IFlagIdleOwnBright)
            {
                return false;
            }
            if (!s.IFlagIdleBrightSchedule)
            {
                return true;
            }
            // Janela simples em horas inteiras; de=a é o dia todo.
            int from = ((s.IFlagIdleBrightFrom % 24) + 24) % 24;
            int to = ((s.IFlagIdleBrightTo % 24) + 24) % 24;
            int hour = now.Hour;
            if (from == to)
            {
                return true;
            }
            return from < to ? (hour >= from && hour < to) : (hour >= from || hour < to);
        }

        /// <summary>True quando o último envio calculou a cor ao vivo da marcha.</summary>
        public bool HasLive { get; private set; }

        /// <summary>Cor ao vivo da marcha (RGB).</summary>
        public int LiveColor { get; private set; }

        /// <summary>Piscar ao vivo da marcha.</summary>
        public bool LiveBlink { get; private set; }

        /// <summary>True quando a placa aceita a cor ao vivo da marcha (#L).</summary>
        public bool SupportsLive
        {
            get
            {
                DeviceIdentity id = _link == null ? null : _link.Identity;
                if (id == null || string.IsNullOrEmpty(id.Caps))
                {
                    return false;
                }
                foreach (string part in id.Caps.Split(new char[] { ',', ' ', '|' }))
                {
                    if (string.Equals(part.Trim(), "LIVE", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return id.Raw != null && id.Raw.IndexOf(",LIVE", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Varredura de RPM de 0 a 100%: o indicador de marcha vira uma barra com cores
        /// e piscadas da marcha sequencial escolhida. A barra ao vivo só aparece com placa #L.
        /// </summary>
        public void SendRpmSweep()
        {
            _sweepStart = DateTime.UtcNow;
            _sweepUntil = _sweepStart.AddSeconds(Math.Max(3.5, _s.IFlagTestHoldSeconds));
            _manual = new IFlagState(IFlagScreen.Gear, 4);
            _manualUntil = _sweepUntil;
            _lastSend = DateTime.MinValue;
            Send(_manual);
        }

        /// <summary>Manda uma tela manual por uns segundos (teste pelo painel), sobrepondo a feed.</summary>
        public void SendTest(IFlagScreen screen, int value)
        {
            _sweepUntil = DateTime.MinValue;
            // No teste do spotter só acendem os lados que a unidade tem; sem
            // nenhum, cai na tela parada.
            if (screen == IFlagScreen.Spotter && _unit != null)
            {
                int side = value & 0x0F & _unit.SpotterSide;
                if (side == 0)
                {
                    screen = IFlagScreen.Idle;
                    value = 0;
                }
                else
                {
                    value = (value & 0xF0) | side;
                }
            }
            _manual = new IFlagState(screen, value);
            _manualUntil = DateTime.UtcNow.AddSeconds(Math.Max(1, _s.IFlagTestHoldSeconds));
            _lastSend = DateTime.MinValue;
            Send(_manual);
        }

        public void StopTest()
        {
            _sweepUntil = DateTime.MinValue;
            _manualUntil = DateTime.MinValue;
            _lastSend = DateTime.MinValue;
        }

        private static string BuildFrame(IFlagState state, int brightness)
        {
            // "#" + 00 + tela + valor + brilho, dois dígitos hex cada.
            return "#" + Hex2(0) + Hex2((int)state.Screen) + Hex2(state.Value) + Hex2(brightness) + "\n";
        }

        private static string Rgb(int r, int g, int b)
        {
            return Hex2(r) + Hex2(g) + Hex2(b);
        }

        private static string Hex2(int v)
        {
            if (v < 0) v = 0;
            if (v > 255) v = 255;
            return v.ToString("X2");
        }

        private static int Percent255(int percent)
        {
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            return (int)Math.Round(percent * 255.0 / 100.0);
        }
    }
}
