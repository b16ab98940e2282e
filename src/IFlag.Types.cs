/*
 * Declares the enumerations that select the font, idle animation, flag kind, screen mode, spotter
 * animation and spotter side.
 */
namespace User.IxteNia
{
    /// <summary>
    /// Default5x8 is value 0, so an unset font field selects it.
    /// </summary>
    public enum IFlagFontStyle
    {
        Default5x8,
        Square6x6,
        SquareLarge8x8,
        Thick8x8,
        TradLarge8x6,
        Segment
    }

    public enum IFlagIdleStyle
    {
        Logo,
        Scanner,
        Lights,
        Checker,
        Fire,
        Breath,
        Clock
    }

    /// <summary>
    /// None is value 0, the default of an uninitialized IFlagKind field.
    /// </summary>
    public enum IFlagKind
    {
        None,
        Green,
        Yellow,
        Blue,
        White,
        Red,
        Checkered,
        Black,
        BlackOrange,
        Meatball,
        Repair,
        Disqualify,
        Warning,
        GreenWhite,
        RedYellow,
        BlueYellow,
        DoubleYellow,
        SafetyCar,
        PenultimateLap
    }

    public enum IFlagScreen
    {
        Idle,
        Flag,
        Gear,
        Spotter,
        Test,
        Pit,
        Fuel,
        BestLap,
        Start
    }

    public enum IFlagSpotterAnim
    {
        Steady,
        Blink,
        Pulse,
        Sweep,
        Advance,
        Radar,
        Bracket
    }

    public enum IFlagSpotterSide
    {
        None,
        Left,
        Right,
        Both
    }
}
