namespace User.IxteNia
{
    /// Wire state of the current IFLAG COR UNIT screen. Value only
    /// matters for gear/position; for telemetry screens the driver is looked up at send time.
    public struct IFlagState : System.IEquatable<IFlagState>
    {
        public IFlagScreen Screen;
        public int Value;

        public IFlagState(IFlagScreen screen, int value) { Screen = screen; Value = value; }

        public static IFlagState Idle { get { return new IFlagState(IFlagScreen.Idle, 0); } }

        public bool Equals(IFlagState other) { return Screen == other.Screen && Value == other.Value; }
        public override bool Equals(object obj) { return obj is IFlagState && Equals((IFlagState)obj); }
        public override int GetHashCode() { return ((int)Screen * 397) ^ Value; }
    }

    /// Cached RC-1 CONFIG_LOOK body, computed from plugin settings.
    public struct IFlagLook
    {
        public int GearColor, SpotterColor;          // 24-bit 0xRRGGBB
        public IFlagFontStyle Font;
        public IFlagSpotterAnim Anim;
        public IFlagIdleStyle IdleStyle;
        public int IdleColor;
        public bool HasLive; public int LiveColor;
        public bool Blink;
        public int[] FlagStyle;
        public int[] FlagColor;

        public static IFlagLook Default
        {
            get
            {
                return new IFlagLook { GearColor = 0xDCEBFF, SpotterColor = 0xFF8C00,
                    Font = IFlagFontStyle.Default5x8, Anim = IFlagSpotterAnim.Steady,
                    IdleStyle = IFlagIdleStyle.Logo, IdleColor = 0xFF8A00 };
            }
        }
    }
}
