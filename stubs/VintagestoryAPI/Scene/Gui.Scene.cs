/* Stand-in for the game's GUI API (Vintagestory.API.Client): dialogs, the composer and the elements
 * the add-on's dialogs and settings pages compose. The composer keeps each element under its key
 * with its value, and an element runs its handler when it is set or clicked, so a dialog can be
 * driven without a screen. Text is measured with Cairo (the machine's libcairo2). */
using Cairo;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace Vintagestory.API.Client;

public enum EnumDialogArea { None, CenterMiddle, RightMiddle }
public enum ElementSizing { Fixed, Percentual, FitToChildren }
public enum EnumButtonStyle { None, Normal }
public enum EnumLinebreakBehavior { Default, AfterWord }
public enum EnumDialogType { Dialog, HUD }

public static partial class GuiStyle
{
    public const double DialogBGRadius = 1, ElementToDialogPadding = 20, DialogToScreenPadding = 10;
    public const double SubNormalFontSize = 16, SmallishFontSize = 16, SmallFontSize = 14, DetailFontSize = 13, NormalFontSize = 20;
    public static readonly double[] DialogStrongBgColor = [0.16, 0.12, 0.09, 1], ActiveButtonTextColor = [0.77, 0.69, 0.55, 1];
}

public partial class CairoFont
{
    public string Fontname = "sans-serif";
    public double[] Color = [1, 1, 1, 1];
    public double[] StrokeColor;
    public double StrokeWidth;
    public static CairoFont WhiteSmallText() => new() { FontSize = GuiStyle.SmallFontSize };
    public static CairoFont WhiteDetailText() => new() { FontSize = GuiStyle.DetailFontSize };
    public static CairoFont WhiteMediumText() => new() { FontSize = GuiStyle.NormalFontSize };
    public static CairoFont SmallButtonText() => new() { FontSize = GuiStyle.SmallFontSize };
    public CairoFont Clone() => (CairoFont)MemberwiseClone();
    public CairoFont WithColor(double[] color) { Color = color; return this; }
    public CairoFont WithFontSize(float fontSize) { FontSize = fontSize; return this; }
    public CairoFont WithStroke(double[] color, double width) { StrokeColor = color; StrokeWidth = width; return this; }
    /// <summary>Sets the context's face, size and colour to this font's, at the GUI scale.</summary>
    public void SetupContext(Context context)
    {
        context.SelectFontFace(Fontname, FontSlant.Normal, FontWeight.Normal);
        context.SetFontSize(GuiElement.scaled(FontSize));
        context.SetSourceRGBA(Color[0], Color[1], Color[2], Color[3]);
    }
    public TextExtents GetTextExtents(string text) { using var measure = Measure(); return measure.Context.TextExtents(text); }
    public FontExtents GetFontExtents() { using var measure = Measure(); return measure.Context.FontExtents; }

    sealed class Measuring(ImageSurface surface, Context context) : IDisposable
    {
        public readonly Context Context = context;
        public void Dispose() { Context.Dispose(); surface.Dispose(); }
    }
    Measuring Measure()
    {
        var surface = new ImageSurface(Format.Argb32, 1, 1);
        var context = new Context(surface);
        SetupContext(context);
        return new Measuring(surface, context);
    }
}

