/* Stand-in for the game's engine (VintagestoryLib): the members of the client, its platform,
 * screens, settings, atlases and chunk maps that the add-on reads or calls beyond the files the
 * patcher needs. Plain state, as the engine keeps it; there is no GPU, so 2D draws bind their
 * texture and count a draw call. */
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf
{
    public partial class ClientMain
    {
        public PlayerCamera MainCamera = new();
        public SystemRenderDecals decalSystem = new();
        public TextureAtlasManager BlockAtlasManager = new(), ItemAtlasManager = new(), EntityAtlasManager = new();
        public BlockSelection BlockSelection;
        public ShaderProgramGui guiShaderProg = new();
        public float[] CurrentProjectionMatrix = Mat4f.Create(), CurrentModelViewMatrix = Mat4f.Create();
        public bool ShouldRender2DOverlays = true;
        public Dictionary<string, ColorMap> ColorMaps = new();
        Dictionary<AssetLocation, LoadedTexture> texturesByLocation = new();
        int whiteTexture;

        public bool MouseGrabbed => Platform.MouseGrabbed;

        /// <summary>A one-texel white texture, made on first use, for flat-coloured 2D draws.</summary>
        public int WhiteTexture()
        {
            if (whiteTexture != 0) return whiteTexture;
            whiteTexture = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, whiteTexture);
            GL.TexStorage2D(TextureTarget2d.Texture2D, 1, SizedInternalFormat.Rgba8, 1, 1);
            return whiteTexture;
        }

        public void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null)
        {
            GL.BindTexture(TextureTarget.Texture2D, textureid);
            Platform.DrawCalls++;
        }

        public void Render2DLoadedTexture(LoadedTexture textTexture, float posX, float posY, float z = 50)
            => Render2DTexture(textTexture.TextureId, posX, posY, textTexture.Width, textTexture.Height, z);

        /// <summary>Queues every loaded chunk to be tesselated again.</summary>
        public void RedrawAllBlocks()
        {
            lock (WorldMap.chunksLock)
                lock (dirtyChunksLock)
                    foreach (long index in WorldMap.chunks.Keys) dirtyChunks.Enqueue(index);
        }
    }

    /// <summary>The camera: where the player looks from.</summary>
    public partial class PlayerCamera
    {
        public EnumCameraMode CameraMode;
        /// <summary>The vertical field of view, in radians.</summary>
        public float Fov = 70 * GameMath.DEG2RAD;
        void SetMode(EnumCameraMode mode) => CameraMode = mode;
    }

    /// <summary>The GUI shader's uniforms, kept as set.</summary>
    public partial class ShaderProgramGui : ShaderProgramBase
    {
        public Vec4f RgbaIn;
        public int ExtraGlow, ApplyColor, AlphaTest, DarkEdges, NoTexture, Tex2d2D;
        public float[] ProjectionMatrix, ModelViewMatrix;
    }

    /// <summary>Whether shaders and buffers may be reloaded now.</summary>
    public partial class ShaderRegistry
    {
        public static bool SupressShaderAndBufferReloads;
    }

    /// <summary>An atlas's pages, sized by the limit in the client settings, as the game's.</summary>
    public partial class TextureAtlasManager
    {
        public Size2i Size = new(ClientSettings.MaxTextureAtlasWidth, ClientSettings.MaxTextureAtlasHeight);
        public Vec2f SizeAsVec2f = new(ClientSettings.MaxTextureAtlasWidth, ClientSettings.MaxTextureAtlasHeight);
        public List<LoadedTexture> AtlasTextures = new();
    }

    /// <summary>The map's column data: heights of rain and of rock.</summary>
    public partial class ClientMapChunk : IMapChunk
    {
        public int[] TopRockIdMap { get; set; } = [];
    }

    public partial class ChunkRenderer
    {
        public int QuantityModelDataPools() => masterPool.Pools.Count;
    }

    public partial class ClientPlatformAbstract
    {
        public List<FrameBufferRef> FrameBuffers = new();
        public EnumWindowBorder WindowBorder;
        public void BindTexture2d(int texture) => GL.BindTexture(TextureTarget.Texture2D, texture);
        public void RebuildFrameBuffers()
        {
            FrameBuffers.Clear();
            foreach (EnumFrameBuffer kind in Enum.GetValues<EnumFrameBuffer>())
                FrameBuffers.Add(CreateFramebuffer(new LoadedTexture { Width = WindowSize.Width, Height = WindowSize.Height }));
        }
        public void ClearFrameBuffer(EnumFrameBuffer framebuffer) => GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        public virtual void UnloadFrameBuffer(EnumFrameBuffer framebuffer) => CurrentFrameBuffer = null;
        /// <summary>The window's pixels (blank: nothing is drawn here), as the platform reads them back, in a Skia bitmap as the game's.</summary>
        public virtual BitmapRef GrabScreenshot(bool withAlpha, bool scale)
        {
            int[] pixels = new int[WindowSize.Width * WindowSize.Height];
            var bmp = new SkiaSharp.SKBitmap(WindowSize.Width, WindowSize.Height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bmp.GetPixels(), pixels.Length);
            return new BitmapExternal { bmp = bmp, Width = bmp.Width, Height = bmp.Height, Pixels = pixels };
        }
    }

    public partial class HudDebugScreen
    {
        /// <summary>The debug keys: with Alt (the frame graph key) the graph alone on and off; without, the full screen on and off.</summary>
        internal void OnKeyDebugScreenAndGraph(KeyCombination combination)
            => (displayFullDebugInfo, displayOnlyFpsDebugInfo) = combination?.Alt == true ? (false, !displayOnlyFpsDebugInfo) : (!displayFullDebugInfo, false);
        public bool IsOpened() => displayFullDebugInfo || displayOnlyFpsDebugInfo;
        public bool ShouldReceiveRenderEvents() => IsOpened();
    }

    /// <summary>A crack decal on a block being broken.</summary>
    public partial class BlockDecal
    {
        public BlockPos pos;
        public int AnimationStage;
    }

    /// <summary>Draws the cracks of blocks being broken, one decal per block.</summary>
    public partial class SystemRenderDecals
    {
        Dictionary<int, BlockDecal> decals = new();
        int nextId;
        /// <summary>Puts a decal of the stage on the block, or moves an existing one on.</summary>
        void AddBlockBreakDecal(BlockPos pos, int stage)
        {
            foreach (BlockDecal decal in decals.Values)
                if (decal.pos.Equals(pos)) { decal.AnimationStage = stage; return; }
            decals[nextId++] = new BlockDecal { pos = pos.Copy(), AnimationStage = stage };
        }
    }

    /// <summary>Turns shapes into meshes.</summary>
    public partial class ShapeTesselator
    {
        /// <summary>A block's shape as a mesh: its cube, where no element is given.</summary>
        public void TesselateBlock(Block block, CompositeShape shape, out MeshData modeldata, ITexPositionSource texSource = null)
            => modeldata = CubeMeshUtil.GetCubeOnlyScaleXyz(0.5f, 0.5f, new Vec3f(0.5f, 0.5f, 0.5f));
    }

    public partial class ClientPlatformWindows
    {
        /// <summary>Whether the integrated server still runs.</summary>
        public bool IsServerRunning { get; set; }
    }

    /// <summary>A bitmap decoded with SkiaSharp.</summary>
    public partial class BitmapExternal : BitmapRef
    {
        public SkiaSharp.SKBitmap bmp;
    }

    /// <summary>The graphics presets the settings offer.</summary>
    public partial class GraphicsPreset
    {
        public int PresetId;
        public string Langcode;
        public static readonly List<GraphicsPreset> Presets = [new() { PresetId = 0, Langcode = "preset-custom" }];
    }

    public partial class ClientSettings
    {
        public static int CloudRenderMode { get; set; } = 1;
        public static int ParticleLevel { get; set; } = 100;
        public static int OptimizeRamMode { get; set; } = 1;
        public static int FieldOfView { get; set; } = 70;
        public static int WindowBorder { get; set; }
        public static int GraphicsPresetId { get; set; }
        public static int MaxTextureAtlasWidth { get; set; } = 8192;
        public static int MaxTextureAtlasHeight { get; set; } = 4096;
    }
}

