/*
 * Stand-in for the game's client API (Vintagestory.API.Client): meshes and their GPU handles,
 * render stages and renderers, textures, the GUI composer with the elements the settings dialog
 * composes, and the client API interfaces.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumChunkRenderPass { Opaque, OpaqueNoCull, BlendNoCull, Transparent, Liquid, TopSoil, Meta }
    public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, ShadowFar, ShadowFarDone, ShadowNear, ShadowNearDone, AfterPostProcessing, AfterBlit, Ortho, AfterFinalComposition, Done }
    public enum EnumBlendMode { Standard, Brighten, Multiply, PremultipliedAlpha, Glow, Overlay }

    public delegate bool ActionConsumable<T>(T value);

    /// <summary>Vertex data on the CPU; the tesselators fill it and the platform uploads it.</summary>
    public partial class MeshData
    {
        public float[] xyz = [];
        public int VerticesCount, IndicesCount;
        public int[] TextureIds = [];
        public byte[] TextureIndices = [];

        /// <summary>A copy that owns its arrays, so the tesselator may reuse this one.</summary>
        public MeshData CloneUsingRecycler() => Clone();
    }

    /// <summary>A mesh uploaded to the GPU, as the platform hands it out.</summary>
    public partial class MeshRef
    {
        public MeshData Data;
        public bool Disposed;
        /// <summary>
        /// Disposing here only sets the flag, since there is no GPU buffer behind this handle; the
        /// game's mesh handles free their buffers when disposed.
        /// </summary>
        public virtual void Dispose() => Disposed = true;
    }

    public partial class MultiTextureMeshRef(MeshRef[] meshRefs, int[] textureIds)
    {
        public MeshRef[] meshRefs = meshRefs;
        public int[] textureids = textureIds;
    }

    public partial class FrameBufferRef
    {
        public int FboId, Width, Height;
        public int[] ColorTextureIds = [];
    }

    public partial class LoadedTexture
    {
        public int TextureId, Width, Height;
        public bool disposed;
    }

    public partial class TextureAtlasPosition { public int atlasTextureId; public float x1, y1, x2, y2; }

    public partial class BitmapRef : IBitmap
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int[] Pixels { get; set; } = [];
    }

    public partial class MouseEvent(int x, int y, int button = 0)
    {
        public int X = x, Y = y;
        public EnumMouseButton Button = (EnumMouseButton)button;
        public bool Handled;
    }

    public partial interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    /// <summary>A particle that writes its vertex data into the pool's buffer each frame.</summary>
    public abstract partial class ParticleBase
    {
        public ParticleBase Next;
        public float SecondsAlive, LifeLength = 1;
        public Vec3d Position = new();

        public abstract void TickFixedStep(float dt, IWorldAccessor world);
        public abstract void UpdateBuffers(MeshData buffer, Vec3d cameraPos, ref int posPosition, ref int rgbaPosition, ref int flagPosition);
    }

    public partial interface IRenderAPI
    {
        void Render2DTexture(int textureId, float x, float y, float width, float height, float z = 50, Vec4f color = null);
    }

    public partial interface ICoreClientAPI
    {
        IRenderAPI Render { get; }
    }

    public partial class CairoFont
    {
        public double FontSize = 14;
        public static CairoFont WhiteSmallishText() => new() { FontSize = 16 };
    }

    public partial class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight;
        public ElementBounds ParentBounds;

        public static ElementBounds Fixed(double x, double y, double width = 0, double height = 0)
            => new() { fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };

        public ElementBounds FixedRightOf(ElementBounds left, double spacing = 0) { fixedX = left.fixedX + left.fixedWidth + spacing; return this; }
    }

    /// <summary>An element the composer holds by its key.</summary>
    public partial class GuiElement(ElementBounds bounds) { public ElementBounds Bounds = bounds; public string Text; }

    public partial class GuiElementToggleButton(string text, Action<bool> onToggle, ElementBounds bounds) : GuiElement(bounds)
    {
        public bool On;
        public Action<bool> OnToggle = onToggle;
        public void SetValue(bool on) => On = on;
    }

    /// <summary>Builds a dialog from elements; AddIf/EndIf leave out what a false condition covers.</summary>
    public partial class GuiComposer(string key)
    {
        readonly Stack<bool> conditions = new();
        public readonly string DialogKey = key;
        public readonly Dictionary<string, GuiElement> Elements = new();
        public readonly List<GuiElement> Order = new();
        public bool Composed;

        public bool Adding => !conditions.Contains(false);

        public GuiComposer AddIf(bool condition) { conditions.Push(condition); return this; }
        public GuiComposer EndIf() { conditions.Pop(); return this; }

        public GuiComposer Add(GuiElement element, string key = null)
        {
            if (!Adding) return this;
            Order.Add(element);
            if (key != null) Elements[key] = element;
            return this;
        }

        /// <summary>Lays the dialog out, so what reads its bounds before a click finds them.</summary>
        public GuiComposer Compose() { Composed = true; Bounds?.CalcWorldBounds(); return this; }
    }

    public partial class GuiElementSlider(ActionConsumable<int> onNewValue, ElementBounds bounds) : GuiElement(bounds)
    {
        public int Value;
        public void SetValue(int value) { Value = value; onNewValue(value); }
    }

    public partial class GuiElementDropDown(string[] values, string[] names, int selected, Action<string, bool> onChanged, ElementBounds bounds) : GuiElement(bounds)
    {
        public string[] Values = values, Names = names;
        public int SelectedIndex = selected;
        public void Select(int index) { SelectedIndex = index; onChanged(Values[index], true); }
    }

    public static partial class GuiComposerHelpers
    {
        public static GuiComposer AddToggleButton(this GuiComposer composer, string text, CairoFont font, Action<bool> onToggle, ElementBounds bounds, string key = null)
            => composer.Add(new GuiElementToggleButton(text, onToggle, bounds) { Text = text }, key, bounds);

        public static GuiElementToggleButton GetToggleButton(this GuiComposer composer, string key)
            => composer.Elements.GetValueOrDefault(key) as GuiElementToggleButton;

        public static GuiComposer AddShadedDialogBG(this GuiComposer composer, ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5.0, float alpha = 0.75f)
            => composer.Add(new GuiElement(bounds), null, bounds);

        public static GuiComposer AddStaticText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null)
            => composer.Add(new GuiElement(bounds) { Text = text }, key, bounds);

        public static GuiComposer AddSlider(this GuiComposer composer, ActionConsumable<int> onNewSliderValue, ElementBounds bounds, string key = null)
            => composer.Add(new GuiElementSlider(onNewSliderValue, bounds), key, bounds);

        public static GuiComposer AddDropDown(this GuiComposer composer, string[] values, string[] names, int selectedIndex, Action<string, bool> onSelectionChanged, ElementBounds bounds, string key = null)
            => composer.Add(new GuiElementDropDown(values, names, selectedIndex, onSelectionChanged, bounds), key, bounds);
    }
}