public partial class ElementBounds
{
    public ElementSizing verticalSizing, horizontalSizing;
    public EnumDialogArea Alignment;
    public double fixedPaddingX, fixedPaddingY, fixedOffsetX, fixedOffsetY;
    /// <summary>Position and size in screen pixels, set by CalcWorldBounds.</summary>
    public double absX, absY, OuterWidth, OuterHeight;
    public double bgDrawX, bgDrawY;
    public readonly List<ElementBounds> ChildBounds = new();
    public static ElementBounds Fill => new() { verticalSizing = ElementSizing.Percentual, horizontalSizing = ElementSizing.Percentual, fixedWidth = 1, fixedHeight = 1 };
    public ElementSizing BothSizing { set => verticalSizing = horizontalSizing = value; }
    public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
    public ElementBounds WithFixedPadding(double padding) { fixedPaddingX = fixedPaddingY = padding; return this; }
    public ElementBounds WithFixedHeight(double height) { fixedHeight = height; return this; }
    public ElementBounds WithChildren(params ElementBounds[] bounds) { foreach (var child in bounds) { child.ParentBounds = this; ChildBounds.Add(child); } return this; }
    public ElementBounds FlatCopy() => (ElementBounds)MemberwiseClone();
    public ElementBounds BelowCopy(double fixedDeltaX = 0, double fixedDeltaY = 0, double fixedDeltaWidth = 0, double fixedDeltaHeight = 0)
        => Fixed(fixedX + fixedDeltaX, fixedY + fixedHeight + fixedDeltaY, fixedWidth + fixedDeltaWidth, fixedHeight + fixedDeltaHeight);
    /// <summary>Lays this out in screen pixels inside its parent's padding, fitting children where asked and placed by its alignment.</summary>
    public void CalcWorldBounds()
    {
        ParentBounds?.CalcWorldBounds();
        double scale = RuntimeEnv.GUIScale;
        ElementBounds parent = ParentBounds ?? new ElementBounds();
        absX = parent.absX + (parent.fixedPaddingX + fixedX + fixedOffsetX) * scale;
        absY = parent.absY + (parent.fixedPaddingY + fixedY + fixedOffsetY) * scale;
        (double width, double height) = OuterSize();
        OuterWidth = width * scale;
        OuterHeight = height * scale;
        // An aligned bounds (a dialog in the window) takes the room its parent leaves, centred or to the right, then its offset.
        double roomX = parent.OuterWidth - 2 * parent.fixedPaddingX * scale - OuterWidth, roomY = parent.OuterHeight - 2 * parent.fixedPaddingY * scale - OuterHeight;
        if (Alignment != EnumDialogArea.None)
        {
            absX += (Alignment == EnumDialogArea.RightMiddle ? roomX : roomX / 2) + fixedAlignmentOffsetX * scale;
            absY += roomY / 2 + fixedAlignmentOffsetY * scale;
        }
        bgDrawX = bgDrawY = 0;
    }
    /// <summary>The size with padding, unscaled: fixed, or fitted to the children's own sizes however deep they nest.</summary>
    (double Width, double Height) OuterSize()
    {
        double width = fixedWidth, height = fixedHeight;
        if (verticalSizing == ElementSizing.FitToChildren) height = ChildBounds.Count == 0 ? 0 : ChildBounds.Max(c => c.fixedY + c.OuterSize().Height);
        if (horizontalSizing == ElementSizing.FitToChildren) width = ChildBounds.Count == 0 ? 0 : ChildBounds.Max(c => c.fixedX + c.OuterSize().Width);
        return (width + 2 * fixedPaddingX, height + 2 * fixedPaddingY);
    }
    public bool PointInside(int x, int y) => x >= absX && x < absX + OuterWidth && y >= absY && y < absY + OuterHeight;
}

public static partial class ElementStdBounds
{
    public static ElementBounds AutosizedMainDialog => new ElementBounds { BothSizing = ElementSizing.FitToChildren }.WithAlignment(EnumDialogArea.CenterMiddle);
}

/// <summary>One element of a composed dialog.</summary>
public partial class GuiElement
{
    protected ICoreClientAPI api;
    public GuiElement(ICoreClientAPI capi, ElementBounds bounds) : this(bounds) => api = capi;
    public virtual void ComposeElements(Context ctx, ImageSurface surface) { }

    /// <summary>Pixels at the GUI scale.</summary>
    public static double scaled(double value) => value * RuntimeEnv.GUIScale;
    /// <summary>Traces a rectangle with rounded corners on the context.</summary>
    public static void RoundRectangle(Context ctx, double x, double y, double width, double height, double radius)
    {
        ctx.NewPath();
        ctx.Arc(x + width - radius, y + radius, radius, -Math.PI / 2, 0);
        ctx.Arc(x + width - radius, y + height - radius, radius, 0, Math.PI / 2);
        ctx.Arc(x + radius, y + height - radius, radius, Math.PI / 2, Math.PI);
        ctx.Arc(x + radius, y + radius, radius, Math.PI, 3 * Math.PI / 2);
        ctx.ClosePath();
    }
    /// <summary>False greys an element out; its handler is not run then.</summary>
    public bool Enabled = true;
}

