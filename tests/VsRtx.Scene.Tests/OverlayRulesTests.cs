/*
 * The module-path rules the overlay warning rests on: which loaded modules belong to the overlay.
 */
using VsRtx.Settings;
using Xunit;

namespace VsRtx.Scene.Tests;

public sealed class OverlayRulesTests
{
    [Fact]
    public void OverlayModulesAreTheClientDllOrAnyPathUnderItsFolder()
    {
        var found = InjectedOverlays.Overwolf(["/games/OWCLIENT.DLL", @"C:\Program Files\overwolf\hook.dll", "/x/owclient.dll", "/opt/MyOverwolfTools/a.dll", "/usr/lib/libc.so"]);
        // Each file name once, in any case; a folder only counts as a whole segment, with either separator.
        Assert.Equal(["OWCLIENT.DLL", Path.GetFileName(@"C:\Program Files\overwolf\hook.dll")], found!.Modules);
        Assert.Null(InjectedOverlays.Overwolf(["/opt/MyOverwolfTools/a.dll"]));
    }
}
