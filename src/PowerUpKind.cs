/*
 * Byte-sized list of pickup power kinds, with None as zero so a default value holds no power.
 */
namespace LanleVo.LuckyBlocks
{
    internal enum PowerUpKind : byte
    {
        None = 0,
        DashStash = 1,
        WreckingBall = 2,
        PhaseOut = 3,
        Titan = 4,
        Afterburner = 5,
        SpringLoaded = 6,
        VelcroTires = 7,
        ButterTrail = 8,
        Shockwave = 9,
        BubbleWrap = 10,
        Featherweight = 11,
    }
}