public partial class GuiElementSlider
{
    public int MinValue, MaxValue = 100, Step = 1;
    public string Unit = "";
    public Func<int, string> OnSliderTooltip;
    bool triggerOnlyOnMouseUp;
    public int GetValue() => Value;
    /// <summary>Sets the value and range without running the handler, as a dialog does on showing.</summary>
    public void SetValues(int currentValue, int minValue, int maxValue, int step, string unit = "")
    { Value = currentValue; MinValue = minValue; MaxValue = maxValue; Step = step; Unit = unit; }
    void TriggerOnlyOnMouseUp(bool trigger = true) => triggerOnlyOnMouseUp = trigger;
}

/// <summary>An on/off switch that runs its handler when flipped.</summary>
public partial class GuiElementSwitch(Action<bool> onToggle, ElementBounds bounds) : GuiElement(bounds)
{
    public bool On;
    public void SetValue(bool on) => On = on;
    public void Toggle() { if (!Enabled) return; On = !On; onToggle?.Invoke(On); }
}

public partial class GuiElementDropDown
{
    /// <summary>Shows the entry without running the handler, as a dialog does on showing.</summary>
    public void SetSelectedIndex(int index) => SelectedIndex = index;
}

/// <summary>A button that runs its handler when clicked.</summary>
public partial class GuiElementTextButton(string text, ActionConsumable onClick, ElementBounds bounds) : GuiElement(bounds)
{
    public bool Click() => Enabled && onClick();
}

/// <summary>Text that can be replaced after composing.</summary>
public partial class GuiElementDynamicText(ElementBounds bounds) : GuiElement(bounds)
{
    public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false) => Text = text;
}

public partial class GuiTab
{
    public string Name;
    public int DataInt;
    public bool Active;
}

/// <summary>A row of tabs; clicking one runs the handler with the tab's DataInt.</summary>
public partial class GuiElementHorizontalTabs(GuiTab[] tabs, Action<int> onTabClicked, ElementBounds bounds) : GuiElement(bounds)
{
    public GuiTab[] tabs = tabs;
    public int activeElement;
    public void SetValue(int selectedIndex) { activeElement = selectedIndex; onTabClicked(tabs[selectedIndex].DataInt); }
}

/// <summary>A tooltip shown over its bounds.</summary>
public partial class GuiElementHoverText(string text, ElementBounds bounds) : GuiElement(bounds);

public delegate bool ActionConsumable();

public partial class GuiComposer
{
    public string DialogName => DialogKey;
    /// <summary>The bounds of the composer, and the parent of what is added meanwhile.</summary>
    public ElementBounds Bounds { get; set; }
    readonly Stack<ElementBounds> parents = new();
    public ElementBounds CurParentBounds => parents.Count > 0 ? parents.Peek() : Bounds;

    internal GuiComposer Add(GuiElement element, string key, ElementBounds bounds)
    {
        if (bounds is not null && CurParentBounds is { } parent && !ReferenceEquals(bounds, parent) && !parent.ChildBounds.Contains(bounds)) parent.WithChildren(bounds);
        return Add(element, key);
    }
    public GuiComposer BeginChildElements(ElementBounds bounds) { Add(new GuiElement(bounds), null, bounds); parents.Push(bounds); return this; }
    public GuiComposer EndChildElements() { parents.Pop(); return this; }
    public GuiComposer AddStaticElement(GuiElement element, string key = null) => Add(element, key, element.Bounds);
    public GuiComposer AddDialogTitleBar(string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null)
        => Add(new GuiElementTextButton(text, () => { onClose?.Invoke(); return true; }, bounds) { Text = text }, "titlebar", bounds);
    public GuiComposer AddSwitch(Action<bool> onToggle, ElementBounds bounds, string key = null, double size = 30, double padding = 4)
        => Add(new GuiElementSwitch(onToggle, bounds), key, bounds);
    public GuiComposer AddSmallButton(string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
        => Add(new GuiElementTextButton(text, onClick, bounds) { Text = text }, key, bounds);
    public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null)
        => Add(new GuiElementDynamicText(bounds) { Text = text }, key, bounds);
    public GuiComposer AddHoverText(string text, CairoFont font, int width, ElementBounds bounds, string key = null)
        => Add(new GuiElementHoverText(text, bounds) { Text = text }, key, bounds);
    public GuiComposer AddHorizontalTabs(GuiTab[] tabs, ElementBounds bounds, Action<int> onTabClicked, CairoFont font, CairoFont selectedFont, string key = null)
        => Add(new GuiElementHorizontalTabs(tabs, onTabClicked, bounds), key, bounds);

