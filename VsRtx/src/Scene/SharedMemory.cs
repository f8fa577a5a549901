/*
 * Imports a memory handle the native core exported (an image it shares) into an OpenGL memory
 * object, so the game's GL can draw into or from it without copies: EXT_memory_object_win32 on
 * Windows, EXT_memory_object_fd elsewhere. Not a renderer call: it goes through OpenTK.
 */
using OpenTK.Graphics.OpenGL;

namespace VsRtx.Scene;

/// <summary>The GL side of the images the native core shares.</summary>
internal static class SharedMemory
{
    /// <summary>The GL extension the import needs on this system.</summary>
    public static readonly string Extension = OperatingSystem.IsWindows() ? "GL_EXT_memory_object_win32" : "GL_EXT_memory_object_fd";

    /// <summary>The GL call's name, for error messages.</summary>
    public static readonly string ImportCall = OperatingSystem.IsWindows() ? "glImportMemoryWin32HandleEXT" : "glImportMemoryFdEXT";

    /// <summary>
    /// Imports size bytes behind handle into memoryObject. On Unix the handle is a file
    /// descriptor, which the import takes over.
    /// </summary>
    public static void Import(int memoryObject, long size, nint handle)
    {
        if (OperatingSystem.IsWindows())
            GL.Ext.ImportMemoryWin32Handle(memoryObject, size, ExternalHandleType.HandleTypeOpaqueWin32Ext, handle);
        else
            GL.Ext.ImportMemoryFd(memoryObject, size, ExternalHandleType.HandleTypeOpaqueFdExt, (int)handle);
    }

    /// <inheritdoc cref="Import(int, long, nint)"/>
    public static void Import(int memoryObject, ulong size, nint handle) => Import(memoryObject, (long)size, handle);
}
