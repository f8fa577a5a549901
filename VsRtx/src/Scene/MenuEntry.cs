/*
 * Boot asks MenuGate for a refusal. If it gets a header and detail pair, it installs only a notice
 * showing them and stops there. Otherwise it keeps GLFW errors and installs the HDR menu view.
 */
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using VsRtx.Engine;
using VsRtx.Settings;

namespace VsRtx.Scene;

/// <summary>
/// Mod entry point. When the menu gate refuses, only a notice is installed; otherwise the
/// menu view is installed.
/// </summary>
public static class MenuEntry
{
    public static void Boot()
    {
        if (MenuGate.Refusal() is (var header, var detail))
        {
            MenuNotice.Install(header, detail);

            return;
        }

        GlfwErrors.Keep();
        MenuView.Install();
    }
}