    public T Get<T>(string key) where T : GuiElement => Elements.GetValueOrDefault(key) as T;
    public GuiElementSlider GetSlider(string key) => Get<GuiElementSlider>(key);
    public GuiElementSwitch GetSwitch(string key) => Get<GuiElementSwitch>(key);
    public GuiElementDropDown GetDropDown(string key) => Get<GuiElementDropDown>(key);
    public GuiElementTextButton GetButton(string key) => Get<GuiElementTextButton>(key);
    public GuiElementDynamicText GetDynamicText(string key) => Get<GuiElementDynamicText>(key);
    public GuiElementHorizontalTabs GetHorizontalTabs(string key) => Get<GuiElementHorizontalTabs>(key);
}

/// <summary>A dialog: one composer, opened and closed through the GUI manager's lists.</summary>
public abstract partial class GuiDialog
{
    protected ICoreClientAPI capi;
    bool opened;
    public GuiComposer SingleComposer { get; set; }
    protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; capi.Gui?.LoadedGuis?.Add(this); }
    public abstract string ToggleKeyCombinationCode { get; }
    public virtual bool PrefersUngrabbedMouse => false;
    public virtual EnumDialogType DialogType => EnumDialogType.Dialog;
    public bool IsOpened() => opened;
    public virtual bool TryOpen()
    {
        if (opened) return false;
        opened = true;
        capi.Gui?.OpenedGuis?.Add(this);
        OnGuiOpened();
        return true;
    }
    public virtual bool TryClose()
    {
        if (!opened) return false;
        opened = false;
        capi.Gui?.OpenedGuis?.Remove(this);
        OnGuiClosed();
        return true;
    }
    public virtual void OnGuiOpened() { }
    public virtual void OnGuiClosed() { }
    /// <summary>Closes the dialog and drops it from the GUI manager for good.</summary>
    public virtual void Dispose()
    {
        TryClose();
        capi.Gui?.LoadedGuis?.Remove(this);
    }
}

/// <summary>Measures and draws text lines on a Cairo context.</summary>
public partial class TextDrawUtil
{
    /// <summary>The height of the text wrapped at the width, in pixels.</summary>
    public double GetMultilineTextHeight(CairoFont font, string text, double width, EnumLinebreakBehavior linebreak = EnumLinebreakBehavior.Default)
    {
        double lineHeight = font.GetFontExtents().Height, lineWidth = 0;
        int lines = 1;
        foreach (string word in text.Split(' '))
        {
            double wordWidth = font.GetTextExtents(word + " ").XAdvance;
            if (lineWidth > 0 && lineWidth + wordWidth > width) { lines++; lineWidth = 0; }
            lineWidth += wordWidth;
        }
        return lines * lineHeight + text.Count(c => c == '\n') * lineHeight;
    }
    public void DrawTextLine(Context ctx, CairoFont font, string text, double offsetX = 0, double offsetY = 0, bool textPathMode = false)
    {
        font.SetupContext(ctx);
        ctx.MoveTo(offsetX, offsetY + ctx.FontExtents.Ascent);
        if (textPathMode) ctx.TextPath(text); else ctx.ShowText(text);
    }
}

/// <summary>Renders text into a texture.</summary>
public partial class TextTextureUtil(ICoreClientAPI capi)
{
    public LoadedTexture GenTextTexture(string text, CairoFont font, TextBackground background = null)
    {
        var extents = font.GetTextExtents(text.Length == 0 ? " " : text);
        int width = Math.Max(1, (int)Math.Ceiling(extents.XAdvance)), height = Math.Max(1, (int)Math.Ceiling(font.GetFontExtents().Height));
        using var surface = new ImageSurface(Format.Argb32, width, height);
        using (var ctx = new Context(surface)) new TextDrawUtil().DrawTextLine(ctx, font, text);
        LoadedTexture texture = new(capi);
        capi.Gui.LoadOrUpdateCairoTexture(surface, true, ref texture);
        return texture;
    }
}

public partial class TextBackground { }
