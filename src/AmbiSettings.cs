namespace User.IxteNia
{
    // Configurações salvas do Horizon Gen1 ("IxteNiaAmbiSettings"); o motor limita cada faixa.
    public class AmbiSettings
    {
        public bool Enabled = true;
        public int GameMode;                  // no jogo: 0 tela, 1 telemetria, 2 abajur
        public int OutOfGame;                 // fora do jogo: 0 abajur, 1 tela, 2 apagada

        // Tela: a faixa capturada (frações da altura), zonas e ritmo
        public int Monitor;
        public double BandCenter = 0.5;
        public double BandHeight = 0.2;
        public int Zones = 24;
        public int Fps = 30;
        public int Smoothing = 3;             // 0 a 9
        public double Saturation = 1.2;
        public int BlackCut = 12;             // abaixo disso a zona apaga
        public bool Reverse;
        public bool Reverse2;

        // Telemetria: 0 RPM, 1 pedais, 2 velocidade
        public int TelemetryShow;
        public int TelemetryRpmStart = 60;
        public bool TelemetryFromCenter;
        public bool TelemetryShiftBlink = true;
        public bool TelemetryFlags = true;
        public bool TelemetrySpotter = true;

        // Abajur: cena 1 a 5 (AmbiEngine.SceneNames)
        public int LampScene = 1;
        public int LampColor = 0xFF8A00;
        public int LampBrightness = 128;
        public int LampSpeed = 5;             // 1 a 9

        // Barras: lado 0 os dois, 1 direita, 2 esquerda; enlace 0 USB e Bluetooth, 1 só Bluetooth, 2 só USB
        public int BarCount = 1;
        public int Side1;
        public int Side2;
        public int LedCount = 36;
        public int Brightness = 200;
        public int MaxMa = 1500;
        public int LinkMode;

        // Lembrado pelo motor
        public string LastPort = "";
        public string LastPort2 = "";
        public string Bar1Id = "";
        public string Bar2Id = "";
    }
}
