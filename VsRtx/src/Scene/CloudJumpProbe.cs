/*
 * Compares each cloud send with the one before it, column by column, and totals the results over
 * 30-second windows. Sent lines up the new grid with the last one through the deck's corner in
 * world columns, so a column that shifted within the texture is still compared with itself. Pairs
 * where either side has no source are skipped, and the rest are grouped by source. GameAgainstFar
 * can be called at any time and adds to a separate tally. Both tallies are logged and cleared
 * together in Sent when a window ends.
 */
using System;
using System.Globalization;
using Vintagestory.API.Client;

namespace VsRtx.Scene;

/// <summary>
/// Watches how much each column's cloud reading changes between sends, grouped by the columns' source: the game's tiles
/// both times, the far field both times, or a change from one to the other. Every 30 s it logs the jumps and the largest
/// changes, and it also logs how the game's settled tiles compare with the far field's.
/// </summary>
internal sealed class CloudJumpProbe
{
    /// <summary>
    /// Values stored per texel in the from arrays; FromNothing marks a texel with no source, which
    /// is left out of every comparison.
    /// </summary>
    public const byte FromNothing = 0, FromGame = 1, FromFar = 2;

    private const string LogPrefix = "[vspt] ";

    // A change in a column's reading larger than this, between two sends, counts as a jump.
    private const float Jump = 0.1f;

    private readonly ICoreClientAPI api;

    // the previous frame: the columns it was sent in, each one's reading and source
    private int previousAcross;
    /// <summary>
    /// World column of the previous deck's corner, used to map each current texel onto last send's
    /// grid.
    /// </summary>
    private int previousDeckX, previousDeckZ;
    /// <summary>
    /// False until the first send, so that send is only recorded.
    /// </summary>
    private bool havePrevious;
    /// <summary>
    /// Two values per texel, packed tightly, whatever stride the sender used.
    /// </summary>
    private float[] previous = [];
    private byte[] previousFrom = [];

    // the current 30 s window
    private long windowStart;
    /// <summary>
    /// sends counts every call; moves counts sends whose corner differs from the last one.
    /// </summary>
    private int sends, moves;
    /// <summary>
    /// switches counts every pair whose source changed, jump or not, and is the 'of' total in the
    /// log.
    /// </summary>
    private int gameJumps, farJumps, switchJumps, switches;
    private float gameLargest, farLargest, switchLargest;

    public CloudJumpProbe(ICoreClientAPI api)
    {
        this.api = api;
    }

    /// <summary>The game's reading against the far field's where both see clouds: the larger of the two differences.</summary>
    public void GameAgainstFar(float gameThickness, float gameOpaqueness, float farThickness, float farOpaqueness)
    {
        // Example: thickness 0.3 against 0.5 and opaqueness 0.9 against 0.85 give max(0.2, 0.05) =
        // 0.2.
        var difference = MathF.Max(MathF.Abs(gameThickness - farThickness), MathF.Abs(gameOpaqueness - farOpaqueness));
        gameVsFarSum += difference;
        if (difference > gameVsFarLargest) gameVsFarLargest = difference;
        gameVsFarCount++;
    }

    /// <summary>
    /// Kept for the log in Sent and cleared with the window there.
    /// </summary>
    private double gameVsFarSum;
    private float gameVsFarLargest;
    private int gameVsFarCount;

