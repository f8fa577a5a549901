/*
 * Sets an environment variable where the native core's C runtime reads it. The managed
 * Environment keeps its own copy on Unix, and the Windows C runtime keeps one too, so the
 * variable is set both there and through the C runtime itself.
 */
using System.Runtime.InteropServices;

namespace VsRtx.Scene;

/// <summary>Environment switches the native core reads with getenv.</summary>
internal static class NativeEnvironment
{
    /// <summary>Sets name to value, or removes it when value is null.</summary>
    public static void Set(string name, string? value)
    {
        Environment.SetEnvironmentVariable(name, value);
        if (OperatingSystem.IsWindows()) _ = PutEnv(name, value ?? "");
        else _ = value is null ? UnsetEnv(name) : SetEnv(name, value, 1);
    }

    [DllImport("ucrtbase", EntryPoint = "_putenv_s", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    static extern int PutEnv(string name, string value);

    [DllImport("libc", EntryPoint = "setenv", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    static extern int SetEnv(string name, string value, int overwrite);

    [DllImport("libc", EntryPoint = "unsetenv", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    static extern int UnsetEnv(string name);
}
