/*
 * The start of the HDR menu overlay: the checks that decide whether it can run here, then the
 * native menu made over the game window, with the week's picture and the log callback. Each check
 * that fails says why in the log and leaves the game's own menu as it is.
 */
using System.Text;
using OpenTK.Windowing.GraphicsLibraryFramework;
using Vintagestory.API.Client;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using VsRtx.Settings;

namespace VsRtx.Scene;

internal sealed partial class MenuView
{
    /// <summary>A running overlay, or null when HDR output is off or the native menu can't run here.</summary>
    private static unsafe MenuView? TryStart(ICoreClientAPI api)
    {
        string? off = null;
        string? folder = ModInventory.OwnFolderOfAssembly();
        LivePaths? paths = null;
        if (MenuSettings.Current.HdrOutput == HdrOutput.ForceSdr) off = "HDR output is set to off";
        else if ((paths = LivePaths.Load(folder, api, out string? whyNot)) is null) off = whyNot;
        else if (!HasExtension(SharedMemory.Extension)) off = "the GL driver has no " + SharedMemory.Extension;
        if (off is not null)
        {
            api.Logger.Notification(LogPrefix + "HDR menu: off (" + off + ").");
            return null;
        }

        LiveNative.UseLibraryDirectory(paths!.NativeDirectory);
        uint abi = LiveNative.GetAbiVersion();
        if (abi != LiveNative.AbiVersion)
        {
            api.Logger.Notification(LogPrefix + "HDR menu: off (the native library speaks ABI version {0}, this mod {1}).", abi, LiveNative.AbiVersion);
            return null;
        }

        nativeLog = api.Logger;
        string? picture = folder is null ? null : ChoosePicture(folder);
        (nint display, nint surface) = WaylandOverlay.Handles();
        nint window = OperatingSystem.IsWindows() && ScreenManager.Platform is ClientPlatformWindows { window: not null } platform
            ? GLFW.GetWin32Window(platform.window.WindowPtr)
            : 0;
        byte[]? path = picture is null ? null : Encoding.UTF8.GetBytes(picture + "\0");
        nint menu;
        fixed (byte* pathBytes = path)
        {
            MenuNative.Desc desc = new()
            {
                AbiVersion = LiveNative.AbiVersion,
                ParentWindow = window,
                Log = &OnNativeLog,
                WaylandDisplay = display,
                WaylandSurface = surface,
                Picture = pathBytes,
            };
            menu = MenuNative.Create(&desc);
        }
        if (menu == 0)
        {
            api.Logger.Notification(LogPrefix + "HDR menu: off (the native menu did not start; the reason is in the log above).");
            return null;
        }

        api.Logger.Notification(LogPrefix + "HDR menu: starting, " + (picture is null ? "without a picture" : "picture " + Path.GetFileName(picture)) + ".");
        return new MenuView(api, menu);
    }
}