    /// <summary>
    /// One send has across x across columns. <c>packed</c> holds two values at each texel's stride, and <c>from</c> holds each
    /// texel's source (FromNothing, FromGame, FromFar). The deck's corner is the centre less half the width and the wind.
    /// </summary>
    public void Sent(float[] packed, byte[] from, int stride, int across, int centreX, int centreZ, int windX, int windZ)
    {
        // Integer division: across 64, centre 1000 and wind 3 put the corner at 1000 - 32 - 3 =
        // 965.
        var deckX = centreX - across / 2 - windX;
        var deckZ = centreZ - across / 2 - windZ;

        sends++;
        if (havePrevious)
        {
            if (deckX != previousDeckX || deckZ != previousDeckZ) moves++;

            for (var z = 0; z < across; z++)
            {
                // the texel's column last frame
                var oldZ = deckZ + z - previousDeckZ;
                // If the corner moved up by one, z 0 maps to oldZ 1, and the last row has no old
                // counterpart and is skipped.
                if (oldZ < 0 || oldZ >= previousAcross) continue;

                for (var x = 0; x < across; x++)
                {
                    var oldX = deckX + x - previousDeckX;
                    if (oldX < 0 || oldX >= previousAcross) continue;

                    // Both grids are row-major; the old index uses previousAcross, so a change of
                    // size between sends still lines up.
                    var texel = z * across + x;
                    var oldTexel = oldZ * previousAcross + oldX;
                    var currentFrom = from[texel];
                    var oldFrom = previousFrom[oldTexel];
                    if (currentFrom == FromNothing || oldFrom == FromNothing) continue;

                    // The current values are read at the sender's stride, the old ones at the
                    // stride of 2 used by previous.
                    var thickness = packed[texel * stride];
                    var opaqueness = packed[texel * stride + 1];
                    var oldThickness = previous[oldTexel * 2];
                    var oldOpaqueness = previous[oldTexel * 2 + 1];
                    var jump = MathF.Max(MathF.Abs(thickness - oldThickness), MathF.Abs(opaqueness - oldOpaqueness));
                    // A change of source is counted even when its jump is small.
                    if (currentFrom != oldFrom)
                    {
                        switches++;
                        if (jump > switchLargest) switchLargest = jump;
                        if (jump > Jump) switchJumps++;
                    }
                    else if (currentFrom == FromGame)
                    {
                        if (jump > gameLargest) gameLargest = jump;
                        if (jump > Jump) gameJumps++;
                    }
                    else
                    {
                        if (jump > farLargest) farLargest = jump;
                        if (jump > Jump) farJumps++;
                    }
                }
            }
        }

        // The arrays are reallocated only when the grid's size changes; from and packed must cover
        // across² texels.
        if (previous.Length != across * across * 2)
        {
            previous = new float[across * across * 2];
            previousFrom = new byte[across * across];
        }
        for (var texel = 0; texel < across * across; texel++)
        {
            previous[texel * 2] = packed[texel * stride];
            previous[texel * 2 + 1] = packed[texel * stride + 1];
        }

        Array.Copy(from, previousFrom, across * across);
        (previousAcross, previousDeckX, previousDeckZ, havePrevious) = (across, deckX, deckZ, true);

        // Milliseconds since system start; windowStart 0 means no window yet, so the first send
        // opens one.
        var now = Environment.TickCount64;
        if (windowStart == 0) windowStart = now;
        if (now - windowStart >= 30_000)
        {
            // A window with no jumps logs nothing, but its counters and the game-against-far tally
            // are still cleared below.
            if (gameJumps + farJumps + switchJumps > 0)
            {
                // Formatted with the invariant culture so the decimals use a point in the log.
                api.Logger.Notification(string.Create(CultureInfo.InvariantCulture,
                    $"{LogPrefix}Clouds, the last 30 s: {sends} sends, the deck's frame moved {moves} times; tiles that changed by more than {Jump} between sends where their clouds are: {gameJumps} shown from the game both times (largest {gameLargest:F2}), {farJumps} from the far field both times (largest {farLargest:F2}), {switchJumps} of {switches} on changing between the two (largest {switchLargest:F2}); the game's settled tiles against the far field's: {(gameVsFarCount > 0 ? gameVsFarSum / gameVsFarCount : 0):F3} on average, {gameVsFarLargest:F2} at most."));
            }

            (windowStart, sends, moves) = (now, 0, 0);
            (gameJumps, farJumps, switchJumps, switches) = (0, 0, 0, 0);
            gameLargest = farLargest = switchLargest = 0f;
            gameVsFarSum = 0;
            gameVsFarLargest = 0;
            gameVsFarCount = 0;
        }
    }
}
