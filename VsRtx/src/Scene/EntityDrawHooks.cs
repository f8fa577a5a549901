/*
 * Each opaque frame, while the game's entity draws are skipped, this walks the loaded entities and
 * invokes by reflection the usable prefixes and postfixes that Harmony has recorded on each
 * renderer's opaque draw. HooksFor caches per renderer type what Find builds. Find reads Harmony's
 * patch info and hands prefixes, then postfixes, to Add, which orders them and maps every
 * parameter to a value source through SourceFor. Run then calls the hooks in list order for each
 * entity, carrying the run-original flag and the per-class state slots from one hook to the next.
 * The whole pass runs with Silent set and restores its earlier value afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.Client;
using static VsRtx.Engine.RtxWorldDraws;

namespace VsRtx.Scene;

/// <summary>
/// Runs, under the view, the prefixes and postfixes that mods have put on an entity renderer's opaque draw. Under the view that draw
/// is skipped, so its patches would not run otherwise.
///
/// The patches are read from Harmony's own record of them and run in the order Harmony would have put them. Each parameter is given
/// what Harmony would give it, where that can be given without the draw: the instance, the frame time, no shadow pass, the original
/// method, the run-original flag, the argument array, a shared state and the renderer's own fields. A patch that asks for anything
/// else is left out, and so are transpilers and finalisers; each of these says so once through the log.
/// </summary>
internal sealed class EntityDrawHooks : IRenderer, IDisposable
{
    private const string LogPrefix = "[vspt] ";
    /// <summary>
    /// The method looked up on every renderer type, with the signature in DrawSignature: a float
    /// frame time, then a bool shadow-pass flag. That order is why __0 maps to the frame time and
    /// __1 to the shadow pass.
    /// </summary>
    private const string DrawName = "DoRender3DOpaque";
    private const BindingFlags DrawFlags = BindingFlags.Public | BindingFlags.Instance;
    private static readonly Type[] DrawSignature = [typeof(float), typeof(bool)];
    /// <summary>
    /// One shared box for false, handed out as the shadow-pass argument, so no new box is made per
    /// call.
    /// </summary>
    private static readonly object BoxedFalse = false;

    /// <summary>Between two clearings of the hooks found per renderer type, so patches added later are picked up too.</summary>
    private const long RescanMs = 5000;

    /// <summary>After this many throws, a method is left out: a patch that throws on every entity every frame is not worth the throws.</summary>
    private const int MaxFailures = 20;

    private readonly ICoreClientAPI api;
    /// <summary>
    /// Hooks per concrete renderer type. Hooks.None is cached too, so a type with no usable
    /// patches, or one whose lookup threw, is not searched again while its entry stays.
    /// </summary>
    private readonly Dictionary<Type, Hooks> byType = [];
    /// <summary>
    /// Keys of messages already written. Each notice or warning appears at most once for the life
    /// of this object.
    /// </summary>
    private readonly HashSet<string> logged = new(StringComparer.Ordinal);
    /// <summary>
    /// Names of hooks that reached MaxFailures. Add skips any name in it when it builds a type's
    /// hooks, so a hook dropped once is never added again.
    /// </summary>
    private readonly HashSet<string> givenUp = new(StringComparer.Ordinal);
    private long scannedAt = long.MinValue;

    public EntityDrawHooks(ICoreClientAPI api)
    {
        this.api = api;
        api.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "vsrtx-entity-draw-hooks");
    }

    /// <summary>
    /// Sort key among the renderers registered for the Opaque stage.
    /// </summary>
    public double RenderOrder => 0.4;

    public int RenderRange => 0;

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        // Only when the game's own entity draws are skipped; otherwise the patches run with them.
        if (!Skip) return;

        long now = api.ElapsedMilliseconds;
        if (now - scannedAt >= RescanMs)
        {
            scannedAt = now;
            byType.Clear();
        }

        // Silent is held for the whole pass, and the finally puts back the earlier value even if
        // something other than a patch's own throw escapes the loop.
        bool wasSilent = Silent;
        Silent = true;

        try
        {
            object boxedDt = deltaTime; // boxed once rather than per entity per patch

            // Only the dictionary's values are walked. Entities that are not rendered or have no
            // client renderer are passed over.
            foreach (Entity entity in api.World.LoadedEntities.Values)
            {
                if (!entity.IsRendered) continue;
                EntityRenderer renderer = entity.Properties?.Client?.Renderer;
                if (renderer == null) continue;
                // The lookup uses the renderer's runtime type, so each subclass gets its own entry
                // and Find resolves where its draw is declared.
                Hooks hooks = HooksFor(renderer.GetType());
                if (hooks.List.Length != 0) Run(hooks, renderer, boxedDt);
            }
        }
        finally
        {
            Silent = wasSilent;
        }

        ScreenManager.FrameProfiler.Mark("vsrtx-entity-draw-hooks");
    }

    public void Dispose()
    {
        // Unregisters from the same stage it registered for in the constructor.
        api.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
    }

    private void Run(Hooks hooks, EntityRenderer renderer, object boxedDt)
    {
        // Starts true, as the draw would run. A bool prefix returning false, or a ref
        // __runOriginal written false, turns it off. After that, bool-returning prefixes are
        // skipped, while void prefixes and all postfixes still run.
        bool runOriginal = true;
        // States are cleared for every entity, so a state left by one entity's prefix never
        // reaches another entity's postfix.
        System.Array.Clear(hooks.States);

        foreach (Hook hook in hooks.List)
        {
            if (hook.Failures >= MaxFailures) continue;
            if (hook.Prefix && hook.ReturnsBool && !runOriginal) continue;

            // The hook owns this array and reuses it for every call, so it is refilled for each
            // entity. Invoke writes ref parameters back into it, which the loop after the call
            // reads.
            object[] args = hook.Args;
            // Each slot is filled by the parameter's Source. For example, a postfix (float dt, ref
            // bool __runOriginal) gets boxedDt and the current flag boxed. A Field source reads
            // the renderer's field on every call. An ArgsArray source is a new array each time, so
            // writes into it go nowhere.
            for (int i = 0; i < args.Length; i++) args[i] = hook.Sources[i].Kind switch
            {
                SourceKind.Instance => renderer,
                SourceKind.Dt => boxedDt,
                SourceKind.ShadowPass => BoxedFalse, // there is no shadow pass in the view
                SourceKind.OriginalMethod => hooks.Original,
                SourceKind.RunOriginal => runOriginal,
                SourceKind.ArgsArray => new object[] { boxedDt, BoxedFalse },
                SourceKind.State => hooks.States[hook.StateSlot],
                SourceKind.Field => hook.Sources[i].Field.GetValue(renderer),
                _ => null,
            };

            object? result;
            try
            {
                // Every accepted patch is static, so the target is null.
                result = hook.Method.Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                // Only a throw from inside the patch is caught. It counts toward MaxFailures and
                // is logged once per hook. At the limit the name goes into givenUp, and the check
                // at the top of the loop skips the hook from then on.
                hook.Failures++;
                if (logged.Add("threw:" + hook.Name))
                    api.Logger.Warning(LogPrefix + hook.Name + " threw under the view: " + (ex.InnerException ?? ex));
                if (hook.Failures == MaxFailures && givenUp.Add(hook.Name))
                    api.Logger.Warning(string.Create(CultureInfo.InvariantCulture,
                        $"{LogPrefix}{hook.Name} threw {MaxFailures} times under the view and is left out from now on"));
                continue;
            }

            // What it handed back: the state, a written run-original flag and written fields go back, and a prefix's bool says
            // whether the original would still run.
            for (int i = 0; i < args.Length; i++)
            {
                Source source = hook.Sources[i];
                // The state is taken back whether or not the parameter was declared ref, so a
                // value a prefix left reaches the postfix of its class.
                if (source.Kind == SourceKind.State) hooks.States[hook.StateSlot] = args[i];
                else if (source.Kind == SourceKind.RunOriginal && source.ByRef) runOriginal = (bool)args[i];
                else if (source.Kind == SourceKind.Field && source.ByRef) source.Field.SetValue(renderer, args[i]);
            }
            // For example, a prefix returning false sets runOriginal to false. Later bool prefixes
            // are then skipped, and any __runOriginal parameter sees false.
            if (hook.Prefix && result is bool proceed) runOriginal = proceed;
        }
    }

    private Hooks HooksFor(Type rendererType)
    {
        // Failed lookups are cached as Hooks.None as well, so a type that could not be read is
        // logged once and not retried while it stays cached.
        if (byType.TryGetValue(rendererType, out Hooks hooks)) return hooks;
        hooks = Hooks.None;
        try
        {
            hooks = Find(rendererType);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log("find:" + rendererType.FullName,
                $"{LogPrefix}Could not read the patches on {rendererType.FullName}.{DrawName}, so none of them run under the view: {ex}");
        }
        byType[rendererType] = hooks;
        return hooks;
    }

    private Hooks Find(Type rendererType)
    {
        // Only a public instance DoRender3DOpaque(float, bool) qualifies. A type without one gets
        // Hooks.None.
        MethodInfo draw = rendererType.GetMethod(DrawName, DrawFlags, null, DrawSignature, null);
        Type declaring = draw?.DeclaringType;
        if (declaring == null) return Hooks.None;
        // The patches are recorded on the method as its declaring type has it
        if (declaring != rendererType) draw = declaring.GetMethod(DrawName, DrawFlags, null, DrawSignature, null) ?? draw;

        // GetPatchInfo gives null for a method Harmony never patched. A method with only
        // transpilers or finalisers also ends here, without the notice about them.
        Patches info = Harmony.GetPatchInfo(draw);
        if (info == null || (info.Prefixes.Count == 0 && info.Postfixes.Count == 0)) return Hooks.None;

        List<Hook> list = [];
        Dictionary<Type, int> stateSlots = [];
        // The draw's own parameter names, so a patch can ask for an argument by name. An unnamed
        // parameter becomes an empty string.
        string[] originalNames = draw.GetParameters().Select(p => p.Name ?? "").ToArray();
        // Prefixes are added before postfixes, so Run's single pass plays them in the order they
        // would run around the skipped draw.
        Add(list, stateSlots, draw, info.Prefixes, true, originalNames);
        Add(list, stateSlots, draw, info.Postfixes, false, originalNames);

        string where = declaring.FullName + "." + DrawName;
        if (info.Transpilers.Count > 0 || info.Finalizers.Count > 0)
            Log("rest:" + where, $"{LogPrefix}{where} also has {info.Transpilers.Count} transpiler(s) and {info.Finalizers.Count} finaliser(s), which change the draw itself and do not run under the view");

        Log("run:" + where, $"{LogPrefix}Under the view, mods' patches on {where} run without the draw: {(list.Count == 0 ? "none usable" : string.Join(", ", list.Select(h => h.Name)))}");

        // The States array gets one entry per patch class that asked for __state. An empty list
        // gives the shared None.
        return list.Count == 0 ? Hooks.None : new Hooks(draw, [.. list], new object[stateSlots.Count]);
    }

    private void Add(List<Hook> list, Dictionary<Type, int> stateSlots, MethodInfo draw, ReadOnlyCollection<Patch> patches, bool prefix, string[] originalNames)
    {
        if (patches.Count == 0) return;

        // Owner IDs by patch method, used only in names. If one method is recorded more than once,
        // its first owner is used.
        Dictionary<MethodInfo, string> owners = patches.GroupBy(p => p.PatchMethod).ToDictionary(g => g.Key, g => g.First().owner);
        // GetSortedPatchMethods orders the patches by Harmony's priority and before/after rules.
        foreach (MethodInfo method in PatchProcessor.GetSortedPatchMethods(draw, [.. patches]))
        {
            // The name is the key for givenUp, for the failure counts' warnings and for skip
            // notices. It looks like "prefix Ns.Type.Method (owner)", with "?" when no owner is
            // known.
            string name = $"{(prefix ? "prefix" : "postfix")} {method.DeclaringType?.FullName}.{method.Name} ({owners.GetValueOrDefault(method, "?")})";
            bool returnsBool = method.ReturnType == typeof(bool);

            if (givenUp.Contains(name)) continue;
            // Accepted shapes are a static void prefix or postfix, or a static bool prefix.
            // Instance methods, bool postfixes and any other return type are left out.
            if (!method.IsStatic || (method.ReturnType != typeof(void) && !(prefix && returnsBool)))
            {
                Log("skip:" + name, $"{LogPrefix}{name} is not a plain static prefix or postfix, so it does not run under the view");
                continue;
            }

            ParameterInfo[] parameters = method.GetParameters();
            Source[] sources = new Source[parameters.Length];
            string missing = null;
            // Stops at the first parameter that cannot be given; only that name is logged.
            for (int i = 0; i < parameters.Length && missing == null; i++)
            {
                sources[i] = SourceFor(parameters[i], originalNames, draw.DeclaringType);
                if (sources[i].Kind == SourceKind.Unknown) missing = parameters[i].Name;
            }
            if (missing != null)
            {
                Log("skip:" + name, $"{LogPrefix}{name} asks for '{missing}', which cannot be given without the draw, so it does not run under the view");
                continue;
            }

            // A hook that asks for no state keeps slot 0, which Run never reads or writes for it.
            int slot = 0;
            // The patches of one class share one state slot, so a prefix's state reaches the postfix beside it.
            if (sources.Any(s => s.Kind == SourceKind.State))
            {
                Type owner = method.DeclaringType;
                // Slots are numbered in the order their classes are first seen, across prefixes
                // and postfixes both. This makes stateSlots.Count, once both lists are added, the
                // size of the States array.
                if (owner != null && !stateSlots.TryGetValue(owner, out slot)) stateSlots[owner] = slot = stateSlots.Count;
            }

            list.Add(new Hook(method, name, prefix, returnsBool, sources, slot));
        }
    }

    /// <summary>
    /// What a patch's parameter is to be given, by the name Harmony matches parameters up by: Harmony's special names, the draw's
    /// arguments by index or by name, and the patched type's fields.
    /// </summary>
    private static Source SourceFor(ParameterInfo parameter, string[] originalNames, Type declaring)
    {
        string name = parameter.Name ?? "";
        bool byRef = parameter.ParameterType.IsByRef; // a patch that writes its own value back is given a ref parameter
        // Harmony's special names are checked before the ___ field form and the draw's own
        // parameter names.
        switch (name)
        {
            case "__instance": return new Source(SourceKind.Instance, byRef);
            case "__originalMethod": return new Source(SourceKind.OriginalMethod, byRef);
            case "__runOriginal": return new Source(SourceKind.RunOriginal, byRef);
            case "__args": return new Source(SourceKind.ArgsArray, byRef);
            case "__state": return new Source(SourceKind.State, byRef);
            case "__0": return new Source(SourceKind.Dt, byRef);
            case "__1": return new Source(SourceKind.ShadowPass, byRef);
        }
        // The field is looked up with AccessTools.Field on the draw's declaring type. When no such
        // field exists, the parameter becomes Unknown and the whole patch is left out.
        if (name.StartsWith("___", StringComparison.Ordinal))
            return AccessTools.Field(declaring, name[3..]) is { } field
                ? new Source(SourceKind.Field, byRef, field)
                : new Source(SourceKind.Unknown, byRef); // Harmony's ___field refers to the fields of the patched method's own type
        // A plain name matching the draw's first parameter gets the frame time, and one matching
        // the second gets false. Any other name cannot be given.
        switch (System.Array.IndexOf(originalNames, name))
        {
            case 0: return new Source(SourceKind.Dt, byRef);
            case 1: return new Source(SourceKind.ShadowPass, byRef);
            default: return new Source(SourceKind.Unknown, byRef);
        }
    }

    private void Log(string key, string message)
    {
        // Logged at notification level, once per key.
        if (logged.Add(key)) api.Logger.Notification(message);
    }

    /// <summary>
    /// Unknown marks a parameter that cannot be filled. A patch with such a parameter is never
    /// added.
    /// </summary>
    private enum SourceKind { Unknown, Instance, Dt, ShadowPass, OriginalMethod, RunOriginal, ArgsArray, State, Field }

    /// <summary>ByRef is for what a patch is handed to write back into: a ref that comes back changed changes the thing behind it.</summary>
    private readonly record struct Source(SourceKind Kind, bool ByRef, FieldInfo Field = null);

    /// <summary>
    /// Failures and Args change at run time and last only as long as the Hooks entry holding this
    /// hook is cached.
    /// </summary>
    private sealed class Hook(MethodInfo method, string name, bool prefix, bool returnsBool, Source[] sources, int stateSlot)
    {
        public MethodInfo Method { get; } = method;
        public string Name { get; } = name;
        public bool Prefix { get; } = prefix;
        public bool ReturnsBool { get; } = returnsBool;
        public Source[] Sources { get; } = sources;
        public int StateSlot { get; } = stateSlot;
        public int Failures { get; set; }
        public object[] Args { get; } = new object[sources.Length];
    }

    /// <summary>
    /// Original is the draw's MethodInfo, handed out as __originalMethod. States holds one object
    /// per patch class that uses __state.
    /// </summary>
    private sealed class Hooks(MethodInfo original, Hook[] list, object[] states)
    {
        public static readonly Hooks None = new(null, System.Array.Empty<Hook>(), System.Array.Empty<object>());
        public MethodInfo Original { get; } = original;
        public Hook[] List { get; } = list;
        public object[] States { get; } = states;
    }
}
