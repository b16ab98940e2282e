/*
 * Runs the SimHub plugin for three LED products: brake-light disc boards on serial links, 8x8
 * matrix units through an IFlagHub, and a screen bar through AmbiEngine. Telemetry enters through
 * DataUpdate, which feeds the bar, turns brake and speed into a heat input that StepLamp
 * integrates, and updates the matrix units. Two thread-pool timers keep the matrix updating when
 * DataUpdate stops arriving and save the settings when their JSON changes. SendFrame visits each
 * disc board and points the shared _ch and _inSend fields at it, so Prof and every Send helper act
 * on that board's profile. Each board then gets its changed setting frames and a live frame. The
 * remaining members serve the settings panel with properties and status text, and run firmware
 * flashing tasks that suspend the other device links while they write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Threading;
using GameReaderCommon;
using SimHub.Plugins;
using SimHub.Logging;
using User.IxteNia;

namespace User.IxteNia
{
    /// <summary>
    /// The class is the plugin entry point: SimHub calls Init once, DataUpdate for each telemetry
    /// update, GetWPFSettingsControl for the panel and End on shutdown.
    /// </summary>
    [PluginDescription("IxteNia - Glow Disc Gen1 (abajur e luz de freio por Bluetooth/USB), Race Control Gen1 (matriz 8x8: bandeiras, marcha e spotter) e Horizon Gen1 BETA (barra de LEDs da tela).")]
    [PluginAuthor("Sysano")]
    [PluginName("IxteNia")]
    public class IxteNiaPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        /// <summary>
        /// Persisted settings. PrepareSettings repairs them at start, and SendFrame copies the
        /// first board's profile into them so the auto-save timer stores it.
        /// </summary>
        public IxteNiaSettings Settings;
        /// <summary>
        /// Guards heat integration and send timing in StepLamp, which is reached both from
        /// DataUpdate and from the panel timer through PanelTick.
        /// </summary>
        private readonly object _lampLock = new object();
        /// <summary>
        /// Brake heat, kept in 0..1. Brake input or the panel hold ramp raises it and CoolRate
        /// lowers it; BrightnessFromHeat maps it to 0..255.
        /// </summary>
        private double _heat;
        /// <summary>
        /// Time of the last telemetry-driven step. PanelTick does nothing while this is less than
        /// 200 ms old.
        /// </summary>
        private DateTime _lastDataUpdate = DateTime.MinValue;
        /// <summary>
        /// Time of the previous StepLamp call, used to derive dt.
        /// </summary>
        private DateTime _lastTick = DateTime.UtcNow;
        /// <summary>
        /// Time of the last live frame. StepLamp sends again once SendIntervalMs has passed since
        /// then.
        /// </summary>
        private DateTime _lastSend = DateTime.UtcNow;
        /// <summary>
        /// Deadline for the panel test brightness; StepLamp drops _manualBrake once the current
        /// time passes it.
        /// </summary>
        private DateTime _manualHoldUntil = DateTime.MinValue;
        /// <summary>
        /// One LampChannel per DeviceLink. Channel creates each on first sight, and it stays for
        /// the session even while its link is disconnected, keeping the per-board profile and sent
        /// values.
        /// </summary>
        private readonly Dictionary<DeviceLink, LampChannel> _channels = new Dictionary<DeviceLink, LampChannel>();
        /// <summary>
        /// The board SendFrame is currently sending to. WriteRaw, AdoptFromBoard and each Send
        /// helper read and write this field, so they only make sense inside SendFrame's loop.
        /// </summary>
        private LampChannel _ch = new LampChannel();
        /// <summary>
        /// The panel brake hold adds dt/2.5 of heat per step, so heat goes from 0 to full in 2.5 s
        /// whatever HeatGain and CoolRate are.
        /// </summary>
        private const double BrakeHoldRampSeconds = 2.5;
        private DeviceManager _devices;

        // Protocolo do Glow Disc (igual aos firmwares):
        //   #[MODO][BRIGHT][R][G][B] + newline — MODO 0 jogo, 1 standby (placa controla),
        //   2 cor do abajur, 3 cor do logo, 4 brilho do disco, 5 limite mA, 6 brilho do logo, 7 flags.
        private const int ModeGame = 0;
        private const int ModeStandby = 1;
        private const int ModeLampColor = 2;
        private const int ModeLogoColor = 3;
        private const int ModeDiscBright = 4;
        private const int ModePowerLimit = 5;
        private const int ModeLogoBright = 6;
        private const int ModeFlags = 7;
        private const int ModeLedCount = 8;     // LEDs do disco — gravado na placa
        private const int ModeAnimSet = 9;      // uma tecla da animacao personalizada; BRIGHT = indice
        private const int ModeAction = 10;      // acao unica; BRIGHT: 1 = teste das luzes de largada, 3 = inicio de corrida
        /// <summary>
        /// Bits of the flags byte sent with ModeFlags and decoded in AdoptFromBoard. For example,
        /// lamp-only plus logo off gives 1|2 = 3.
        /// </summary>
        private const int FlagLampOnly = 1;
        private const int FlagLogoOff = 2;
        private const int FlagGameOnly = 4;
        private const int FlagGameLogo = 8;
        private const int ColorRepeatFrames = 4; // quantas vezes cada configuracao e repetida (frames perdidos)
        private int _manualBrake = -1;   // -1 sem teste; 0 a 255 = brilho de teste do disco

        // Race Control
        private DateTime _lastIFlagUpdate = DateTime.MinValue;
        /// <summary>
        /// Last conflict text logged for each product, so each warning is logged only when its text
        /// changes.
        /// </summary>
        private string _lastLampConflict = "";
        private string _lastIFlagConflict = "";
        /// <summary>
        /// Status strings for the firmware tasks. The background flashing tasks assign them, and
        /// the panel can read them at any time.
        /// </summary>
        public string FirmwareUpdateStatus { get; private set; } = "";
        public string LampFirmwareStatus { get; private set; } = "";
        public string AmbiFirmwareStatus { get; private set; } = "";
        /// <summary>
        /// True only during SendFrame's loop. While it is true, Prof returns the current board's
        /// profile instead of the edited one, which is how GameView, LogoColor and the Send helpers
        /// pick the right board.
        /// </summary>
        private bool _inSend;
        /// <summary>
        /// Accepts any value. EditProfile and EditChannel clamp it into the board list when they
        /// read it.
        /// </summary>
        private int _editIndex;
        /// <summary>
        /// Profile shown and edited while no board exists. It is built once from Settings and kept
        /// for later calls.
        /// </summary>
        private LampProfile _fallbackProfile;
        /// <summary>
        /// Last GameRunning value from telemetry. GameView and the race-start action both use it.
        /// </summary>
        private bool _inGame;
        /// <summary>
        /// _brakeHold is true while the panel button is held. _brakeSession starts with the press
        /// and stays true until heat has cooled back to zero after release, so the disc stays in
        /// game view for the whole test.
        /// </summary>
        private bool _brakeHold;
        private bool _brakeSession;

        // SimHub às vezes para de chamar o DataUpdate: sem esse relógio próprio o Race Control
        // congelava.
        private System.Threading.Timer _iflagFallback;
        /// <summary>
        /// Latest plugin manager, refreshed on each DataUpdate. The fallback tick passes it to the
        /// matrix update.
        /// </summary>
        private PluginManager _pm;
        /// <summary>
        /// Set after the first fallback log line, so that message appears at most once per session.
        /// </summary>
        private bool _fallbackLogged;

        // Salva as mudancas sozinho.
        private System.Threading.Timer _autoSave;
        /// <summary>
        /// JSON of Settings as last saved, or the baseline taken on the first tick. It is null
        /// until that first tick.
        /// </summary>
        private string _savedJson;
        /// <summary>
        /// Volatile because the flashing tasks clear it on a worker thread while panel calls read
        /// it to refuse a second update.
        /// </summary>
        private volatile bool _firmwareUpdating;

        public PluginManager PluginManager { get; set; }

        public System.Windows.Media.ImageSource PictureIcon { get { return null; } }
        public string LeftMenuTitle { get { return "IxteNia"; } }

        /// <summary>
        /// Null until Init creates the DeviceManager and again after End, so every caller here
        /// checks for null first.
        /// </summary>
        private IFlagHub IFlags { get { return _devices == null ? null : _devices.IFlags; } }

        // ---- Glow Disc: estado por placa conectada ----------
        private sealed class LampChannel
        {
            /// <summary>
            /// Link for this board; Profile is this board's own editable copy of the lamp settings.
            /// </summary>
            public DeviceLink Link;
            public LampProfile Profile;

            /// <summary>
            /// Last value written for each board-stored setting, with -1 forcing a send. Colors are
            /// packed as 0xRRGGBB ints.
            /// </summary>
            public int LampSent = -1;
            public int LogoSent = -1;
            public int DiscSent = -1;
            public int PowerSent = -1;
            public int LogoBrightSent = -1;
            public int FlagsSent = -1;
            /// <summary>
            /// Frames left to write for each setting. A change sets the count to ColorRepeatFrames,
            /// and each successful write lowers it by one.
            /// </summary>
            public int LampRepeat;
            public int LogoRepeat;
            public int DiscRepeat;
            public int PowerRepeat;
            public int LogoBrightRepeat;
            public int FlagsRepeat;

            // Configurações que a placa informa ao se identificar.
            public bool BoardSync;
            /// <summary>
            /// Disc LED count the board reported or was last given, or -1. LedsWant and LedsRepeat
            /// hold a pending count write requested from the panel.
            /// </summary>
            public int BoardLeds = -1;
            public int LedsWant = -1;
            public int LedsRepeat;
            /// <summary>
            /// True when the board reported an animation; only then are animation keys and actions
            /// sent. AnimSent is the latest target animation, and AnimBase is what the board is
            /// taken to hold, so only differing keys are written.
            /// </summary>
            public bool BoardAnim;
            public string AnimSent = "";
            public string AnimBase = "";
            public int AnimRepeat;
            /// <summary>
            /// Pending one-shot action number and how many more times it should be sent.
            /// </summary>
            public int ActionWant;
            public int ActionRepeat;
            /// <summary>
            /// In-game state from the previous round, used to catch the change that triggers the
            /// race-start action.
            /// </summary>
            public bool GameWas;
            /// <summary>
            /// Set on every channel after a disc flash, so the next connect writes the computer's
            /// profile instead of adopting the board's.
            /// </summary>
            public bool PushAfterUpdate;
            /// <summary>
            /// Link state at the previous write. WriteRaw acts when this changes from false to
            /// true.
            /// </summary>
            public bool WasConnected;
        }

        /// <summary>
        /// Returns channels in the DeviceManager's lamp order and creates channels for new links
        /// along the way. The list is empty before Init and after End.
        /// </summary>
        private List<LampChannel> Channels()
        {
            var list = new System.Collections.Generic.List<LampChannel>();
            if (_devices == null) return list;
            foreach (DeviceLink link in _devices.Lamps) list.Add(Channel(link));
            return list;
        }

        /// <summary>
        /// Channel is also called from inside SendFrame's lock on the same dictionary; Monitor
        /// locks are reentrant, so this does not block.
        /// </summary>
        private LampChannel Channel(DeviceLink link)
        {
            lock (_channels)
            {
                LampChannel c;
                if (!_channels.TryGetValue(link, out c))
                {
                    // Recém-conectada pela primeira vez nesta sessão: parte das configurações
                    // salvas no computador e segue elas até a placa se identificar.
                    c = new LampChannel { Link = link, Profile = LampProfile.From(Settings) };
                    _channels[link] = c;
                }
                return c;
            }
        }

        // Fora do envio, mostramos e editamos o perfil da placa escolhida
        // (ou de um perfil solto, enquanto nenhuma estiver conectada).
        private LampProfile Prof { get { return _inSend && _ch.Profile != null ? _ch.Profile : EditProfile; } }
        /// <summary>
        /// Changing the edited board bumps LampSyncVersion, so anything watching that number sees
        /// the switch.
        /// </summary>
        public int EditIndex { get { return _editIndex; } set { _editIndex = value; LampSyncVersion++; } }

        /// <summary>
        /// Returns the profile of the board at _editIndex after clamping. With 3 boards, an index
        /// of 5 edits the third board and -1 edits the first. With no boards it returns the
        /// fallback profile.
        /// </summary>
        public LampProfile EditProfile
        {
            get
            {
                List<LampChannel> chs = Channels();
                if (chs.Count == 0) return _fallbackProfile ?? (_fallbackProfile = LampProfile.From(Settings));
                int i = Math.Max(0, Math.Min(chs.Count - 1, _editIndex));
                return chs[i].Profile;
            }
        }

        /// <summary>
        /// Returns false for an index outside the lamp list and before Init.
        /// </summary>
        public bool LampUnitConnected(int index)
        {
            if (_devices == null) return false;
            List<DeviceLink> links = _devices.Lamps;
            return index >= 0 && index < links.Count && links[index].IsConnected;
        }

        /// <summary>
        /// Returns an empty string for an unknown, disconnected or unnamed port.
        /// </summary>
        public string LampUnitPort(int index)
        {
            if (_devices == null) return "";
            List<DeviceLink> links = _devices.Lamps;
            if (index < 0 || index >= links.Count || !links[index].IsConnected) return "";
            return links[index].PortName ?? "";
        }

        /// <summary>
        /// Copies the edited profile into every other board's profile, skipping the source itself
        /// by reference. It then sends a round, so each board's change checks pick up whatever now
        /// differs.
        /// </summary>
        public void CopyProfileToAll()
        {
            LampProfile src = EditProfile;
            foreach (LampChannel ch in Channels())
                if (!ReferenceEquals(ch.Profile, src)) src.CopyTo(ch.Profile);
            SendFrame();
        }

        // Sobe quando uma placa se identifica ou quando a placa editada muda.
        public int LampSyncVersion { get; private set; }
        /// <summary>
        /// LastStatus of the DeviceManager's Lamp link, or an empty string before Init.
        /// </summary>
        public string LastStatus { get { return _devices == null ? "" : _devices.Lamp.LastStatus; } }
        public int LampConnectedCount
        { get { int n = 0; if (_devices != null) foreach (DeviceLink l in _devices.Lamps) if (l.IsConnected) n++; return n; } }
        /// <summary>
        /// Reports 1 before the devices exist, so callers still see one board slot.
        /// </summary>
        public int LampUnitCount { get { return _devices == null ? 1 : _devices.Lamps.Count; } }

        // ---- Horizon Gen1: barra de LEDs da tela ---
        public AmbiEngine Ambi { get; private set; }

        /// <summary>
        /// Order matters here. The settings file copy runs before the bar settings are read, so a
        /// copied file is loaded. ShowAmbiTab is forced on only after PrepareSettings, because that
        /// call can reset tab visibility from the installed package selection.
        /// </summary>
        public void Init(PluginManager pluginManager)
        {
            Settings = this.ReadCommonSettings<IxteNiaSettings>("IxteNiaSettings", () => new IxteNiaSettings());

            // Configurações do Horizon de uma versão anterior (AmbiPlugin) passam para este plugin.
            bool adopted = AdoptOldAmbiSettings();
            Ambi = new AmbiEngine(this.ReadCommonSettings<AmbiSettings>("IxteNiaAmbiSettings", () => new AmbiSettings()));

            PrepareSettings();
            if (adopted) Settings.ShowAmbiTab = true;
            if (Settings.ShowAmbiTab) Ambi.Start();

            // These exported properties read live fields on each query. The matrix ones fall back
            // to false and Idle while the devices do not yet exist.
            this.AttachDelegate("IxteNia.Heat", () => _heat);
            this.AttachDelegate("IxteNia.Brightness", () => BrightnessFromHeat());

            this.AttachDelegate("IxteNia.IFlag.Connected", () => IFlagConnected);
            this.AttachDelegate("IxteNia.IFlag.Screen", () => (int)IFlagCurrentState.Screen);
            this.AttachDelegate("IxteNia.IFlag.Value", () => IFlagCurrentState.Value);

            Ports.List(true);
            // Devices are created after the properties are attached and before the timers start,
            // so the first fallback tick can already see them.
            _devices = new DeviceManager(Settings);
            _pm = pluginManager;
            // Both timers call back on thread-pool threads, separately from DataUpdate. That is
            // why the fallback and auto-save ticks swallow their own exceptions.
            _iflagFallback = new System.Threading.Timer(_ => IFlagFallbackTick(), null, 1000, 33);
            _autoSave = new System.Threading.Timer(_ => AutoSaveTick(), null, 3000, 5000);

            SimHub.Logging.Current.Info("IxteNia: plugin iniciado ("
                + (Settings.ShowLampTab ? "Glow Disc Gen1" : "")
                + (Settings.ShowLampTab && Settings.ShowIFlagTab ? " + " : "")
                + (Settings.ShowIFlagTab ? "Race Control Gen1" : "")
                + (Settings.ShowAmbiTab ? " + Horizon Gen1 BETA" : "")
                + ").");
        }

        /// <summary>
        /// Copies the bar settings file from the AmbiPlugin name to this plugin's name in the
        /// common settings folder. It copies only when the first file exists and the second does
        /// not, and returns true only when it copied. Any exception is logged as a warning and
        /// counts as not copied.
        /// </summary>
        private static bool AdoptOldAmbiSettings()
        {
            try
            {
                string dir = Path.Combine(ProductSelection.PluginFolder(), "PluginsData", "Common");
                string oldFile = Path.Combine(dir, "AmbiPlugin.IxteNiaAmbiSettings.json");
                string newFile = Path.Combine(dir, "IxteNiaPlugin.IxteNiaAmbiSettings.json");
                if (!File.Exists(oldFile) || File.Exists(newFile)) return false;
                File.Copy(oldFile, newFile);
                return true;
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Warn("IxteNia Horizon: " + ex.Message);
                return false;
            }
        }

        // Liga/desliga o Horizon na hora e guarda a escolha.
        public void SetAmbiOn(bool on)
        {
            // Only changes the flag here; the auto-save timer stores it when the serialized
            // settings differ.
            Settings.ShowAmbiTab = on;
            if (on) Ambi.Start(); else Ambi.Stop();
        }

        // Brilho da prévia do Race Control (0 a 255), nunca abaixo de 60%.
        public int IFlagPreviewBrightness
        { get { int p = Settings.IFlagBrightness; if (p < 0) p = 0; if (p > 100) p = 100; if (p < 60) p = 60; return (int)Math.Round(p * 255.0 / 100.0); } }

        /// <summary>
        /// Repairs stored values before first use. Nonpositive or out-of-range entries get
        /// defaults, and matrix colors are clamped to 0..255, so later code can rely on these
        /// ranges.
        /// </summary>
        private void PrepareSettings()
        {
            // A lamp color whose channels sum to zero or less is replaced by the default warm
            // color.
            if (Settings.LampR + Settings.LampG + Settings.LampB <= 0)
            { Settings.LampR = 255; Settings.LampG = 56; Settings.LampB = 0; }
            if (Settings.DiscBrightness <= 0) Settings.DiscBrightness = 100;
            if (Settings.LogoBrightness <= 0) Settings.LogoBrightness = 100;
            // Developer mode is switched off on every start, whatever was saved.
            Settings.DeveloperMode = false;
            if (Settings.UsbBaudRate <= 0) Settings.UsbBaudRate = 115200;
            if (Settings.BaudRate <= 0) Settings.BaudRate = 9600;
            if (Settings.IFlagFont < 0 || Settings.IFlagFont >= GearFonts.Count) Settings.IFlagFont = 0;
            if (Settings.IFlagBrightness <= 0) Settings.IFlagBrightness = 60;
            if (Settings.IFlagBrightness > 100) Settings.IFlagBrightness = 100;
            if (Settings.IFlagSendIntervalMs <= 0) Settings.IFlagSendIntervalMs = 33;
            if (Settings.IFlagTestHoldSeconds <= 0) Settings.IFlagTestHoldSeconds = 8;
            if (Settings.IFlagSpotterHoldMs < 0) Settings.IFlagSpotterHoldMs = 350;
            if (Settings.IFlagNeutralHoldMs < 0) Settings.IFlagNeutralHoldMs = 500;
            if (Settings.IFlagRotate < 0 || Settings.IFlagRotate > 3) Settings.IFlagRotate = 0;
            if (Settings.IFlagFont < 0 || Settings.IFlagFont > 7) Settings.IFlagFont = 1;
            if (Settings.IFlagSpotterAnim < 0 || Settings.IFlagSpotterAnim > 6) Settings.IFlagSpotterAnim = 0;
            if (Settings.IFlagIdleStyle < 0 || Settings.IFlagIdleStyle > 6) Settings.IFlagIdleStyle = 0;
            Settings.IFlagGearR = ClampByte(Settings.IFlagGearR);
            Settings.IFlagGearG = ClampByte(Settings.IFlagGearG);
            Settings.IFlagGearB = ClampByte(Settings.IFlagGearB);
            Settings.IFlagSpotterR = ClampByte(Settings.IFlagSpotterR);
            Settings.IFlagSpotterG = ClampByte(Settings.IFlagSpotterG);
            Settings.IFlagSpotterB = ClampByte(Settings.IFlagSpotterB);
            if (Settings.FirmwareBaud <= 0) Settings.FirmwareBaud = 115200;

            // O pacote instalado diz quais produtos vieram nele; vale quando o carimbo muda.
            ProductSelection.Selection sel = ProductSelection.ReadFromPluginFolder();
            // Tab visibility follows the installed package only when its stamp differs from the
            // stored one. Tab choices made in the panel therefore last until a package with a new
            // stamp arrives.
            if (sel != null && sel.Stamp != Settings.ProductsStamp)
            {
                Settings.ShowLampTab = sel.Lamp;
                Settings.ShowIFlagTab = sel.IFlag;
                Settings.ShowAmbiTab = sel.Ambi;
                Settings.ProductsStamp = sel.Stamp;
            }

            // At least one product stays visible; when all three are off, the disc tab is turned
            // on.
            if (!Settings.ShowLampTab && !Settings.ShowIFlagTab && !Settings.ShowAmbiTab) Settings.ShowLampTab = true;

            PrepareIFlagUnits();
        }

        /// <summary>
        /// Produces a valid unit list. When the list is missing, it is built from the single-unit
        /// fields. Null entries are removed and missing ids filled. An out-of-range rotation
        /// becomes 0 and an out-of-range spotter side becomes 3. One unit is added when the tab is
        /// on and the list is empty.
        /// </summary>
        private void PrepareIFlagUnits()
        {
            // Usuario que ja tinha as configs antigas (numero unico): a unica unidade nasce delas.
            if (Settings.IFlagUnits == null)
            {
                Settings.IFlagUnits = new List<IFlagUnit>();
                Settings.IFlagUnits.Add(new IFlagUnit
                {
                    Id = Guid.NewGuid().ToString("N"),
                    PortName = Settings.IFlagPortName ?? "",
                    SpotterSide = 3,
                    Rotate = Settings.IFlagRotate,
                    Mirror = Settings.IFlagMirror
                });
            }

            Settings.IFlagUnits.RemoveAll(u => u == null);
            foreach (IFlagUnit u in Settings.IFlagUnits)
            {
                if (string.IsNullOrEmpty(u.Id)) u.Id = Guid.NewGuid().ToString("N");
                if (u.Rotate < 0 || u.Rotate > 3) u.Rotate = 0;
                if (u.SpotterSide < 0 || u.SpotterSide > 3) u.SpotterSide = 3;
            }

            // Race Control ligado sem nenhuma unidade: cria uma.
            if (Settings.ShowIFlagTab && Settings.IFlagUnits.Count == 0)
                Settings.IFlagUnits.Add(IFlagUnit.Create());
        }

        private static int ClampByte(int v) { return v < 0 ? 0 : (v > 255 ? 255 : v); }

        // -------- save automatico --------------------------------------------------------
        private void AutoSaveTick()
        {
            try
            {
                // Serializes Settings each tick and saves only when the JSON differs from the last
                // saved text. The first tick only records the baseline, so loading never triggers
                // a write. If the save throws, _savedJson is left unchanged, so the next tick sees
                // the difference again and retries.
                if (Settings == null) return;
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(Settings);
                if (_savedJson == null) { _savedJson = json; return; }
                if (json == _savedJson) return;
                this.SaveCommonSettings("IxteNiaSettings", Settings);
                _savedJson = json;
            }
            catch { }
        }

        // -------- relogio proprio do Race Control (so age se o SimHub parou de chamar) --------
        private void IFlagFallbackTick()
        {
            try
            {
                // Returns unless DataUpdate has left the matrix without an update for 250 ms.
                // Otherwise it updates the units with null game data, using the last plugin
                // manager seen.
                if (_devices == null || Settings == null || !Settings.ShowIFlagTab) return;
                if ((DateTime.UtcNow - _lastIFlagUpdate).TotalMilliseconds < 250) return;
                if (!_fallbackLogged)
                {
                    _fallbackLogged = true;
                    SimHub.Logging.Current.Info("IxteNia: o SimHub parou de chamar o DataUpdate; Race Control seguindo pelo relogio do plugin.");
                }
                _devices.IFlags.Update(_pm, null);
            }
            catch { }
        }

        /// <summary>
        /// Called by SimHub for each telemetry update. The bar is fed first, then the disc is
        /// stepped when its tab is on, then the matrix units are updated.
        /// </summary>
        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            DateTime now = DateTime.UtcNow;
            _pm = pluginManager;

            // O Horizon recebe a telemetria aqui.
            Ambi.Feed(pluginManager, data);

            if (Settings.ShowLampTab) UpdateLamp(ref data, now);
            if (Settings.ShowIFlagTab && _devices != null)
            {
                // The time is stamped before the update, so the fallback timer stays idle even
                // when the update throws. Errors are logged as warnings instead of reaching
                // SimHub.
                _lastIFlagUpdate = DateTime.UtcNow;
                try { _devices.IFlags.Update(pluginManager, data); }
                catch (Exception ex) { SimHub.Logging.Current.Warn("IxteNia Race Control: " + ex.Message); }
            }
        }

        /// <summary>
        /// Turns telemetry into a 0..1 heat input: brake percent over 100 times the speed factor,
        /// and zero outside the game. For example, brake 80 at 150 km/h with SpeedRefKmh 200 gives
        /// 0.8 × 0.75 = 0.6. Missing NewData counts as no brake.
        /// </summary>
        private void UpdateLamp(ref GameData data, DateTime now)
        {
            double speed = 0;
            double brakeFraction = 0;
            bool inGame = data.GameRunning;
            _inGame = inGame;
            if (data.NewData != null) { speed = data.NewData.SpeedKmh; brakeFraction = data.NewData.Brake / 100.0; }

            double input = 0;
            if (inGame) input = Clamp01(brakeFraction) * SpeedFactor(speed);

            // Marks telemetry as alive, so PanelTick stays out of the way.
            _lastDataUpdate = now;
            StepLamp(now, input);
        }

        // Integra o calor e manda o quadro quando chegou a hora. Chamado pelo DataUpdate e
        // tambem por PanelTick (timer da janela de ajustes): o disco segue no relogio
        // do painel, sem depender da telemetria chegar.
        private void StepLamp(DateTime now, double input)
        {
            // Advances heat by the elapsed time and sends a frame when SendIntervalMs has passed.
            // DataUpdate and PanelTick both land here, so the lock keeps their updates to heat and
            // timestamps from interleaving.
            lock (_lampLock)
            {
                // dt is measured from the previous step. A nonpositive gap or one over 0.5 s is
                // replaced by a single 60 Hz step, so heat never jumps by a large amount at once.
                double dt = (now - _lastTick).TotalSeconds;
                _lastTick = now;
                if (dt <= 0 || dt > 0.5) dt = 1.0 / 60.0;

                // In normal mode heat rises by input × HeatGain and falls by CoolRate per second.
                // For example, input 0.5, HeatGain 2, CoolRate 0.5 and dt 1/60 add (1 − 0.5)/60 ≈
                // 0.0083 per step.
                if (_brakeHold) _heat += dt / BrakeHoldRampSeconds;   // teste do painel: rampa fixa
                else { _heat += input * Settings.HeatGain * dt; _heat -= Settings.CoolRate * dt; }
                _heat = Clamp01(_heat);
                // The brake test session ends only once the button is released and heat has cooled
                // to 0.
                if (_brakeSession && !_brakeHold && _heat <= 0) _brakeSession = false;

                // Expired panel test values are dropped here, so a test ends on its own as long as
                // steps keep arriving.
                if (now > _manualHoldUntil) _manualBrake = -1;

                // The frame rate is capped by SendIntervalMs, however often steps arrive.
                if ((now - _lastSend).TotalMilliseconds >= Settings.SendIntervalMs)
                { _lastSend = now; SendFrame(); }
            }
        }

        // Chamado pelo painel de ajustes: segue o calor quando o DataUpdate para.
        public void PanelTick()
        {
            // PanelTick steps with zero input only when telemetry has been quiet for 200 ms. Heat
            // then cools and frames keep flowing through the same locked StepLamp.
            if (!Settings.ShowLampTab) return;
            DateTime now = DateTime.UtcNow;
            if ((now - _lastDataUpdate).TotalMilliseconds < 200) return; // DataUpdate esta vivo
            StepLamp(now, 0);
        }

        // Modo jogo (luz de freio) x modo luminaria (cor fixa)
        private bool GameView()
        {
            // So abajur: so o teste do painel entra no modo jogo.
            if (Prof.LampOnly) return _manualBrake >= 0 || _brakeSession;
            // In game view SendFrame sends the brake level as ModeGame; otherwise it sends
            // ModeStandby. The check reads Prof, so inside SendFrame the answer depends on the
            // board being sent. A lamp-only board enters game view only during a panel test.
            return _inGame || _manualBrake >= 0 || _brakeSession;
        }

        /// <summary>
        /// Pressing starts a session; releasing only stops the ramp. StepLamp ends the session once
        /// heat reaches 0.
        /// </summary>
        public void BrakeHold(bool down) { _brakeHold = down; if (down) _brakeSession = true; }

        // Estado do Glow Disc para os indicadores da aba.
        public bool DiscGameView { get { return GameView(); } }
        public bool BrakeTesting { get { return _brakeSession; } }
        public bool BrakeHeld { get { return _brakeHold; } }
        /// <summary>
        /// Returns the test value while a test is active, otherwise the heat-derived level.
        /// </summary>
        public int DiscBrakeLevel { get { return _manualBrake >= 0 ? _manualBrake : BrightnessFromHeat(); } }

        /// <summary>
        /// Scales input by speed up to SpeedRefKmh. For example, 100 km/h with a 200 km/h reference
        /// gives 0.5. Faster speeds are capped at 1, and a nonpositive reference turns the scaling
        /// off.
        /// </summary>
        private double SpeedFactor(double speed)
        {
            if (Settings.SpeedRefKmh <= 0) return 1.0;
            return Math.Min(1.0, speed / Settings.SpeedRefKmh);
        }

        private static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        private static int Clamp255(int v) { return v < 0 ? 0 : (v > 255 ? 255 : v); }

        // Brilho do freio de 0 a 255 a partir do calor, acima do limiar de brilho.
        public int BrightnessFromHeat()
        {
            // Heat below GlowThreshold gives 0, and the rest maps linearly to 0..255. For example,
            // threshold 0.2 and heat 0.6 give (0.6 − 0.2)/0.8 = 0.5, which is 127.5 and rounds to
            // even as 128. With a threshold of 1 or more the disc lights only at full heat.
            double span = 1.0 - Settings.GlowThreshold;
            double n = span > 0 ? (_heat - Settings.GlowThreshold) / span : (_heat >= 1.0 ? 1.0 : 0.0);
            return (int)Math.Round(Clamp01(n) * 255);
        }

        // Brilho do disco e do logo em porcentagem (0 a 100), convertido para a
        // escala 0 a 255
        private static int Percent255(int percent)
        {
            // Clamps the percent, then scales it. For example, 50% gives 127.5, which Math.Round
            // takes to the even value 128.
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            return (int)Math.Round(percent * 255.0 / 100.0);
        }

        // Brilho do disco e do logo
        private int DiscLevel() { return Percent255(Prof.DiscBrightness); }
        /// <summary>
        /// Both levels come from Prof, so inside SendFrame they use the current board's
        /// percentages.
        /// </summary>
        private int LogoLevel() { return Percent255(Prof.LogoBrightness); }

        // multiplica cada valor pelo nivel
        private static int Scale(int value, int level)
        {
            // Integer scaling with rounding: value × level / 255, with half a step added. For
            // example, 200 at level 128 gives (25600 + 127) / 255 = 100. Full and zero levels
            // return early, so 255 keeps the value exactly and 0 turns it off.
            if (level >= 255)
                return Clamp255(value);

            if (level <= 0)
                return 0;

            return (Clamp255(value) * level + 127) / 255;
        }

        // Cor do logo ja com o brilho aplicado.
        private void LogoColor(out int r, out int g, out int b)
        {
            // Returns black when the profile's logo is disabled.
            if (!Prof.LogoEnabled) { r = 0; g = 0; b = 0; return; }	// logo desligado: apagado
            int lv = LogoLevel();
            r = Scale(Prof.LogoR, lv);
            g = Scale(Prof.LogoG, lv);
            b = Scale(Prof.LogoB, lv);
        }

        /// <summary>
        /// Sends one round to every board: the same brake level for all, then, per board, its
        /// change-only setting frames and its live frame. StepLamp, the panel buttons and
        /// CopyProfileToAll all call this, and the _channels lock keeps rounds from interleaving.
        /// </summary>
        private void SendFrame()
        {
            if (!Settings.ShowLampTab) return;
            // Computed once per round, so every board shows the same brake level.
            int brake = _manualBrake >= 0 ? _manualBrake : BrightnessFromHeat();
            lock (_channels)
            {
                List<LampChannel> targets = Channels();
                for (int i = 0; i < targets.Count; i++)
                {
                    LampChannel ch = targets[i];
                    // Points the shared state at this board. Prof, GameView, LogoColor and every
                    // helper below read it.
                    _ch = ch;
                    _inSend = true;
                    // O perfil da primeira placa fica espelhado em Settings.
                    if (i == 0) ch.Profile.CopyTo(Settings);
                    bool inGame = GameView();
                    int logoR, logoG, logoB;
                    LogoColor(out logoR, out logoG, out logoB);

                    // The live frame is built before the setting frames below. Those writes can
                    // run WriteRaw's connect handling and change this board's profile, so adopted
                    // values reach the live frame from the next round on.
                    string frame = BuildFrame(inGame ? ModeGame : ModeStandby, brake, logoR, logoG, logoB);

                    // Configs que a placa tambem guarda: cada uma vai so quando muda (de novo a
                    // cada reconexao), para nao pesar no Bluetooth
                    SendDiscBrightnessIfChanged();
                    // Each helper compares against this board's last sent value. The first write
                    // of the round is also the point where WriteRaw notices a board that has just
                    // connected.
                    SendPowerLimitIfChanged();
                    SendLampColorIfChanged();
                    SendLogoColorIfChanged();

                    // brilho do logo, flags e animacao: so para placas que informam suporte
                    if (_ch.BoardSync) { SendLogoBrightIfChanged(); SendFlagsIfChanged(); }
                    SendLedCountIfWanted();
                    if (_ch.BoardAnim) { SendAnimIfChanged(); SendGameStartIfNeeded(); SendActionIfWanted(); }

                    // The live frame goes last, after any setting frames, whether or not those
                    // writes succeeded.
                    WriteRaw(frame);
                }
                // Outside the loop Prof goes back to the edited profile.
                _inSend = false;
            }
        }

        // Cada configuracao vai repetida por alguns quadros quando muda.
        private void SendLampColorIfChanged()
        {
            // This pattern is shared by the helpers below. A value differing from the last sent
            // one resets the count to ColorRepeatFrames. While the count is positive the frame is
            // written, and only a successful write records the value and lowers the count, so a
            // failed write is tried again next round. For example, 255, 56, 0 packs to 0xFF3800.
            int r = Clamp255(Prof.LampR), g = Clamp255(Prof.LampG), b = Clamp255(Prof.LampB);
            int packed = (r << 16) | (g << 8) | b;
            if (packed != _ch.LampSent) _ch.LampRepeat = ColorRepeatFrames;
            if (_ch.LampRepeat <= 0 || !WriteRaw(BuildFrame(ModeLampColor, 0, r, g, b))) return;
            _ch.LampSent = packed; _ch.LampRepeat--;
        }
        /// <summary>
        /// Boards with sync get the real logo color even when the logo is disabled, because they
        /// also receive the logo-off flag. Other boards get black, so their logo stays dark.
        /// </summary>
        private void SendLogoColorIfChanged()
        {
            int r = 0, g = 0, b = 0;
            if (Prof.LogoEnabled || _ch.BoardSync)
            { r = Clamp255(Prof.LogoR); g = Clamp255(Prof.LogoG); b = Clamp255(Prof.LogoB); }
            int packed = (r << 16) | (g << 8) | b;
            if (packed != _ch.LogoSent) _ch.LogoRepeat = ColorRepeatFrames;
            if (_ch.LogoRepeat <= 0 || !WriteRaw(BuildFrame(ModeLogoColor, 0, r, g, b))) return;
            _ch.LogoSent = packed; _ch.LogoRepeat--;
        }
        /// <summary>
        /// Disc brightness travels in the BRIGHT field as a 0..255 level, not as a percent.
        /// </summary>
        private void SendDiscBrightnessIfChanged()
        {
            int level = DiscLevel();
            if (level != _ch.DiscSent) _ch.DiscRepeat = ColorRepeatFrames;
            if (_ch.DiscRepeat <= 0 || !WriteRaw(BuildFrame(ModeDiscBright, level, 0, 0, 0))) return;
            _ch.DiscSent = level; _ch.DiscRepeat--;
        }
        /// <summary>
        /// Only two limits exist: 800 mA when the profile asks for 800 or more, otherwise 400. The
        /// BRIGHT field carries tens of mA, so 80 or 40.
        /// </summary>
        private void SendPowerLimitIfChanged()
        {
            int limit = Prof.LampMaxMa >= 800 ? 800 : 400;
            if (limit != _ch.PowerSent) _ch.PowerRepeat = ColorRepeatFrames;
            if (_ch.PowerRepeat <= 0 || !WriteRaw(BuildFrame(ModePowerLimit, limit / 10, 0, 0, 0))) return;
            _ch.PowerSent = limit; _ch.PowerRepeat--;
        }
        /// <summary>
        /// Called only for boards with sync, like SendFlagsIfChanged.
        /// </summary>
        private void SendLogoBrightIfChanged()
        {
            int level = LogoLevel();
            if (level != _ch.LogoBrightSent) _ch.LogoBrightRepeat = ColorRepeatFrames;
            if (_ch.LogoBrightRepeat <= 0 || !WriteRaw(BuildFrame(ModeLogoBright, level, 0, 0, 0))) return;
            _ch.LogoBrightSent = level; _ch.LogoBrightRepeat--;
        }
        /// <summary>
        /// Sends the byte built by CurrentFlags, using the same repeat rule as the color helpers.
        /// </summary>
        private void SendFlagsIfChanged()
        {
            int flags = CurrentFlags();
            if (flags != _ch.FlagsSent) _ch.FlagsRepeat = ColorRepeatFrames;
            if (_ch.FlagsRepeat <= 0 || !WriteRaw(BuildFrame(ModeFlags, flags, 0, 0, 0))) return;
            _ch.FlagsSent = flags; _ch.FlagsRepeat--;
        }

        // Animação do disco: manda so as teclas que mudaram.
        private void SendAnimIfChanged()
        {
            // Writes one ModeAnimSet frame per animation byte that differs from AnimBase, with the
            // byte index in the BRIGHT field, for ColorRepeatFrames rounds. These writes are not
            // checked, so the repeats count down even when writes fail.
            string anim = LampAnim.Normalize(Prof.Anim);
            if (anim != _ch.AnimSent)
            {
                // Troca durante a repetição: a base vira o desenho anterior (teclas já gravadas)
                _ch.AnimBase = _ch.AnimSent;
                _ch.AnimSent = anim;
                _ch.AnimRepeat = ColorRepeatFrames;
            }
            if (_ch.AnimRepeat <= 0) return;
            byte[] now = LampAnim.Bytes(anim);
            // An invalid base makes every key count as different, so the whole animation is sent.
            byte[] was = LampAnim.IsValid(_ch.AnimBase) ? LampAnim.Bytes(_ch.AnimBase) : null;
            for (int i = 0; i < now.Length; i++)
                if (was == null || was[i] != now[i])
                    WriteRaw(BuildFrame(ModeAnimSet, i, now[i], 0, 0));
            // When the repeats run out, the base becomes the new animation, so later rounds write
            // nothing until it changes again.
            if (--_ch.AnimRepeat <= 0) _ch.AnimBase = anim;
        }

        // Inicio de corrida: ao entrar no jogo pede a acao 3 a placa.
        private void SendGameStartIfNeeded()
        {
            // Queues action 3 for two frames when the state changes from not in game to in game. A
            // lamp-only profile never counts as in game. The request overwrites any pending
            // action.
            bool inGame = _inGame && !Prof.LampOnly;
            if (inGame && !_ch.GameWas) { _ch.ActionWant = 3; _ch.ActionRepeat = 2; }
            _ch.GameWas = inGame;
        }

        // Pedido pontual: acontece na placa de uma vez (a repetição cobre a perda
        // pelo rádio); o último pedido feito ganha.
        private void SendActionIfWanted()
        {
            // ActionWant is kept after the repeats run out; only the repeat count decides whether
            // anything is sent. A failed write leaves the count unchanged, so the action is tried
            // again next round.
            if (_ch.ActionRepeat <= 0 || _ch.ActionWant <= 0) return;
            if (!WriteRaw(BuildFrame(ModeAction, _ch.ActionWant, 0, 0, 0))) return;
            _ch.ActionRepeat--;
        }

        // Teste das luzes de largada na placa editada (acao 1).
        public void TestStartLights() { LampChannel c = EditChannel(); if (c == null) return; c.ActionWant = 1; c.ActionRepeat = 2; SendFrame(); }

        // Painel: a placa editada aceita animação?
        public bool EditSupportsAnim { get { LampChannel c = EditChannel(); return c != null && c.Link != null && c.Link.IsConnected && c.BoardAnim; } }

        // Quantidade de LEDs do disco: gravada na placa.
        private void SendLedCountIfWanted()
        {
            // Writes the wanted count ColorRepeatFrames times. BoardLeds is updated on each
            // successful write, and one log line is written after the last.
            if (_ch.LedsRepeat <= 0 || _ch.LedsWant <= 0) return;
            if (!WriteRaw(BuildFrame(ModeLedCount, _ch.LedsWant, 0, 0, 0))) return;
            _ch.BoardLeds = _ch.LedsWant;
            if (--_ch.LedsRepeat <= 0) SimHub.Logging.Current.Info("IxteNia: Glow Disc com " + _ch.LedsWant + " LEDs no disco (gravado na placa).");
        }

        /// <summary>
        /// Uses the same index clamping as EditProfile; returns null with no boards.
        /// TestStartLights queues action 1 here, but SendFrame sends actions only to boards that
        /// reported an animation.
        /// </summary>
        private LampChannel EditChannel()
        {
            List<LampChannel> chs = Channels();
            if (chs.Count == 0) return null;
            return chs[Math.Max(0, Math.Min(chs.Count - 1, _editIndex))];
        }

        // Leitura atual da placa editada. -1: não dá para perguntar.
        public int EditDiscLeds
        {
            get
            {
                // Returns -1 without a connected edited board; otherwise the last reported or
                // written count.
                LampChannel c = EditChannel();
                if (c == null || c.Link == null || !c.Link.IsConnected) return -1;
                return c.BoardLeds;
            }
        }

        // Painel: muda e grava na placa editada
        public void SetEditDiscLeds(int count)
        {
            // Accepts 1 to 60; any other count, or having no board, is ignored. The write is done
            // by SendLedCountIfWanted in the round started here.
            LampChannel c = EditChannel();
            if (c == null || count < 1 || count > 60) return;
            c.LedsWant = count;
            c.LedsRepeat = ColorRepeatFrames;
            SendFrame();
        }

        // Byte de flags (#7): so-abajur, logo off, so-no-jogo, logo-no-jogo. No modo
        // so-abajur o só-no-jogo nunca vai.
        private int CurrentFlags()
        {
            // For example, a profile that is not lamp-only, game-only, logo disabled and game-logo
            // set gives 2|4|8 = 14. When lamp-only is set, the game-only bit is dropped.
            return (Prof.LampOnly ? FlagLampOnly : 0)
                   | (Prof.LogoEnabled ? 0 : FlagLogoOff)
                   | ((!Prof.LampOnly && Prof.GameOnly) ? FlagGameOnly : 0)
                   | (Prof.GameOnlyLogo ? FlagGameLogo : 0);
        }

        /// <summary>
        /// Inverse of Percent255 up to rounding. For example, 128 gives 50.2, which rounds to 50.
        /// </summary>
        private static int PercentFrom255(int level)
        { return (int)Math.Round(Clamp255(level) * 100.0 / 255.0); }

        // Ao encontrar a placa, copia para o perfil o que ela tem gravado e marca
        // como ja enviado o que bate com ela.
        private void AdoptFromBoard(DeviceIdentity id)
        {
            // Runs from WriteRaw when a board with sync has just connected. It copies the board's
            // colors, brightness, flags and current limit into this board's profile, then marks
            // each value that matches the board as already sent, so only mismatches are written.
            Prof.LampR = (id.LampColor >> 16) & 0xFF;
            Prof.LampG = (id.LampColor >> 8) & 0xFF;
            Prof.LampB = id.LampColor & 0xFF;
            Prof.LogoR = (id.LogoColor >> 16) & 0xFF;
            Prof.LogoG = (id.LogoColor >> 8) & 0xFF;
            Prof.LogoB = id.LogoColor & 0xFF;
            Prof.DiscBrightness = PercentFrom255(id.DiscBright);
            Prof.LogoBrightness = PercentFrom255(id.LogoBright);
            // Decodes the same bits CurrentFlags encodes. Game-only is ignored when lamp-only is
            // set.
            Prof.LampOnly    = (id.Flags & FlagLampOnly) != 0;
            Prof.GameOnly     = !Prof.LampOnly && (id.Flags & FlagGameOnly) != 0;   // so-abajur manda
            Prof.GameOnlyLogo = (id.Flags & FlagGameLogo) != 0;
            Prof.LogoEnabled  = (id.Flags & FlagLogoOff) == 0;
            // A reported limit of 600 mA or more becomes 800, and any other positive value becomes
            // 400. A reported zero leaves the profile's choice unchanged.
            if (id.MaxMilliamps > 0) Prof.LampMaxMa = id.MaxMilliamps >= 600 ? 800 : 400;

            _ch.LampSent = id.LampColor;
            _ch.LogoSent = id.LogoColor;
            _ch.DiscSent = DiscLevel();
            _ch.LogoBrightSent = LogoLevel();
            _ch.FlagsSent = CurrentFlags();
            _ch.PowerSent = id.MaxMilliamps >= 600 ? 800 : 400;

            // Limite gravado fora de 400/800 mA: reenvia o escolhido.
            if (id.MaxMilliamps != _ch.PowerSent) _ch.PowerSent = -1;
            // All repeat counts are cleared, then restarted only for the values that still differ.
            _ch.PowerRepeat = _ch.LampRepeat = _ch.LogoRepeat = _ch.DiscRepeat = _ch.LogoBrightRepeat = _ch.FlagsRepeat = 0;
            if (_ch.PowerSent < 0) _ch.PowerRepeat = ColorRepeatFrames;
            // Brightness counts as sent only when the percent round trip lands on the board's
            // level. 128 becomes 50% and then 128 again, so it is kept. 127 also becomes 50% but
            // then 128, so it is marked for a resend.
            if (_ch.DiscSent != id.DiscBright) _ch.DiscSent = -1;
            if (_ch.LogoBrightSent != id.LogoBright) _ch.LogoBrightSent = -1;

            // Bumped so anything watching the number sees that the profile changed.
            LampSyncVersion++;
            int idx = 0;
            // idx is this board's 1-based position in the lamp list. It is used only to label the
            // log line when there is more than one board.
            if (_devices != null) { int n = 0; foreach (DeviceLink l in _devices.Lamps) { n++; if (ReferenceEquals(l, _ch.Link)) idx = n; } }
            SimHub.Logging.Current.Info("IxteNia: Glow Disc Gen1"
                + (idx > 1 || (_devices != null && _devices.Lamps.Count > 1) ? " (disco " + Math.Max(1, idx) + ")" : "")
                + (string.IsNullOrEmpty(id.DeviceId) ? "" : " placa " + id.DeviceId)
                + ": configuracoes lidas da placa (abajur #" + id.LampColor.ToString("X6") + ", logo #" + id.LogoColor.ToString("X6")
                + ", disco " + Prof.DiscBrightness + "%, logo " + Prof.LogoBrightness + "%"
                + (Prof.LogoEnabled ? "" : ", logo desligado") + (Prof.LampOnly ? ", so abajur" : "") + (Prof.GameOnly ? ", so no jogo" : "")
                + ", " + Prof.LampMaxMa + " mA).");
        }

        // Painel: so a potencia, mantendo o que o usuario escolheu no resto.
        public void SendPowerLimitNow()
        {
            // Clearing the sent value makes each board's next round resend the limit.
            foreach (LampChannel ch in Channels())
                ch.PowerSent = -1;
            SendFrame();
        }

        // Painel: reenvia as cores e o brilho do disco.
        public void SendColorsNow()
        {
            // Clears the sent lamp, logo and disc values and sets their repeat counts on every
            // board, then sends a round.
            foreach (LampChannel ch in Channels()) { ch.LampSent = ch.LogoSent = ch.DiscSent = -1; ch.LampRepeat = ch.LogoRepeat = ch.DiscRepeat = ColorRepeatFrames; }
            SendFrame();
        }

        /// <summary>
        /// Clears only the lamp color's sent value and starts its repeats on every board.
        /// </summary>
        public void SendLampColorNow()
        {
            foreach (LampChannel ch in Channels())
            { ch.LampSent = -1; ch.LampRepeat = ColorRepeatFrames; }
            SendFrame();
        }

        /// <summary>
        /// Formats the edited lamp color; for example, 255, 56, 0 gives #FF3800.
        /// </summary>
        public string LampHex()
        {
            return "#" + Clamp255(EditProfile.LampR).ToString("X2") + Clamp255(EditProfile.LampG).ToString("X2") + Clamp255(EditProfile.LampB).ToString("X2");
        }

        // Botoes de teste do Glow Disc (painel de ajustes)
        public void SendTestValue(int brakeBrightness)
        {
            // Holds a fixed disc level for TestFrameHoldSeconds, never less than 1 s, after which
            // StepLamp drops it. GameView treats any active test as game view, even on lamp-only
            // boards.
            _manualBrake = brakeBrightness;
            _manualHoldUntil = DateTime.UtcNow.AddSeconds(Math.Max(1.0, Settings.TestFrameHoldSeconds));
            SendFrame();
        }

        public void SendTestFull() { SendTestValue(255); }
        public void SendTestHalf() { SendTestValue(128); }
        public void SendTestBlack() { SendTestValue(0); }

        /// <summary>
        /// Builds one line per visible product, joined by newlines. The disc line uses the edited
        /// profile for its labels, since Prof is outside SendFrame here.
        /// </summary>
        public string GetStatusText()
        {
            var parts = new System.Collections.Generic.List<string>();

            if (Settings.ShowLampTab)
            {
                string port = string.IsNullOrEmpty(ResolvedPort) ? "(nenhuma)" : ResolvedPort;
                string lamp = "Glow Disc: porta " + port + "   |   calor " + _heat.ToString("0.00")
                    + "  brilho " + BrightnessFromHeat() + "   |   "
                    + (GameView() ? "modo jogo" : "modo luminária (" + LampHex() + ")");
                if (EditProfile.LampOnly) lamp += "  [só abajur]";
                else if (EditProfile.GameOnly) lamp += "  [só no jogo]";
                lamp += "   |   disco " + EditProfile.DiscBrightness + "%  logo " + EditProfile.LogoBrightness + "%";
                if (_manualBrake >= 0)
                { double left = Math.Max(0.0, (_manualHoldUntil - DateTime.UtcNow).TotalSeconds); lamp += "   |   TESTE: brilho " + _manualBrake + " fixo, volta em " + left.ToString("0") + " s"; }
                if (!string.IsNullOrEmpty(LastStatus)) lamp += "   |   " + LastStatus;
                parts.Add(lamp);
            }

            if (Settings.ShowIFlagTab)
                parts.Add(IFlagStatusText());

            return string.Join("\n", parts.ToArray());
        }

        public string LastPayload { get { return LastStatus; } }

        public void Reconnect()
        {
            // Conexão manual: esquece as portas lembradas dos discos e procura de novo.
            Settings.LampPortBoards = "";
            // Clears the remembered board ports before reconnecting, so every disc is searched for
            // again.
            if (_devices != null) _devices.ReconnectLamp();
            Ports.List(true);
            SendFrame();
        }

        public void ReconnectIFlag()
        {
            if (_devices != null) _devices.ReconnectIFlag();
            Ports.List(true);
        }

        /// <summary>
        /// Ends the test at once, then sends, so the boards go back to the heat level or standby.
        /// </summary>
        public void StopTest()
        {
            _manualBrake = -1;
            _manualHoldUntil = DateTime.MinValue;
            SendFrame();
        }

        /// <summary>
        /// Frame format: "#" plus five two-digit hex fields and a newline. For example, mode 0,
        /// brake 200 and color 255, 56, 0 give #00C8FF3800. Hex2 clamps each field to 0..255.
        /// </summary>
        private static string BuildFrame(int mode, int brake, int r, int g, int b)
        {
            return "#" + Hex2(mode) + Hex2(brake) + Hex2(r) + Hex2(g) + Hex2(b) + "\n";
        }

        private static string Hex2(int v)
        {
            if (v < 0) v = 0;
            if (v > 255) v = 255;
            return v.ToString("X2");
        }

        // Envia o quadro pelo link do disco que esta na vez; ao ver a placa aparecer,
        // le as configuracoes gravadas nela para a aba.
        private bool WriteRaw(string payload)
        {
            // Writes to the current board's link and returns the link's result; false before Init
            // or without a link. On the first write after the link comes up, it loads the reported
            // identity. It then adopts the board's settings if the board supports sync, or
            // otherwise marks everything for a resend.
            if (_devices == null) return false;
            DeviceLink link = _ch.Link;
            if (link == null) return false;
            bool up = link.IsConnected;
            if (up && !_ch.WasConnected)
            {
                // A placa acabou de aparecer: le o que ela informa e, se der, as configuracoes
                // gravadas nela; senao tudo e reenviado.
                DeviceIdentity id = link.Identity;
                _ch.BoardSync = id != null && id.HasSync;
                _ch.BoardLeds = id != null ? id.DiscLeds : -1;
                _ch.BoardAnim = id != null && !string.IsNullOrEmpty(id.Anim);
                _ch.AnimSent = _ch.BoardAnim ? id.Anim : "";
                _ch.AnimBase = _ch.AnimSent;
                _ch.AnimRepeat = 0;
                // After a flash, PushAfterUpdate skips both adoptions, so the computer's profile
                // wins. The flag is then cleared.
                if (_ch.BoardAnim && !_ch.PushAfterUpdate) _ch.Profile.Anim = id.Anim;
                if (_ch.BoardSync && !_ch.PushAfterUpdate) AdoptFromBoard(id);
                else ResetLampColors();
                _ch.PushAfterUpdate = false;
            }
            // Tracked on every write, so a disconnect followed by a reconnect runs the identity
            // handling again.
            _ch.WasConnected = up;
            return link.Write(payload);
        }

        private bool OtherLampConnected(DeviceLink me)
        {
            foreach (DeviceLink l in _devices.Lamps)
                if (!ReferenceEquals(l, me) && l.IsConnected) return true;
            return false;
        }

        /// <summary>
        /// Clears every sent value so each helper resends. Only the three color-related repeat
        /// counts are set here; the other counts restart when their comparisons see -1.
        /// </summary>
        private void ResetLampColors()
        {
            _ch.LampSent = _ch.LogoSent = _ch.DiscSent = -1;
            _ch.PowerSent = -1;
            _ch.LogoBrightSent = -1;
            _ch.FlagsSent = -1;
            _ch.LampRepeat = _ch.LogoRepeat = _ch.DiscRepeat = ColorRepeatFrames;
        }

        /// <summary>
        /// True when at least one disc is connected.
        /// </summary>
        public bool IsConnected { get { return LampConnectedCount > 0; } }

        /// <summary>
        /// Comma-separated ports of the connected discs; empty when none is connected.
        /// </summary>
        public string ResolvedPort
        {
            get
            {
                if (_devices == null) return "";
                var names = new System.Collections.Generic.List<string>();
                foreach (DeviceLink l in _devices.Lamps)
                    if (l.IsConnected && !string.IsNullOrEmpty(l.PortName)) names.Add(l.PortName);
                return string.Join(", ", names.ToArray());
            }
        }

        // ---- texto em tela: o que o usuario entende --------------------------

        public string ConnectionWord()
        {
            // Checks candidates against Settings.PortName.
            if (IsConnected) return "Conectado";
            if (!Ports.Known) return "Procurando…";
            if (!Ports.HasCandidate(Settings.PortName, true)) return "Não encontrado";
            return "Procurando…";
        }

        /// <summary>
        /// The connected text depends on the edited profile's lamp-only and game-only choices.
        /// </summary>
        public string SimpleStatus()
        {
            if (IsConnected)
            {
                if (!EditProfile.LampOnly)
                {
                    if (!EditProfile.GameOnly) return "Tudo pronto. O efeito do disco funciona dentro do jogo.";
                    return "Tudo pronto. No modo só no jogo ele fica apagado até o jogo abrir.";
                }
                return "Tudo pronto. No modo só abajur ele fica aceso o tempo todo.";
            }
            if (!Ports.Known) return "Procurando o Glow Disc…";
            if (!Ports.HasCandidate(Settings.PortName, true))
                return "Não achei o Glow Disc. Confira se ele está ligado e se o cabo "
                     + "está bem encaixado. No Bluetooth, adicione o aparelho "
                     + "\"IxteNia-GlowDisc-Gen1\" no Windows: Configurações → "
                     + "Bluetooth e dispositivos → Adicionar dispositivo.";
            return "Procurando o Glow Disc…";
        }

        /// <summary>
        /// True when any unit is connected; false before Init.
        /// </summary>
        public bool IFlagConnected { get { return IFlags != null && IFlags.AnyConnected; } }
        /// <summary>
        /// False when the hub has no units.
        /// </summary>
        public bool IFlagAllConnected { get { var h = IFlags; return h != null && h.Count > 0 && h.ConnectedCount == h.Count; } }
        /// <summary>
        /// Distinct port names of all units in snapshot order, whether connected or not.
        /// </summary>
        public string IFlagPort
        {
            get
            {
                var h = IFlags; if (h == null) return "";
                var names = new System.Collections.Generic.List<string>();
                foreach (var r in h.Snapshot())
                { var p = r.Controller.PortName; if (!string.IsNullOrEmpty(p) && !names.Contains(p)) names.Add(p); }
                return string.Join(", ", names.ToArray());
            }
        }
        public string IFlagFirmwareVersion
        {
            get
            {
                var h = IFlags; if (h == null) return "";
                var vs = new System.Collections.Generic.List<string>();
                foreach (var r in h.Snapshot())
                { var v = r.Controller.FirmwareVersion; if (!string.IsNullOrEmpty(v) && !vs.Contains(v)) vs.Add(v); }
                return string.Join(", ", vs.ToArray());
            }
        }
        /// <summary>
        /// State of the first unit, or Idle when there is no hub or unit.
        /// </summary>
        public IFlagState IFlagCurrentState { get { IFlagHub h = IFlags; IFlagRuntime rt = h == null ? null : h.First; return rt == null ? IFlagState.Idle : rt.Controller.Current; } }

        // Várias unidades do Race Control: todas aparecem aqui, conectada ou não
        public string IFlagStatusText()
        {
            // Writes one line per unit, numbered from 1, connected or not.
            IFlagHub hub = IFlags;
            if (hub == null) return "Race Control: desligado";
            IFlagRuntime[] rts = hub.Snapshot();
            if (rts.Length == 0) return "Race Control: nenhuma unidade configurada";

            var parts = new System.Collections.Generic.List<string>();
            int n = 1;
            foreach (IFlagRuntime r in rts)
            {
                IFlagController c = r.Controller;
                string s = "Race Control " + n++ + ": " + (string.IsNullOrEmpty(c.PortName) ? "(nenhuma)" : c.PortName)
                         + "   |   " + (c.IsConnected ? "conectado" : "desconectado");
                if (!string.IsNullOrEmpty(c.FirmwareVersion)) s += "   |   fw " + c.FirmwareVersion;
                s += "   |   " + c.Current.Screen + " (" + c.Current.Value + ")";
                if (!string.IsNullOrEmpty(c.LastStatus)) s += "   |   " + c.LastStatus;
                parts.Add(s);
            }
            return string.Join("\n", parts.ToArray());
        }

        /// <summary>
        /// For example, one of two connected gives "1 de 2 conectados".
        /// </summary>
        public string IFlagConnectionWord()
        {
            IFlagHub h = IFlags;
            if (h == null || h.Count == 0) return "Desligado";
            int n = h.ConnectedCount, total = h.Count;
            if (n > 0 && n == total) return total > 1 ? "Conectados (" + total + ")" : "Conectado";
            if (n > 0) return n + " de " + total + " conectados";
            if (!Ports.Known) return "Procurando…";
            if (!IFlagHasCandidate()) return "Não encontrado";
            return "Procurando…";
        }

        /// <summary>
        /// Checks the counts in the same order as IFlagConnectionWord, so the two texts agree.
        /// </summary>
        public string IFlagSimpleStatus()
        {
            IFlagHub h = IFlags;
            if (h == null || h.Count == 0)
                return "Nenhum Race Control configurado. Adicione uma unidade abaixo.";
            int n = h.ConnectedCount, total = h.Count;
            if (n > 0 && n == total)
                return total > 1
                    ? "Tudo pronto. As " + total + " unidades do Race Control estão ligadas e recebendo a telemetria."
                    : "Tudo pronto. O Race Control está ligado e recebendo a telemetria do jogo.";
            if (n > 0)
                return "Uma unidade do Race Control respondeu, a outra ainda não. Confira o cabo da unidade que falta.";
            if (!Ports.Known) return "Procurando o Race Control…";
            if (!IFlagHasCandidate())
                return "Não achei o Race Control. Confira se ele está ligado e se o cabo USB está bem encaixado.";
            return "Procurando o Race Control…";
        }

        /// <summary>
        /// True when any unit's configured port has a candidate in the port list.
        /// </summary>
        private bool IFlagHasCandidate()
        {
            IFlagHub h = IFlags;
            if (h == null) return false;
            foreach (IFlagRuntime r in h.Snapshot())
                if (Ports.HasCandidate(r.Unit.PortName, false)) return true;
            return false;
        }

        public void IFlagSendTest(IFlagScreen screen, int value)
        {
            if (IFlags != null) IFlags.SendTest(screen, value);
        }

        public void IFlagSendRpmSweep()
        {
            if (IFlags != null) IFlags.SendRpmSweep();
        }

        // Cor e piscar informados pela primeira placa do Race Control;
        // false se ela nao informa o estado (placa antiga).
        public bool IFlagLiveLook(out int color, out bool blink)
        {
            // Reports the first unit only. It returns false when that unit does not report a live
            // state, and then color and blink stay zero and false.
            color = 0; blink = false;
            IFlagHub h = IFlags;
            IFlagRuntime rt = h == null ? null : h.First;
            if (rt == null || !rt.Controller.HasLive) return false;
            color = rt.Controller.LiveColor; blink = rt.Controller.LiveBlink; return true;
        }

        // -------- conflitos com o SimHub: um aviso por mudanca, na aba do produto --------

        // Junta as portas de uma lista separada por ';' ou ',' (sem o "=baud" de cada uma)
        private static void AddPorts(System.Collections.Generic.List<string> list, string csv)
        {
            // For example, "COM3=115200; COM4,," adds COM3 and COM4. Empty pieces are skipped, and
            // only an "=" after the first character cuts the rest.
            foreach (string raw in (csv ?? "").Split(new[] { ';', ',' }))
            {
                string t = raw.Trim();
                int eq = t.IndexOf('=');
                if (eq > 0) t = t.Substring(0, eq).Trim();
                if (t.Length == 0) continue;
                list.Add(t);
            }
        }

        public bool FirmwareUpdating { get { return _firmwareUpdating; } }

        /// <summary>
        /// Gathers every port the disc settings name plus the ports of connected discs, and asks
        /// SimHubConflicts for a warning. The warning is logged only when its text changes, but
        /// returned on every call.
        /// </summary>
        public string LampConflictWarning()
        {
            var ports = new System.Collections.Generic.List<string>();
            AddPorts(ports, Settings.PortName);    // campo antigo da porta
            AddPorts(ports, Settings.LampLastPort);
            AddPorts(ports, Settings.LampExtraPorts);
            AddPorts(ports, Settings.LampPortBoards);
            if (_devices != null)
                foreach (DeviceLink l in _devices.Lamps)
                    if (l.IsConnected) ports.Add(l.PortName);
            string w = SimHubConflicts.Warning("Glow Disc", ports);
            if (w != _lastLampConflict)
            {
                _lastLampConflict = w;
                if (w.Length > 0) SimHub.Logging.Current.Info("IxteNia: " + w);
            }
            return w;
        }

        /// <summary>
        /// Same pattern for the matrix, using each unit's configured and last ports.
        /// </summary>
        public string IFlagConflictWarning()
        {
            var ports = new System.Collections.Generic.List<string>();
            // Porta configurada e ultima porta usada de cada unidade
            if (Settings.IFlagUnits != null)
                foreach (IFlagUnit u in Settings.IFlagUnits)
                { AddPorts(ports, u.PortName); AddPorts(ports, u.LastPort); }
            string w = SimHubConflicts.Warning("Race Control", ports);
            if (w != _lastIFlagConflict)
            {
                _lastIFlagConflict = w;
                if (w.Length > 0) SimHub.Logging.Current.Info("IxteNia: " + w);
            }
            return w;
        }

        /// <summary>
        /// True when any connected unit lacks SupportsIdle2; IFlagNeedsLiveFirmware checks
        /// SupportsLive the same way.
        /// </summary>
        public bool IFlagNeedsIdleFirmware
        {
            get
            {
                var h = IFlags;
                if (h == null) return false;
                foreach (IFlagRuntime rt in h.Snapshot())
                    if (rt.Link.IsConnected && !rt.Controller.SupportsIdle2) return true;
                return false;
            }
        }

        public bool IFlagNeedsLiveFirmware
        {
            get
            {
                var h = IFlags;
                if (h == null) return false;
                foreach (IFlagRuntime rt in h.Snapshot())
                    if (rt.Link.IsConnected && !rt.Controller.SupportsLive) return true;
                return false;
            }
        }

        // -------- várias unidades do Race Control ----------------------------------------

        // Rotação/espelho de uma unidade: grava na unidade e manda para a placa dela
        public void IFlagSetOrientation(IFlagUnit unit, int rotate, bool mirror)
        {
            // Rotation is clamped to 0..3 and stored on the unit before its config is sent, so the
            // saved unit and the board match.
            if (unit == null) return;
            if (rotate < 0) rotate = 0;
            if (rotate > 3) rotate = 3;
            unit.Rotate = rotate;
            unit.Mirror = mirror;
            if (IFlags != null) IFlags.SendConfig(unit);
        }

        // Lado do spotter de uma unidade (painel)
        public void IFlagSetSpotterSide(IFlagUnit unit, int side)
        {
            // Only stored on the unit; no board message is sent here.
            if (unit == null) return;
            if (side < 0) side = 0;
            if (side > 3) side = 3;
            unit.SpotterSide = side;
        }

        // Painel: acrescentar uma unidade nova e conectá-la
        public IFlagUnit IFlagAddUnit()
        {
            // Adds the unit to the settings list, then asks the hub to Sync with that list.
            if (Settings.IFlagUnits == null) Settings.IFlagUnits = new List<IFlagUnit>();
            IFlagUnit u = IFlagUnit.Create();
            Settings.IFlagUnits.Add(u);
            if (IFlags != null) IFlags.Sync();
            Ports.List(true);
            return u;
        }

        public bool IFlagUnitConnected(IFlagUnit unit)
        {
            IFlagRuntime rt = IFlagFind(unit);
            return rt != null && rt.Controller.IsConnected;
        }

        // Status curto de uma unidade (aba: a porta que ela acha)
        public string IFlagUnitStatus(IFlagUnit unit)
        {
            IFlagRuntime rt = IFlagFind(unit);
            if (rt == null) return "aguardando…";
            IFlagController c = rt.Controller;
            if (!c.IsConnected) return string.IsNullOrEmpty(c.PortName) ? "procurando…" : "procurando em " + c.PortName + "…";
            string s = c.PortName + "  ·  conectado";
            if (!string.IsNullOrEmpty(c.FirmwareVersion)) s += "  ·  fw " + c.FirmwareVersion;
            return s;
        }

        private IFlagRuntime IFlagFind(IFlagUnit unit)
        {
            IFlagHub h = IFlags;
            return h == null ? null : h.Find(unit);
        }

        /// <summary>
        /// Removes by Id, so every entry with that Id goes. Nothing is removed while only one unit
        /// remains.
        /// </summary>
        public void IFlagRemoveUnit(IFlagUnit unit)
        {
            if (unit == null || Settings.IFlagUnits == null) return;
            if (Settings.IFlagUnits.Count <= 1) return;   // tem que sobrar uma
            Settings.IFlagUnits.RemoveAll(u => u != null && u.Id == unit.Id);
            if (IFlags != null) IFlags.Sync();
        }

        // Estilo das bandeiras escolhido na aba: vai tres vezes para todas as placas.
        public void IFlagApplyFlagStyle(int kind)
        {
            // Runs on a worker task: three rounds over a fresh snapshot of units, 15 ms apart.
            // Each send is wrapped, so one failing board does not stop the others.
            IFlagHub hub = IFlags;
            if (hub == null) return;
            System.Threading.Tasks.Task.Run(() =>
            {
                for (int rep = 0; rep < 3; rep++)
                {
                    foreach (IFlagRuntime rt in hub.Snapshot())
                        try { rt.Controller.SendFlagStyle(kind); } catch { }
                    System.Threading.Thread.Sleep(15);
                }
            });
        }

        // Manda a aparencia para todas as placas em segundo plano.
        public void IFlagApplyAppearance()
        {
            // Sends the appearance config to all units on a worker task; any error is swallowed
            // there.
            IFlagHub hub = IFlags;
            if (hub == null) return;
            System.Threading.Tasks.Task.Run(() =>
            {
                try { hub.SendConfigAll(); }
                catch { }
            });
        }

        // Botao Reconectar de uma unidade (fecha a porta dela e volta a procurar)
        public void IFlagReconnectUnit(IFlagUnit unit)
        {
            if (IFlags != null) IFlags.Reconnect(unit);
            Ports.List(true);
        }
        public void IFlagStopTest()
        {
            if (IFlags != null) IFlags.StopTest();
        }

        public bool FirmwareUpdateAvailable { get { string why; return FirmwareUpdater.IsAvailable(out why); } }

        // Grava o firmware em cada Race Control conectado, uma placa por vez.
        public void UpdateIFlagFirmware()
        {
            // Refuses while any flash is running, when no unit is connected, or when the updater
            // is unavailable. Port names are captured before the task starts. Disc links and all
            // units are then suspended so nothing else uses the ports, and the boards are flashed
            // one by one.
            if (FirmwareUpdating) return;
            IFlagHub hub = IFlags;
            if (hub == null || !hub.AnyConnected) { FirmwareUpdateStatus = "Conecte o Race Control antes de atualizar."; return; }
            string why;
            if (!FirmwareUpdater.IsAvailable(out why)) { FirmwareUpdateStatus = "Atualizador indisponível: " + why; return; }

            var targets = new System.Collections.Generic.List<IFlagRuntime>();
            foreach (var rt in hub.Snapshot())
                if (rt.Link.IsConnected && !string.IsNullOrEmpty(rt.Link.PortName)) targets.Add(rt);
            if (targets.Count == 0) { FirmwareUpdateStatus = "Conecte o Race Control antes de atualizar."; return; }
            var ports = new System.Collections.Generic.List<string>();
            foreach (var rt in targets) ports.Add(rt.Link.PortName);
            int baud = Settings.FirmwareBaud;

            _firmwareUpdating = true;
            FirmwareUpdateStatus = "Preparando…";
            _devices.SuspendLamps(true);     // ninguem mais usa as portas durante a gravacao
            hub.SuspendAll(true);
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    for (int i = 0; i < ports.Count; i++)
                    {
                        // For example, with two ports the second one's messages start with "Race
                        // Control 2 de 2: ".
                        string prefix = ports.Count > 1 ? "Race Control " + (i + 1) + " de " + ports.Count + ": " : "";
                        string p = ports[i];
                        FirmwareUpdateStatus = prefix + "gravando em " + p + "…";
                        // An exception here ends the loop, so the remaining ports are not flashed.
                        // The finally block still clears the busy flag, resumes the links and
                        // reconnects.
                        FirmwareUpdater.Update(p, baud, msg => FirmwareUpdateStatus = prefix + msg);
                    }
                    FirmwareUpdateStatus = ports.Count > 1 ? "Firmware gravado nas " + ports.Count + " placas." : "Firmware gravado.";
                }
                catch (Exception ex) { FirmwareUpdateStatus = "ERRO: " + ex.Message; }
                finally
                {
                    _firmwareUpdating = false;
                    if (_devices != null)
                    {
                        _devices.SuspendLamps(false);
                        hub.SuspendAll(false);
                        if (Settings.ShowLampTab) _devices.ReconnectLamp();
                        hub.ReconnectAll();
                    }
                }
            });
        }

        // -------- Glow Disc: atualizacao por cabo --------

        public string LampFirmwareVersion
        {
            get
            {
                // Picks the lowest version among connected discs by VersionLess, so an older board
                // is what shows.
                string v = "";
                if (_devices == null) return v;
                foreach (DeviceLink l in _devices.Lamps)
                    if (l.IsConnected)
                    { string w = l.FirmwareVersion ?? ""; if (v.Length == 0 || VersionLess(w, v)) v = w; }
                return v;
            }
        }

        /// <summary>
        /// An unparseable a counts as older, and an unparseable b as not newer: ("", "1.2") gives
        /// true and ("1.2", "x") gives false. Parts compare as numbers, so 1.2 is less than 1.10.
        /// </summary>
        private static bool VersionLess(string a, string b)
        {
            Version va, vb;
            if (!Version.TryParse(a, out va)) return true;
            if (!Version.TryParse(b, out vb)) return false;
            return va < vb;
        }

        /// <summary>
        /// A connected link counts as USB when its port, matched without regard to case in the port
        /// list, uses any transport other than Bluetooth. A port missing from the list counts as
        /// not USB.
        /// </summary>
        private static bool OnUsb(DeviceLink l)
        {
            string port = l.PortName;
            if (string.IsNullOrEmpty(port) || !l.IsConnected) return false;
            foreach (PortInfo p in Ports.List())
                if (string.Equals(p.Name, port, StringComparison.OrdinalIgnoreCase))
                    return p.Transport != PortTransport.Bluetooth;
            return false;
        }

        // Algum Glow Disc conectado pelo cabo USB?
        public bool LampOnUsb
        {
            get
            {
                if (_devices == null) return false;
                foreach (DeviceLink l in _devices.Lamps)
                    if (OnUsb(l)) return true;
                return false;
            }
        }

        // Grava o firmware nos Glow Disc ligados pelo cabo USB que estao desatualizados.
        public void UpdateLampFirmware()
        {
            // Flashes only USB discs older than the embedded version, or every USB disc when no
            // embedded version is known. After success, each channel is flagged to write the
            // computer's settings on reconnect. The finally block resumes the links and reconnects
            // even after an error.
            if (FirmwareUpdating) return;
            if (!IsConnected) { LampFirmwareStatus = "Conecte o Glow Disc pelo cabo USB antes de atualizar."; return; }

            string embedded = FirmwareUpdater.EmbeddedVersion(FirmwareUpdater.LampVersionFile);
            var onUsb = new System.Collections.Generic.List<DeviceLink>();
            foreach (DeviceLink l in _devices.Lamps)
                if (OnUsb(l) && (embedded.Length == 0 || VersionLess(l.FirmwareVersion ?? "", embedded))) onUsb.Add(l);
            // Boards that are only on Bluetooth, and USB boards that are already current, both end
            // here with the Bluetooth message.
            if (onUsb.Count == 0) { LampFirmwareStatus = "O Glow Disc está no Bluetooth: ligue o cabo USB no computador para atualizar."; return; }
            string why;
            if (!FirmwareUpdater.IsAvailable(FirmwareUpdater.LampHex, out why)) { LampFirmwareStatus = "Atualizador indisponível: " + why; return; }
            var ports = new System.Collections.Generic.List<string>();
            foreach (DeviceLink l in onUsb) ports.Add(l.PortName);
            int baud = Settings.FirmwareBaud;

            IFlagHub hub = IFlags;
            _firmwareUpdating = true;
            LampFirmwareStatus = "Preparando…";
            _devices.SuspendLamps(true);     // ninguem mais usa as portas durante a gravacao
            if (hub != null) hub.SuspendAll(true);
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    for (int i = 0; i < ports.Count; i++)
                    {
                        string prefix = ports.Count > 1 ? "Glow Disc " + (i + 1) + " de " + ports.Count + ": " : "";
                        LampFirmwareStatus = prefix + "gravando em " + ports[i] + "…";
                        FirmwareUpdater.Update(ports[i], baud, msg => LampFirmwareStatus = prefix + msg, FirmwareUpdater.LampHex);
                    }
                    // Depois de gravar, as configuracoes do computador voltam para a placa.
                    foreach (LampChannel ch in Channels()) ch.PushAfterUpdate = true;
                    LampFirmwareStatus = "Firmware gravado. Reconectando…";
                }
                catch (Exception ex) { LampFirmwareStatus = "ERRO: " + ex.Message; }
                finally
                {
                    _firmwareUpdating = false;
                    if (_devices != null)
                    {
                        _devices.SuspendLamps(false);
                        if (hub != null) hub.SuspendAll(false);
                        _devices.ReconnectLamp();
                        if (hub != null) hub.ReconnectAll();
                    }
                }
            });
        }

        // -------- Horizon: atualizacao por cabo ------------------------------------------
        // Grava o firmware da barra pela porta USB dela e volta a ligar o Horizon se estava ligado.
        public void UpdateAmbiFirmware()
        {
            // Stops the bar first to free its port, and suspends the disc and matrix links. It
            // flashes on a worker, then in finally resumes those links and restarts the bar only
            // if it was running before.
            if (FirmwareUpdating || Ambi == null) return;
            if (!Ambi.LinkUp) { AmbiFirmwareStatus = "Conecte a barra do Horizon pelo cabo USB antes de atualizar."; return; }
            if (!Ambi.LinkViaUsb) { AmbiFirmwareStatus = "A barra está no Bluetooth: ligue o cabo USB no computador para atualizar."; return; }
            string why;
            if (!FirmwareUpdater.IsAvailable(FirmwareUpdater.AmbiHex, out why)) { AmbiFirmwareStatus = "Atualizador indisponível: " + why; return; }
            string port = Ambi.LinkPort;
            int baud = Settings.FirmwareBaud;
            IFlagHub hub = IFlags;
            bool wasRunning = Ambi.Running;

            _firmwareUpdating = true;
            AmbiFirmwareStatus = "Preparando…";
            Ambi.Stop();                 // solta a porta
            if (_devices != null) _devices.SuspendLamps(true);
            if (hub != null) hub.SuspendAll(true);

            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    AmbiFirmwareStatus = "Gravando em " + port + "…";
                    FirmwareUpdater.Update(port, baud, msg => AmbiFirmwareStatus = msg, FirmwareUpdater.AmbiHex);
                    AmbiFirmwareStatus = "Firmware gravado. Reconectando…";
                }
                catch (Exception ex) { AmbiFirmwareStatus = "ERRO: " + ex.Message; }
                finally
                {
                    _firmwareUpdating = false;
                    if (_devices != null) _devices.SuspendLamps(false);
                    if (hub != null) hub.SuspendAll(false);
                    if (wasRunning) Ambi.Start();
                    if (_devices != null && Settings.ShowLampTab) _devices.ReconnectLamp();
                    if (hub != null) hub.ReconnectAll();
                }
            });
        }

        /// <summary>
        /// Each call builds a new panel control bound to this plugin.
        /// </summary>
        public System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            return new IxteNiaSettingsControl(this);
        }

        /// <summary>
        /// Disposes the timers first, then the devices, setting _devices to null, which the
        /// fallback tick checks. The bar is stopped before both settings files are saved.
        /// </summary>
        public void End(PluginManager pluginManager)
        {
            try { if (_iflagFallback != null) _iflagFallback.Dispose(); } catch { }
            try { if (_autoSave != null) _autoSave.Dispose(); } catch { }
            _iflagFallback = null;
            if (_devices != null) { try { _devices.Dispose(); } catch { } _devices = null; }

            Ambi.Stop();
            this.SaveCommonSettings("IxteNiaAmbiSettings", Ambi.Settings);
            this.SaveCommonSettings("IxteNiaSettings", Settings);
            SimHub.Logging.Current.Info("IxteNia: plugin finalizado.");
        }
    }
}