namespace Vintagestory.Client
{
    public partial class ScreenManager
    {
        public void LoadScreen(GuiScreen screen) => CurrentScreen = screen;
    }

    /// <summary>A question with a cancel and a confirm button; the answer goes to the callback.</summary>
    public partial class GuiScreenConfirmAction : GuiScreen
    {
        public readonly string Title, Text, CancelText, ConfirmText;
        readonly Action<bool> didPressButton;
        public GuiScreenConfirmAction(string title, string text, string cancelText, string confirmText, Action<bool> didPressButton,
            ScreenManager screenManager, GuiScreen parentScreen, string dialogCode, bool goBackOnCancel = false) : base(screenManager)
        {
            (Title, Text, CancelText, ConfirmText) = (title, text, cancelText, confirmText);
            this.didPressButton = didPressButton;
        }
        public void Press(bool confirm) => didPressButton(confirm);
    }
}

namespace Vintagestory.Common
{
    /// <summary>The game's clock and the sun's colour through the day.</summary>
    public partial class GameCalendar
    {
        /// <summary>Shifts the sunset's colour along the day.</summary>
        public float SunsetMod;
        /// <summary>The sun light's colour at a point of its path (0 dawn to 1 noon).</summary>
        public VSColor getSunlightPixelRel(float relx, float rely)
        {
            byte warm = (byte)(255 * GameMath.Clamp(relx * 2, 0, 1)), cool = (byte)(255 * GameMath.Clamp(relx * 1.6f, 0, 1));
            return new VSColor { R = warm, G = (byte)((warm + cool) / 2), B = cool, A = 255 };
        }
    }
}
