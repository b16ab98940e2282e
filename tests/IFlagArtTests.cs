/*
 * Renders each screen of the 8x8 matrix into 64 colours at a fixed instant and fixed clock time,
 * then compares the result with the font tables or with hand-made patterns. Pixel i is row i>>3,
 * column i&7. The ms argument picks the blink or scroll phase, and brightness scales the colours.
 */
using System;
using System.Linq;
using User.IxteNia;
using Xunit;

// As telas da matriz do Race Control como as prévias as desenham, num instante fixo.
public class IFlagArtTests
{
    /// <summary>
    /// Brightness 255 is full scale. The clock time is fixed at 21:47, which the idle clock test
    /// depends on.
    /// </summary>
    static int[] Draw(IFlagScreen screen, int value, IFlagLook look, int ms = 0, int brightness = 255)
    {
        return IFlagArt.Render(new IFlagState(screen, value), brightness, look, ms, new DateTime(2024, 5, 1, 21, 47, 0));
    }

    // Acesos na cor c só os LEDs do desenho (uma linha por byte, bit x = coluna x).
    static void Lit(byte[] rows, int c, int[] px)
    {
        // Example: i = 10 is row 1, bit 2. Every lit pixel must be exactly c and every other pixel
        // exactly 0.
        for (int i = 0; i < 64; i++)
            Assert.Equal((rows[i >> 3] >> (i & 7) & 1) != 0 ? c : 0, px[i]);
    }

    // Dois dígitos estreitos, um em cada ponta.
    static byte[] Narrow(int tens, int units)
    {
        // The tens digit fills the low bits and the units are shifted left by 5, so they land in
        // columns 0–2 and 5–7.
        return Enumerable.Range(0, 8).Select(r => (byte)(GearFonts.Narrow3[tens][r] | GearFonts.Narrow3[units][r] << 5)).ToArray();
    }

    static void Dark(int[] px)
    {
        Assert.All(px, c => Assert.Equal(0, c));
    }

    [Fact]
    public void Gear_DrawsTheFontGlyph()
    {
        IFlagLook look = IFlagLook.Default;
        look.Font = IFlagFontStyle.Thick8x8;
        // Gear 100 is reverse and uses glyph 11 in red whatever GearColor is. Gear 12 ORs a
        // leading 1 with the boxy 2.
        Lit(GearFonts.Glyphs[3][3], look.GearColor, Draw(IFlagScreen.Gear, 3, look));
        Lit(GearFonts.Glyphs[3][11], 0xFF0000, Draw(IFlagScreen.Gear, 100, look));   // R sempre vermelho
        Lit(GearFonts.Lead1.Zip(GearFonts.Boxy5[2], (a, b) => (byte)(a | b)).ToArray(), look.GearColor, Draw(IFlagScreen.Gear, 12, look));

        // Ao vivo: a cor da rotação, piscando.
        look.HasLive = true;
        // With live colour and blink on, the gear shows in LiveColor at 0 ms and is fully dark at
        // 250 ms.
        look.LiveColor = 0x00FF00;
        look.Blink = true;
        Lit(GearFonts.Glyphs[3][3], 0x00FF00, Draw(IFlagScreen.Gear, 3, look, 0));
        Dark(Draw(IFlagScreen.Gear, 3, look, 250));
    }

    [Fact]
    public void Flag_OriginalArtOrOneColour()
    {
        IFlagLook look = IFlagLook.Default;   // sem estilos: todas na arte original
        // Half the pixels are lit in the default art: pixel 0 lit, column 2 dark and row 2 dark,
        // which means 2x2 squares.
        int[] checkered = Draw(IFlagScreen.Flag, (int)IFlagKind.Checkered, look);
        Assert.Equal(32, checkered.Count(c => c != 0));
        Assert.True(checkered[0] != 0 && checkered[2] == 0 && checkered[16] == 0);

        // Both arrays are indexed by IFlagKind. Style 1 fills the whole matrix with one colour:
        // the flag's own colour while FlagColor is 0, the set colour otherwise.
        look.FlagStyle = new int[19];
        look.FlagColor = new int[19];
        look.FlagStyle[(int)IFlagKind.Checkered] = 1;
        Assert.All(Draw(IFlagScreen.Flag, (int)IFlagKind.Checkered, look), c => Assert.Equal(0xEBF0FF, c));   // a cor da própria bandeira
        look.FlagColor[(int)IFlagKind.Checkered] = 0xAA00FF;
        Assert.All(Draw(IFlagScreen.Flag, (int)IFlagKind.Checkered, look), c => Assert.Equal(0xAA00FF, c));
    }

    [Fact]
    public void Spotter_LightsOnlyTheCarsSide()
    {
        IFlagLook look = IFlagLook.Default;   // fixa
        // The value is level<<4 | side. Level 2 on side 1 lights columns 0–1 at full colour, and
        // level 1 on side 2 lights column 7 at half colour.
        int[] left = Draw(IFlagScreen.Spotter, 2 << 4 | 1, look);
        for (int i = 0; i < 64; i++)
            Assert.Equal((i & 7) < 2 ? look.SpotterColor : 0, left[i]);
        Assert.Equal(0x804600, Draw(IFlagScreen.Spotter, 1 << 4 | 2, look)[7]);   // um carro: metade da cor
    }

    [Fact]
    public void Idle_ClockShowsTheHourThenTheMinutes()
    {
        IFlagLook look = IFlagLook.Default;
        look.IdleStyle = IFlagIdleStyle.Clock;
        // The clock shows the hour 21 at 0 ms and scrolls on to the minutes 47 by 1500 ms.
        Lit(Narrow(2, 1), look.IdleColor, Draw(IFlagScreen.Idle, 0, look, 0));
        Lit(Narrow(4, 7), look.IdleColor, Draw(IFlagScreen.Idle, 0, look, 1500));
    }

    [Fact]
    public void Extras_PitFuelBestLapStartAndTest()
    {
        IFlagLook look = IFlagLook.Default;
        // Bit 7 means over the limit and the low bits are the speed, 60. Over the limit it shows
        // red and is dark at 250 ms.
        Lit(Narrow(6, 0), 0xFF0000, Draw(IFlagScreen.Pit, 0x80 | 60, look, 0));   // acima do limite: vermelho piscando
        Dark(Draw(IFlagScreen.Pit, 0x80 | 60, look, 250));
        Lit(GearFonts.Glyphs[0][2], 0xFFBE00, Draw(IFlagScreen.Fuel, 2, look, 1000));

        // Only the centre block is lit: rows 3–4, columns 3–4.
        int[] ring = Draw(IFlagScreen.BestLap, 0, look);
        for (int i = 0; i < 64; i++)
            Assert.Equal(i == 27 || i == 28 || i == 35 || i == 36 ? 0xB400FF : 0, ring[i]);

        // Rows 2–5, columns 0–1 in red.
        int[] lights = Draw(IFlagScreen.Start, 0, look);
        for (int i = 0; i < 64; i++)
            Assert.Equal(i >= 16 && i < 48 && (i & 7) < 2 ? 0xFF0000 : 0, lights[i]);

        Assert.All(Draw(IFlagScreen.Test, 4, look), c => Assert.NotEqual(0, c));
        // Brightness 128 scales pixel 0 to 0x800000, and brightness 0 darkens every pixel.
        Assert.Equal(0x800000, Draw(IFlagScreen.Test, 4, look, 0, 128)[0]);
        Dark(Draw(IFlagScreen.Test, 4, look, 0, 0));
    }
}
