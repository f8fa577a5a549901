/*
 * Maps the native MemoryNative.Shares counts onto seventeen numbered groups, each with a name and
 * colour, and words a group's legend label and the chart's title line. Fill writes the counts by
 * group number for VideoMemoryPie. Label and Title adapt their wording to the flag bits the native
 * query reports.
 */
namespace VsRtx.Scene;

// The video memory graph's chart: every MemoryNative.Shares group, in its order, the colour the
// pie, the wedge and the legend all draw it in, and the wording of a group's row.
internal static class VideoMemoryGroups
{
    // free, filling the span up to the driver's budget
    public const int Free = 16;
    /// <summary>
    /// The part of the total OpenGL use that the five listed OpenGL kinds don't cover.
    /// </summary>
    public const int OpenGlUnlisted = 14;

    /// <summary>
    /// Bits read from Shares.Flags.
    /// </summary>
    const uint HasBudget = 1;
    const uint AttributionExact = 4;
    const uint HasGlInventory = 8;

    // Each group's name and the colour it is drawn in.
    public static readonly (string Name, byte R, byte G, byte B)[] Groups =
    {
        ("Geometry", 80, 200, 200),
        ("Atlases, materials", 120, 200, 120),
        ("Lighting, targets", 250, 200, 60),
        ("Output and GUI", 150, 150, 150),
        ("Ours, other", 60, 110, 220),
        ("DLSS", 160, 120, 255),
        ("Frame generation", 200, 170, 255),
        ("Vulkan driver", 110, 110, 130),
        ("Others on device", 200, 90, 130),
        ("OpenGL framebuffers", 255, 140, 60),
        ("OpenGL atlases", 255, 180, 110),
        ("OpenGL textures", 230, 110, 80),
        ("OpenGL meshes", 200, 150, 90),
        ("OpenGL window", 180, 120, 70),
        ("OpenGL driver", 150, 90, 60),
        ("Unattributed", 255, 70, 70),
        ("Free", 45, 45, 45),
    };

    public static void Fill(in MemoryNative.Shares s, Span<ulong> bytes)
    {
        // bytes must hold at least Groups.Length entries, seventeen; it is zeroed first, so any
        // entry not set below reads 0.
        bytes.Clear();
        bytes[0] = s.Geometry;
        bytes[1] = s.Atlases;
        bytes[2] = s.Renderer;
        bytes[3] = s.View;
        bytes[4] = s.OursOther;
        bytes[5] = s.Dlss;
        bytes[6] = s.FrameGeneration;
        bytes[7] = s.Driver;
        bytes[8] = s.Others;

        bytes[9] = s.GlFramebuffers;
        bytes[10] = s.GlAtlases;
        bytes[11] = s.GlTextures;
        bytes[12] = s.GlBuffers;
        bytes[13] = s.GlOther;
        ulong known = s.GlFramebuffers + s.GlAtlases + s.GlTextures + s.GlBuffers + s.GlOther;
        // Clamped at 0 when the listed kinds add up to more than the total, so the unsigned
        // subtraction cannot wrap.
        bytes[OpenGlUnlisted] = s.OpenGl > known ? s.OpenGl - known : 0;
        bytes[15] = s.Unattributed;

        // what is left of the budget
        bytes[Free] = s.Budget > s.Process ? s.Budget - s.Process : 0;
    }

    public static string Label(int group, in MemoryNative.Shares s)
    {
        // Group 14 gets its own wording when HasGlInventory is clear; groups 5 and 15 change only
        // when attribution is not exact.
        if (group == OpenGlUnlisted && (s.Flags & HasGlInventory) == 0)
        {
            return "The game's OpenGL";
        }

        if (group == 5 && (s.Flags & AttributionExact) == 0)
        {
            return "DLSS, estimated";
        }

        // For group 15 this override returns the same text as its name in Groups.
        if (group == 15 && (s.Flags & AttributionExact) == 0)
        {
            return "Unattributed";
        }

        return Groups[group].Name;
    }

    // The whole readout in one line, the tally's usage and the card's budget.
    public static string Title(in MemoryNative.Shares s)
    {
        // A missing budget flag or a zero budget falls back to usage alone, which also keeps the
        // divisions below from dividing by zero.
        if ((s.Flags & HasBudget) == 0 || s.Budget == 0)
        {
            return System.FormattableString.Invariant($"Video memory {s.Process / (1024.0 * 1024 * 1024):0.00} GB, budget not known");
        }

        // Sizes are in GB of 1024³ bytes: 6 GiB used of 8 reads "6.00 of 8.00 GB (75 %)", and 9 of
        // 8 reads "9.00 GB, 1.00 over a 8.00 GB budget".
        return s.Process <= s.Budget
            ? System.FormattableString.Invariant($"Video memory {s.Process / (1024.0 * 1024 * 1024):0.00} of {s.Budget / (1024.0 * 1024 * 1024):0.00} GB ({s.Process * 100.0 / s.Budget:0} %)")
            : System.FormattableString.Invariant($"Video memory {s.Process / (1024.0 * 1024 * 1024):0.00} GB, {(s.Process - s.Budget) / (1024.0 * 1024 * 1024):0.00} over a {s.Budget / (1024.0 * 1024 * 1024):0.00} GB budget");
    }
}
