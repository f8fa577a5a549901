/*
 * Decides whether the menu scene may run and, if not, returns a plain title for logs plus a
 * deferred, translated description for the window. The engine check comes first, so even a
 * development build is refused on an unpatched engine. Only after that is the companion check
 * skipped for development builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using VsRtx.Settings;
using static VsRtx.Settings.Tr;

namespace VsRtx.Scene;

/// <summary>
/// One description of why the menu scene is off, for the callers to share. Null when the scene should run.
/// </summary>
internal static class MenuGate
{
    /// <summary>
    /// Why the scene is off, or null when it should run: either the engine does not carry the hooks this
    /// mod needs, or a companion this mod needs is missing or too old. Development builds only check the engine.
    /// </summary>
    public static (string Title, Func<string> Description)? Refusal()
    {
        if (!EngineState.IsPatched)
        {
            // The title is built in plain English at once. The description is a function, so its
            // translated text is produced only when it is shown.
            return ("VSPT is off: the engine is " + EngineState.Describe(),
                () => EngineState.Kind == EngineKind.Patched
                    ? Tr.Format("VSPT is off: the engine is patched, but with hook version {0} where this mod needs {1}", EngineState.HookVersion?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none", EngineState.ExpectedHookVersion)
                    : Tr.Get("VSPT is off: the engine is the game's own (no hooks)"));
        }

        // A development build skips the companion check.
        if (LivePaths.IsDevelopment(Path.GetDirectoryName(typeof(MenuGate).Assembly.Location)))
        {
            return null;
        }
        IReadOnlyList<Companion> missing = SetupPlan.Missing(ModInventory.OnDisk(), Companions.Required);
        if (missing.Count > 0)
        {
            string names = string.Join(" and ", missing.Select(c => c.Name));
            // With companions A, B and C missing, the title reads "A and B and C". The description
            // joins all but the last with commas, giving "A, B and C are missing or too old".
            return ("VSPT is off: " + names + " is missing or too old",
                () => missing.Count == 1
                    ? Tr.Format("VSPT is off: {0} is missing or too old", missing[0].Name)
                    : Tr.Format("VSPT is off: {0} and {1} are missing or too old", string.Join(", ", missing.SkipLast(1).Select(c => c.Name)), missing[^1].Name));
        }
        return null;
    }
}
