/*
 * Rewrites the game's client assembly in memory with Mono.Cecil so that an add-on's static hook
 * methods run at chosen points in the game's methods. Members runs first: it adds fields and
 * widens the access of members that the hooks and the later edits reach. Sites then edits each
 * method in turn and returns the number of edits. Each edit finds an anchor instruction with Find
 * and the Calls, Loads and Stores predicates, checks the IL around it and throws PatchException
 * when that shape differs, splices in instructions with Before, After or AtEntry, and passes the
 * method to Finish. Several sites look up fields that only Members adds, such as rtxCenterTicket,
 * rtxShareMeshes and rButtonBounds, so Members has to run before Sites.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using System;
using System.Collections.Generic;
using System.Linq;
using static Mono.Cecil.Cil.Instruction;
using static Mono.Cecil.Cil.OpCodes;
using static VsRtx.Patcher.ModulePatcher;

namespace VsRtx.Patcher;

/// <summary>Patches Vintage Story's client so VS-RTX can hook into it</summary>
static class Patch
{
    const string NoObf = "Vintagestory.Client.NoObf.";

    const string Client = "Vintagestory.Client.";
    const string Common = "Vintagestory.Common.";

    const string Hooks = "VsRtx.Engine.";

    /// <summary>
    /// Full name of the settings dialog type, which the input, screen, settings and window-mode
    /// sites all edit.
    /// </summary>
    const string SettingsType = "Vintagestory.Client.NoObf.GuiCompositeSettings";
    /// <summary>
    /// Class holding the screen hooks that il.Hook resolves for the menu, settings, mouse-options
    /// and window-mode edits.
    /// </summary>
    const string ScreenHooks = "VsRtx.Engine.RtxScreenSites";

    const string Server = "Vintagestory.Server.";
    /// <summary>
    /// Class holding the hooks the shader sites call, including the Location lookup and each
    /// setter's Helper.
    /// </summary>
    const string SiteHooks = "VsRtx.Engine.RtxShaderSites";

    /// <summary>Adds the members the hooks need to the game's types</summary>
    public static void Members(ModulePatcher il)
    {
        // Each step adds fields or changes access. AddField throws on a field that is already
        // present, so running Members a second time on the same module fails at its first added
        // field.
        ChunkMembers(il);
        ShaderMembers(il);
        PlatformMembers(il);
        ScreenMembers(il);
        WindowMembers(il);
    }

    /// <summary>Edits every site, returning how many edits were made</summary>
    public static int Sites(ModulePatcher il)
    {
        // The + operands run left to right, and some later groups depend on earlier ones.
        // WindowSites finds the MouseDelta call that InputSites inserts into UpdateMousePosition,
        // so InputSites has to come before it. WindowSites also edits Window_Resize and
        // ClientPlatformWindows.Start again, after PlatformSites has already edited them.
        return ChunkSites(il) + ShaderSites(il) + PlatformSites(il) + ScreenSites(il) + InputSites(il) + WindowSites(il);
    }

    /// <summary>Chunk members the game does not expose</summary>
    static void ChunkMembers(ModulePatcher il)
    {
        // Per-chunk state for the hooks. All of these fields are internal, the AddField default.
        var chunk = il.Type("Vintagestory.Client.NoObf.ClientChunk");
        AddField(il, chunk, "rtxOriginX", il.Module.TypeSystem.Int32);
        AddField(il, chunk, "rtxOriginY", il.Module.TypeSystem.Int32);
        AddField(il, chunk, "rtxOriginZ", il.Module.TypeSystem.Int32);
        AddField(il, chunk, "rtxDimension", il.Module.TypeSystem.Int32);
        AddField(il, chunk, "rtxInScene", il.Module.TypeSystem.Boolean);

        // Each ticket is a long that the chunk sites pass by address to RtxSeams.DropStaged, and
        // that MergeIfEqual copies from the other chunk. rtxDrawCount carries the draw count that
        // TesselateChunk records for that chunk.
        var tesselated = il.Type("Vintagestory.Client.NoObf.TesselatedChunk");
        AddField(il, tesselated, "rtxCenterTicket", il.Module.TypeSystem.Int64);
        AddField(il, tesselated, "rtxEdgeTicket", il.Module.TypeSystem.Int64);
        AddField(il, tesselated, "rtxDrawCount", il.Module.TypeSystem.Int32);
        // TesselateChunk sets this flag before tesselating. populateTesselatedChunkPart reads it
        // to choose between sharing a mesh and cloning it.
        AddField(il, il.Type("Vintagestory.Client.NoObf.ChunkTesselator"), "rtxShareMeshes", il.Module.TypeSystem.Boolean);

        var main = il.Type("Vintagestory.Client.NoObf.ClientMain");
        // QueueSites fills both fields in the ClientMain constructor: a fresh object and a new
        // set. The set's type is copied from dirtyChunksPriority, so it can be built with the same
        // constructor.
        AddField(il, main, "dirtyChunksUrgentLock", il.Module.TypeSystem.Object);
        AddField(il, main, "dirtyChunksUrgent", il.Field("Vintagestory.Client.NoObf.ClientMain", "dirtyChunksPriority").FieldType);

        // Public, so that code outside the assembly can read the chunk's draw count. The queue
        // sites also read this field.
        SetVisibility(il.Field("Vintagestory.Client.NoObf.ClientChunk", "quantityDrawn"), true);

        var highlight = il.Type("Vintagestory.Client.NoObf.BlockHighlight");
        // The positions field takes the array form of the element type of origin, matching the
        // BlockPos[] argument of TesselateModel.
        var positions = il.Field("Vintagestory.Client.NoObf.BlockHighlight", "origin").FieldType.MakeArrayType();
        // Public fields that EngineSites fills from TesselateModel's position and colour arguments
        // each time a highlight is tesselated.
        AddField(il, highlight, "rtxPositions", positions, FieldAttributes.Public);
        AddField(il, highlight, "rtxColors", il.Module.TypeSystem.Int32.MakeArrayType(), FieldAttributes.Public);
        SetVisibility(il.Field("Vintagestory.Client.NoObf.BlockHighlight", "defaultColor"), true);
        SetVisibility(il.Field("Vintagestory.Client.NoObf.SystemHighlightBlocks", "highlightsByslotId"), true);

        // SetVisibility with false means internal, not private.
        foreach (var field in new[] { "masterPool", "game" })
            SetVisibility(il.Field("Vintagestory.Client.NoObf.ChunkRenderer", field), false);

        // Looked up by its full parameter list. The lookup fails if the method's signature differs
        // from the one given here.
        SetVisibility(il.Method("Vintagestory.Client.NoObf.ChunkRenderer", "AddPoolsForAtlasAndPass", "int", "EnumChunkRenderPass", "int", "int", "int"), false);

        var quads = il.Type("Vintagestory.Client.NoObf.ParticlePoolQuads");
        // Per-pool float array. The particle sites pass it to the EnsureMoved and RecordStep
        // hooks.
        AddField(il, quads, "rtxMoved", il.Module.TypeSystem.Single.MakeArrayType());
        foreach (var field in new[] { "poolSize", "partPhysics", "ModelType" })
            SetVisibility(il.Field("Vintagestory.Client.NoObf.ParticlePoolQuads", field), false);

        foreach (var field in new[] { "accumTextureId", "revealTextureId" })
            SetVisibility(il.Field("Vintagestory.Client.NoObf.SystemRenderOITLayers", field), false);

        // Made internal. EngineSites also puts a Defer guard at the entry of this same method.
        SetVisibility(il.Method("Vintagestory.Client.NoObf.SystemUnloadChunks", "HandleChunkUnload", "Packet_Server"), false);
        SetVisibility(il.Field("Vintagestory.Client.NoObf.TextureAtlasManager", "textureNamesDict"), true);
    }

    /// <summary>The chunk sites</summary>
    static int ChunkSites(ModulePatcher il)
    {
        var edits = 0;
        // A static bool the hooks own. While it is set, the world draws below return early or skip
        // their passes.
        var skip = il.HookField("VsRtx.Engine.RtxWorldDraws", "Skip");

        var dispose = il.Method("Vintagestory.Client.NoObf.ClientChunk", "RemoveDataPoolLocations", "ChunkRenderer");
        // Runs before any of the method's own code, passing the chunk as the hook's only argument.
        AtEntry(
            dispose,
            Create(Ldarg_0),
            Create(Call, il.Hook("VsRtx.Engine.RtxSeams", "RaiseChunkRemoved")));
        Finish(dispose);
        edits++;

        var merge = il.Method("Vintagestory.Client.NoObf.TesselatedChunk", "MergeIfEqual", "TesselatedChunk");
        var drop = il.Hook("VsRtx.Engine.RtxSeams", "DropStaged");
        // Repeated for both mesh parts, so each ticket stays with the part it belongs to when one
        // tesselated chunk takes over another's parts.
        foreach (var (parts, ticket) in new[] { ("centerParts", "rtxCenterTicket"), ("edgeParts", "rtxEdgeTicket") })
        {
            var field = il.Field("Vintagestory.Client.NoObf.TesselatedChunk", ticket);
            var after = Find(
                merge,
                i => i.OpCode == Stfld && i.Operand is FieldReference f && f.Name == parts && i.Previous.OpCode == Ldfld,
                description: $"store of {parts} from the other chunk") [0];

            // Right after the part is taken over, this chunk's own ticket goes by address to
            // DropStaged. Then this.ticket = other.ticket, so the ticket moves along with the
            // part.
            After(
                merge,
                after,
                Create(Ldarg_0),
                Create(Ldflda, field),
                Create(Call, drop),
                Create(Ldarg_0),
                Create(Ldarg_1),
                Create(Ldfld, field),
                Create(Stfld, field));
        }

        Finish(merge);
        edits++;

        var unusedDispose = il.Method("Vintagestory.Client.NoObf.TesselatedChunk", "UnusedDispose");
        // Only the first ret gets the two drops. Both tickets go by address to DropStaged, as in
        // MergeIfEqual.
        var firstReturn = Find(unusedDispose, i => i.OpCode == Ret, description: "return") [0];
        Before(
            unusedDispose,
            firstReturn,
            Create(Ldarg_0),
            Create(Ldflda, il.Field("Vintagestory.Client.NoObf.TesselatedChunk", "rtxCenterTicket")),
            Create(Call, drop),
            Create(Ldarg_0),
            Create(Ldflda, il.Field("Vintagestory.Client.NoObf.TesselatedChunk", "rtxEdgeTicket")),
            Create(Call, drop));
        Finish(unusedDispose);
        edits++;

        // Both methods return straight away while Skip is set. Their float parameter is the frame
        // time.
        foreach (var method in new[] { "OnRenderBefore", "OnRenderShadow" })
        {
            var render = il.Method("Vintagestory.Client.NoObf.SystemRenderTerrain", method, "float");
            ReturnWhen(render, skip);
            Finish(render);
            edits++;
        }

        var opaque = il.Method("Vintagestory.Client.NoObf.SystemRenderTerrain", "OnRenderOpaque", "float");
        // The skipped span runs from the statement that calls OnBeforeRenderOpaque through the
        // ChunkRenderer.RenderOpaque call, so the setup before the lighting call still runs when
        // Skip is set.
        var lighting = Find(opaque, Calls("OnBeforeRenderOpaque")) [0];
        var renderOpaque = Find(opaque, Calls("RenderOpaque", "ChunkRenderer")) [0];
        SkipWhen(opaque, skip, StatementStart(lighting), renderOpaque);
        Finish(opaque);
        edits++;

        // Each OIT pass skips only its own ChunkRenderer call statement, leaving the rest of the
        // method in place.
        foreach (var (method, pass) in new[] { ("OnRenderOIT", "RenderOIT"), ("OnRenderAfterOIT", "RenderAfterOIT") })
        {
            var render = il.Method("Vintagestory.Client.NoObf.SystemRenderTerrain", method, "float");
            var oit = Find(render, Calls(pass, "ChunkRenderer")) [0];
            SkipWhen(render, skip, StatementStart(oit), oit);
            Finish(render);
            edits++;
        }

        // The engine, queue and server chunk-thread edits also count towards the chunk total.
        return edits + EngineSites(il) + QueueSites(il) + ChunkThreadSites(il);
    }

    /// <summary>Chunk sites the engine owns: block highlights, chunk uploads, tesselation, particle pools, view distance, unloads</summary>
    static int EngineSites(ModulePatcher il)
    {
        var edits = 0;
        var skip = il.HookField("VsRtx.Engine.RtxWorldDraws", "Skip");
        // Second static flag. Together with Skip, it decides whether AddTesselatedChunk hands its
        // chunk to the hook instead of uploading it to the pools.
        var uploads = il.HookField("VsRtx.Engine.RtxWorldDraws", "SkipChunkUploads");

        var highlight = il.Method("Vintagestory.Client.NoObf.BlockHighlight", "TesselateModel", "ClientMain", "BlockPos[]", "int[]");
        // Stores argument 2 (BlockPos[]) and argument 3 (int[]) on the highlight before the method
        // tesselates, so the hooks can read the latest positions and colours. Argument 1 is the
        // ClientMain.
        AtEntry(
            highlight,
            Create(Ldarg_0),
            Create(Ldarg_2),
            Create(Stfld, il.Field("Vintagestory.Client.NoObf.BlockHighlight", "rtxPositions")),
            Create(Ldarg_0),
            Create(Ldarg_3),
            Create(Stfld, il.Field("Vintagestory.Client.NoObf.BlockHighlight", "rtxColors")));
        Finish(highlight);
        edits++;

        var ctor = il.Method("Vintagestory.Client.NoObf.ChunkRenderer", ".ctor", "int[]", "ClientMain");
        // Placed after the ReloadShader subscription, so RegisterDropPools receives a renderer
        // whose constructor has got at least that far.
        var followed = Find(ctor, Calls("add_ReloadShader")) [0];
        After(ctor, followed, Create(Ldarg_0), Create(Call, il.Hook("VsRtx.Engine.RtxChunkSites", "RegisterDropPools")));
        Finish(ctor);
        edits += 2;

        var add = il.Method("Vintagestory.Client.NoObf.ChunkRenderer", "AddTesselatedChunk", "TesselatedChunk", "ClientChunk");
        var centerUpload = Find(add, Calls("AddCenterToPools", "TesselatedChunk")) [0];
        var edgeUpload = Find(add, Calls("AddEdgeToPools", "TesselatedChunk")) [0];
        var centerUploadStart = StatementStart(centerUpload);
        // Two instructions after the AddEdgeToPools call. ChunkUploaded is stamped in front of it,
        // so both the vanilla path and the recycle path run into that call.
        var afterUploads = edgeUpload.Next.Next ?? throw new PatchException("Nothing after the uploads in AddTesselatedChunk.");

        var stamp = Create(Call, il.Hook("VsRtx.Engine.RtxChunkSites", "ChunkUploaded"));
        Before(add, afterUploads, stamp);
        // Before the centre upload, OfferChunk always gets the tesselated chunk, locals 0 and 1
        // and the client chunk. If SkipChunkUploads and Skip are both set, RecycleChunk(renderer,
        // tesselated, chunk) runs and control jumps to the stamp, bypassing both pool uploads.
        // Example: uploads true and Skip false leads to the vanilla uploads. Uploads true and Skip
        // true leads to RecycleChunk, then ChunkUploaded.
        Before(
            add,
            centerUploadStart,
            Create(Ldarg_1),
            Create(Ldloc, add.Body.Variables[0]),
            Create(Ldloc, add.Body.Variables[1]),
            Create(Ldarg_2),
            Create(Call, il.Hook("VsRtx.Engine.RtxChunkSites", "OfferChunk")),
            Create(Ldsfld, uploads),
            Create(Brfalse, centerUploadStart),
            Create(Ldsfld, skip),
            Create(Brfalse, centerUploadStart),
            Create(Ldarg_0),
            Create(Ldarg_1),
            Create(Ldarg_2),
            Create(Call, il.Hook("VsRtx.Engine.RtxChunkSites", "RecycleChunk")),
            Create(Br, stamp));
        Finish(add);
        edits += 2;

        var task = il.Method("Vintagestory.Client.NoObf.ChunkTesselatorManager", "TesselateChunk", "int", "int", "int", "bool", "bool", "bool&");
        // The local loaded two instructions before the VerticesCount store holds the tesselated
        // chunk. The same offset gives the chunk whose queuedForUpload is stored. Each cast
        // fails if the instruction at that offset has another kind of operand.
        var verticesCountStore = Find(task, Stores("VerticesCount")) [0];
        var tessChunkLocal = (VariableDefinition) verticesCountStore.Previous.Previous.Operand;
        var clientChunkLocal = (VariableDefinition) Find(task, Stores("queuedForUpload")) [0].Previous.Previous.Operand;
        // Single throws unless the method has exactly one catch handler. Its try start marks where
        // tesselation begins.
        var catchHandler = task.Body.ExceptionHandlers.Single(h => h.HandlerType == ExceptionHandlerType.Catch);

        var tesselateStart = new VariableDefinition(il.Module.TypeSystem.Int64);
        var drawn = new VariableDefinition(il.Module.TypeSystem.Int32);
        var share = new VariableDefinition(il.Module.TypeSystem.Boolean);
        task.Body.Variables.Add(tesselateStart);
        task.Body.Variables.Add(drawn);
        task.Body.Variables.Add(share);
        // The local that the TerrainChunkTesselator load is stored into. Its rtxShareMeshes field
        // gets this task's sharing choice.
        var tesselatorLocal = (VariableDefinition) Find(task, Loads("TerrainChunkTesselator")) [0].Next.Operand;
        var packUnpackLoad = Find(task, Loads("packUnpackLock")) [0];
        // Resets drawn to zero ahead of the instruction before the first packUnpackLock load. If
        // the second quantityDrawn increment never runs, the count recorded for the chunk stays 0.
        Before(task, packUnpackLoad.Previous, Create(Ldc_I4_0), Create(Stloc, drawn));
        // Only the second of the two increments refreshes drawn, reading quantityDrawn back from
        // the chunk after the store.
        var secondDrawnIncrement = Find(task, Stores("quantityDrawn"), count: 2, description: "the two increments of quantityDrawn") [1];
        After(task, secondDrawnIncrement, Create(Ldloc, clientChunkLocal), Create(Ldfld, il.Field("Vintagestory.Client.NoObf.ClientChunk", "quantityDrawn")), Create(Stloc, drawn));

        var tesselated = Find(
            task,
            i => i.OpCode == Newobj && i.Operand is MethodReference { DeclaringType: { Name: "TesselatedChunk" } },
            description: "new TesselatedChunk") [0];
        // Dup keeps the new TesselatedChunk on the stack for the game's own code, while the copy
        // receives the draw count in rtxDrawCount.
        After(
            task,
            tesselated,
            Create(Dup),
            Create(Ldloc, drawn),
            Create(Stfld, il.Field("Vintagestory.Client.NoObf.TesselatedChunk", "rtxDrawCount")));

        // Inserted after the instruction before the try start, not before the try start itself.
        // The handler's TryStart still points at its original instruction, so this code runs
        // outside the protected region. The sharing flag goes both into a local and into the
        // tesselator's field.
        After(
            task,
            catchHandler.TryStart.Previous,
            Create(Call, il.Hook("VsRtx.Engine.RtxChunkSites", "TesselateStart")),
            Create(Stloc, tesselateStart),
            Create(Ldloc, tesselatorLocal),
            Create(Call, il.Hook("VsRtx.Engine.RtxSeams", "get_CanShareChunkMeshes")),
            Create(Dup),
            Create(Stloc, share),
            Create(Stfld, il.Field("Vintagestory.Client.NoObf.ChunkTesselator", "rtxShareMeshes")));

        // Once VerticesCount is stored, StageChunk receives the tesselated chunk, the chunk, the
        // timestamp from TesselateStart, the draw count and the sharing flag.
        After(
            task,
            verticesCountStore,
            Create(Ldloc, tessChunkLocal),
            Create(Ldloc, clientChunkLocal),
            Create(Ldloc, tesselateStart),
            Create(Ldloc, drawn),
            Create(Ldloc, share),
            Create(Call, il.Hook("VsRtx.Engine.RtxChunkSites", "StageChunk")));
        Finish(task);
        edits++;

        var step = il.Method("Vintagestory.Client.NoObf.ParticlePoolQuads", "OnNewFrame", "float", "Vec3d");
        // The Starg of dt marks the point after the game speed has been applied. EnsureMoved(this)
        // runs there, before any particle is stepped.
        var timed = Find(
            step,
            i => i.OpCode == Starg && i.Operand is ParameterDefinition { Name: "dt" },
            description: "dt *= currentGamespeed") [0];

        After(step, timed, Create(Ldarg_0), Create(Call, il.Hook("VsRtx.Engine.RtxChunkSites", "EnsureMoved")));
        var stepped = Find(step, Calls("UpdateBuffers", "ParticleBase")) [0];
        // The local pushed three instructions before the UpdateBuffers call. The statement start
        // of that call must be a load of a local, which becomes the third RecordStep argument.
        var posPosition = (VariableDefinition) stepped.Previous.Previous.Previous.Operand;
        var updateBuffersStart = StatementStart(stepped);
        // RecordStep receives the pool's rtxMoved array, the posPosition local and the local that
        // starts the UpdateBuffers statement, before that statement runs.
        Before(
            step,
            updateBuffersStart,
            Create(Ldarg_0),
            Create(Ldfld, il.Field("Vintagestory.Client.NoObf.ParticlePoolQuads", "rtxMoved")),
            Create(Ldloc, posPosition),
            Create(Ldloc, (VariableDefinition) updateBuffersStart.Operand),
            Create(Call, il.Hook("VsRtx.Engine.RtxChunkSites", "RecordStep")));

        var update = Find(step, Calls("UpdateMesh", "ClientPlatformAbstract")) [0];
        // After the mesh update, TapPool receives the pool, its updateBuffer, argument 2 (the
        // Vec3d) and argument 1 (dt), in that order.
        After(
            step,
            update,
            Create(Ldarg_0),
            Create(Ldarg_0),
            Create(Ldfld, il.Field("Vintagestory.Client.NoObf.ParticlePoolQuads", "updateBuffer")),
            Create(Ldarg_2),
            Create(Ldarg_1),
            Create(Call, il.Hook("VsRtx.Engine.RtxChunkSites", "TapPool")));
        Finish(step);
        edits += 3;

        var offThread = il.Method("Vintagestory.Client.NoObf.ParticlePoolQuads", "ProcessParticlesFromOffThread", "float", "Vec3d");
        var applied = Find(offThread, Calls("UpdateMesh", "ClientPlatformAbstract")) [0];
        var buffer = (VariableDefinition) applied.Previous.Operand;
        // The fixed offsets below depend on this exact shape: a Ldfld four instructions back, an
        // Ldelem_Ref and then the Stloc into the buffer local.
        var bufferStore = Find(
            offThread,
            i => i.OpCode == Stloc && ReferenceEquals(i.Operand, buffer) && i.Previous.OpCode == Ldelem_Ref && i.Previous.Previous.Previous.Previous.OpCode == Ldfld,
            description: "buffer = updateBuffers[readPosition]") [0];

        // updateTime is the local six instructions before the buffer store, and velocities is the
        // one six after it. A different layout gives a wrong local or a failed cast.
        var updateTime = (VariableDefinition) bufferStore.Previous.Previous.Previous.Previous.Previous.Previous.Operand;
        var velocities = (VariableDefinition) bufferStore.Next.Next.Next.Next.Next.Next.Operand;
        // After the off-thread mesh update, TapOffThread receives the pool, the buffer just
        // applied, the Vec3d argument, the velocities and the update time.
        After(
            offThread,
            applied,
            Create(Ldarg_0),
            Create(Ldloc, buffer),
            Create(Ldarg_2),
            Create(Ldloc, velocities),
            Create(Ldloc, updateTime),
            Create(Call, il.Hook("VsRtx.Engine.RtxChunkSites", "TapOffThread")));
        Finish(offThread);
        edits++;

        var render = il.Method("Vintagestory.Client.NoObf.SystemRenderParticles", "Render", "int", "float");
        var instanced = Find(render, Calls("RenderMeshInstanced", "ClientPlatformAbstract"), count: 2, description: "the two instanced draws");
        // A single skipped span from the start of the first instanced draw's statement through the
        // second draw call.
        SkipWhen(render, skip, StatementStart(instanced[0]), instanced[1]);
        Finish(render);
        edits++;

        var request = il.Method("Vintagestory.Client.NoObf.ClientWorldPlayerData", "RequestMode", "ClientMain", "float", "float", "EnumGameMode", "bool", "bool", "EnumFreeMovAxisLock", "bool");
        // The match requires the settings read to be followed at once by the store into
        // ViewDistance.
        var distance = Find(
            request,
            i => Calls("get_ViewDistance", "ClientSettings")(i) && i.Next.OpCode == Stfld && i.Next.Operand is FieldReference { Name: "ViewDistance" },
            description: "the packet's view distance") [0];
        // The hook sits between the read and the store. It takes the setting's value, and whatever
        // it returns is what the request carries.
        After(request, distance, Create(Call, il.Hook("VsRtx.Engine.RtxViewDistance", "Requested")));
        Finish(request);
        edits++;

        var updateFromPacket = il.Method("Vintagestory.Client.NoObf.ClientWorldPlayerData", "UpdateFromPacket", "ClientMain", "Packet_PlayerMode");
        var approved = il.Hook("VsRtx.Engine.RtxViewDistance", "Approved");
        // All three reads of the server packet's ViewDistance pass through Approved. Its result
        // replaces each read value for the code that follows.
        foreach (var read in Find(
                     updateFromPacket,
                     i => i.OpCode == Ldfld && i.Operand is FieldReference { Name: "ViewDistance", DeclaringType.Name: "Packet_PlayerMode" },
                     count: 3,
                     description: "the server's view distance"))
        {
            After(updateFromPacket, read, Create(Call, approved));
        }

        Finish(updateFromPacket);
        edits++;

        var unload = il.Method("Vintagestory.Client.NoObf.SystemUnloadChunks", "HandleChunkUnload", "Packet_Server");
        // Captured before AtEntry, so the Brfalse targets the original first instruction. Example:
        // Defer returns false and the vanilla unload runs. Defer returns true and the method
        // returns at once.
        var vanilla = unload.Body.Instructions[0];
        AtEntry(
            unload,
            Create(Ldarg_0),
            Create(Ldarg_1),
            Create(Call, il.Hook("VsRtx.Engine.RtxChunkUnloads", "Defer")),
            Create(Brfalse, vanilla),
            Create(Ret));
        Finish(unload);
        edits++;

        var insert = il.Method("Vintagestory.Client.NoObf.ClientWorldMap", "OverloadChunkMT", "Packet_ServerChunk", "ClientChunk");
        var packet = il.Type("Packet_ServerChunk");
        var closure = insert.Body.Variables[0];
        // The closure field that the packet is stored into. Its X, Y and Z are read back through
        // that field after the new chunk is stored.
        var packetField = (FieldReference) Find(insert, Stores("p"), description: "the closure's packet") [0].Operand;
        // Imports the named field of Packet_ServerChunk. Single throws if the type has no such
        // field, or more than one.
        FieldReference Coordinate(string name) => il.Module.ImportReference(packet.Fields.Single(f => f.Name == name));

        var newChunkStore = Find(insert, Stores("newchunk"), description: "the closure's new chunk") [0];
        // Flush receives the packet's X, Y and Z right after the closure's newchunk field is set.
        After(
            insert,
            newChunkStore,
            Create(Ldloc, closure),
            Create(Ldfld, packetField),
            Create(Ldfld, Coordinate("X")),
            Create(Ldloc, closure),
            Create(Ldfld, packetField),
            Create(Ldfld, Coordinate("Y")),
            Create(Ldloc, closure),
            Create(Ldfld, packetField),
            Create(Ldfld, Coordinate("Z")),
            Create(Call, il.Hook("VsRtx.Engine.RtxChunkUnloads", "Flush")));
        Finish(insert);
        edits++;

        return edits;
    }

    /// <summary>Chunk sites on the server's chunk thread</summary>
    static int ChunkThreadSites(ModulePatcher il)
    {
        var supply = il.Method("Vintagestory.Server.ServerSystemSupplyChunks", "GetUpdateInterval");
        // The first Sub in the method. The hook takes the difference that the next instruction
        // would have used and returns the value used in its place.
        var cost = Find(supply, i => i.OpCode == Sub, description: "additionalWorldGenThreadsCount - 1") [0];
        After(supply, cost, Create(Call, il.Hook("VsRtx.Engine.RtxServerSites", "ChunkThreadInterval")));
        Finish(supply);

        var loop = il.Method("Vintagestory.Server.ServerSystemSupplyChunks", "OnSeparateThreadTick");
        var gated = Find(loop, Calls("tryLoadOrGenerateChunkColumnsInQueue"), description: "the queue's pass") [0];
        // Runs right after the call that processes the queue, on every pass of the chunk thread's
        // tick.
        After(loop, gated, Create(Call, il.Hook("VsRtx.Engine.RtxServerSites", "ChunkQueuePass")));
        Finish(loop);
        return 2;
    }

    /// <summary>Chunk sites the dirty-chunk queues own</summary>
    static int QueueSites(ModulePatcher il)
    {
        var edits = 0;
        // A static bool the hooks read as an urgency flag. The sites below set it around player
        // edits and clear it once per main loop.
        var urgent = il.HookField("VsRtx.Engine.RtxSeams", "UrgentChange");
        var systemGame = il.Field("Vintagestory.Client.NoObf.ClientSystem", "game");
        var mapGame = il.Field("Vintagestory.Client.NoObf.ClientWorldMap", "game");

        var ctor = il.Method("Vintagestory.Client.NoObf.ClientMain", ".ctor", null);
        var priority = Find(ctor, Stores("dirtyChunksPriority")) [0];
        // The constructor that the dirtyChunksPriority store uses, reused so the urgent set is
        // built as the same set type.
        var hashSetCtor = (MethodReference) priority.Previous.Operand;
        var objectCtor = il.Module.ImportReference(typeof(object).GetConstructor(Type.EmptyTypes)!);
        // Both new fields are set right after dirtyChunksPriority, inside the constructor.
        After(
            ctor,
            priority,
            Create(Ldarg_0),
            Create(Newobj, objectCtor),
            Create(Stfld, il.Field("Vintagestory.Client.NoObf.ClientMain", "dirtyChunksUrgentLock")),
            Create(Ldarg_0),
            Create(Newobj, hashSetCtor),
            Create(Stfld, il.Field("Vintagestory.Client.NoObf.ClientMain", "dirtyChunksUrgent")));
        Finish(ctor);
        edits++;

        var mainLoop = il.Method("Vintagestory.Client.NoObf.ClientMain", "MainGameLoop", "float");
        var renders = Find(mainLoop, Calls("MainRenderLoop")) [0];
        // Cleared before each render loop call, so an urgent mark from the previous frame does not
        // carry over.
        Before(mainLoop, StatementStart(renders), Create(Ldc_I4_0), Create(Stsfld, urgent));
        Finish(mainLoop);

        var tryPlace = il.Method("Vintagestory.Client.NoObf.ClientMain", "OnPlayerTryPlace", "BlockSelection", "string&");
        var itemClassLoad = Find(
            tryPlace,
            i => i.OpCode == Ldfld && i.Operand is FieldReference { Name: "Class", DeclaringType.Name: "ItemStack" },
            description: "itemstack.Class") [0];
        // Sets the flag two instructions after itemstack.Class is read, so only placements that
        // get past that point are marked urgent.
        Before(tryPlace, itemClassLoad.Next.Next, Create(Ldc_I4_1), Create(Stsfld, urgent));
        Finish(tryPlace);

        var markDigging = il.Method("Vintagestory.Client.NoObf.ClientMain", "OnPlayerTryDestroyBlock", "BlockSelection");
        var okay = Find(
            markDigging,
            i => i.OpCode == Stloc && i.Previous is { OpCode.Code: Code.Ldc_I4, Operand: 1 } && ((VariableDefinition) i.Operand).Index == 2,
            description: "bool ok = true") [0];
        After(markDigging, okay, Create(Ldc_I4_1), Create(Stsfld, urgent));
        Finish(markDigging);
        edits += 3;

        var markChunkDirty = il.Method("Vintagestory.Client.NoObf.ClientWorldMap", "MarkChunkDirty", "int", "int", "int", "bool", "bool", "Action", "bool", "bool");
        var chunkIndex = (VariableDefinition) Find(markChunkDirty, Calls("Index3dL")) [0].Next.Operand;
        var quantity = Find(markChunkDirty, Loads("quantityDrawn"), count: 3, description: "quantityDrawn") [0];
        // After the instruction that follows the first quantityDrawn load, EnqueueUrgent receives
        // the game, the chunk index stored after Index3dL and the method's last bool parameter.
        After(
            markChunkDirty,
            quantity.Next,
            Create(Ldarg_0),
            Create(Ldfld, mapGame),
            Create(Ldloc, chunkIndex),
            Create(Ldarg, markChunkDirty.Parameters[7]),
            Create(Call, il.Hook("VsRtx.Engine.RtxChunkSites", "EnqueueUrgent")));

        // Placed after the first of the two TriggerChunkDirty calls. RequeuePriority receives the
        // game, the chunk index, the first and third int parameters, the first bool parameter and
        // the last bool parameter.
        var firstDirtyEvent = Find(markChunkDirty, Calls("TriggerChunkDirty"), count: 2, description: "the two dirty events") [0];
        Before(
            markChunkDirty,
            firstDirtyEvent.Next,
            Create(Ldarg_0),
            Create(Ldfld, mapGame),
            Create(Ldloc, chunkIndex),
            Create(Ldarg_1),
            Create(Ldarg_3),
            Create(Ldarg, markChunkDirty.Parameters[3]),
            Create(Ldarg, markChunkDirty.Parameters[7]),
            Create(Call, il.Hook("VsRtx.Engine.RtxChunkSites", "RequeuePriority")));
        Finish(markChunkDirty);

        var mark = il.Method("Vintagestory.Client.NoObf.ClientWorldMap", "MarkBlockDirty", "BlockPos", "Action");
        var savedUrgent = new VariableDefinition(il.Module.TypeSystem.Boolean);
        mark.Body.Variables.Add(savedUrgent);
        // The previous value of UrgentChange is saved in a new local and the flag is forced on.
        // Every MarkChunkDirty reached from this call therefore sees it set.
        AtEntry(
            mark,
            Create(Ldsfld, urgent),
            Create(Stloc, savedUrgent),
            Create(Ldc_I4_1),
            Create(Stsfld, urgent));

        // The saved value goes back before the first return, so an outer caller's flag survives
        // the nested mark.
        Before(mark, Find(mark, i => i.OpCode == Ret) [0], Create(Ldloc, savedUrgent), Create(Stsfld, urgent));
        Finish(mark);
        edits += 2;

        var retesselated = il.Method("Vintagestory.Client.NoObf.ClientEventManager", "TriggerChunkRetesselated", "Vec3i", "ClientChunk");
        // The new parameter is appended last. -1 is its recorded default for callers that omit it.
        // The two calls in OnBeforeFrame are given a real count below.
        var uploadedDrawCount = new ParameterDefinition("uploadedDrawCount", ParameterAttributes.Optional | ParameterAttributes.HasDefault, il.Module.TypeSystem.Int32)
        {
            Constant = -1
        };

        retesselated.Parameters.Add(uploadedDrawCount);

        // The Ldfld of quantityDrawn becomes a call. DrawCount receives the chunk the field load
        // would have read, together with the new parameter, and returns the value used in the
        // field's place.
        var drawn = Find(retesselated, Loads("quantityDrawn")) [0];
        Before(retesselated, drawn, Create(Ldarg, uploadedDrawCount));
        drawn.OpCode = Call;
        drawn.Operand = il.Hook("VsRtx.Engine.RtxChunkSites", "DrawCount");
        Finish(retesselated);

        var notify = il.Method("Vintagestory.Client.NoObf.ChunkTesselatorManager", "OnBeforeFrame", "float");
        foreach (var call in Find(notify, Calls("TriggerChunkRetesselated"), count: 2, description: "the two retesselated events"))
        {
            // Walks back from each call to the positionX load. The instruction before that load
            // must be a Ldloc of the tesselated chunk, and that chunk's rtxDrawCount becomes the
            // new last argument.
            var held = call;
            while (!Loads("positionX")(held))
                held = held.Previous ?? throw new PatchException("No tesselated chunk before TriggerChunkRetesselated.");

            Before(
                notify,
                call,
                Create(Ldloc, (VariableDefinition) held.Previous.Operand),
                Create(Ldfld, il.Field("Vintagestory.Client.NoObf.TesselatedChunk", "rtxDrawCount")));
        }

        Finish(notify);
        edits += 2;

        var interval = il.Method("Vintagestory.Client.NoObf.ChunkTesselatorManager", "SeperateThreadTickIntervalMs");
        var current = interval.Body.Instructions[0];
        // The first instruction is overwritten to load this. The hook receives ClientSystem.game,
        // and its result takes the place of the value that instruction pushed.
        current.OpCode = Ldarg_0;
        current.Operand = null;
        After(interval, current, Create(Ldfld, systemGame), Create(Call, il.Hook("VsRtx.Engine.RtxChunkSites", "TickInterval")));
        Finish(interval);

        var gate = il.Method("Vintagestory.Client.NoObf.ChunkTesselatorManager", "OnSeperateThreadGameTick", "float");
        // The branch target that follows the first ShouldTesselateTerrain load.
        // TesselateUrgent(this, this.chunkPos) runs before it.
        var afterShouldTesselate = (Instruction) Find(gate, Loads("ShouldTesselateTerrain"), count: 4, description: "ShouldTesselateTerrain") [0].Next.Operand;
        Before(
            gate,
            afterShouldTesselate,
            Create(Ldarg_0),
            Create(Ldarg_0),
            Create(Ldfld, il.Field("Vintagestory.Client.NoObf.ChunkTesselatorManager", "chunkPos")),
            Create(Call, il.Hook("VsRtx.Engine.RtxChunkSites", "TesselateUrgent")));
        Finish(gate);
        edits += 2;

        var tess = il.Method("Vintagestory.Client.NoObf.ChunkTesselator", "populateTesselatedChunkPart", "MeshData[][][]", "TesselatedChunkPart[]&");
        var share = il.Field("Vintagestory.Client.NoObf.ChunkTesselator", "rtxShareMeshes");
        foreach (var cloneCall in Find(tess, Calls("CloneUsingRecycler"), count: 4, description: "the four clones"))
        {
            // begins is the load of the mesh just before CloneUsingRecycler, and join is the
            // target of the branch right after the call.
            var begins = cloneCall.Previous;
            var join = (Instruction) cloneCall.Next.Operand;
            var sharedLoad = Create(Ldloc, (VariableDefinition) begins.Operand);

            // With rtxShareMeshes set, control jumps to a fresh load of the same local and then to
            // join. The part then gets the original mesh instead of a clone.
            Before(
                tess,
                begins,
                Create(Ldarg_0),
                Create(Ldfld, share),
                Create(Brtrue, sharedLoad));

            // Placed after the existing branch, so this code is reached only through the Brtrue
            // above. Example: sharing off runs the clone, as before.
            After(
                tess,
                cloneCall.Next,
                sharedLoad,
                Create(Br, join));
        }

        Finish(tess);
        edits++;
        return edits;
    }

    /// <summary>Adds a field, refusing to add one the type already has</summary>
    static FieldDefinition AddField(ModulePatcher il, TypeDefinition type, string name, TypeReference fieldType, FieldAttributes attributes = FieldAttributes.Assembly)
    {
        // Protects the module from being patched twice: the second run stops at the first field it
        // would add again.
        if (type.Fields.Any(f => f.Name == name))
            throw new PatchException($"{type.FullName} already has {name}: is this DLL patched already?");

        // The field type is imported, so types from the game's own module and from other
        // assemblies can both be used.
        var field = new FieldDefinition(name, attributes, il.Module.ImportReference(fieldType));
        type.Fields.Add(field);
        return field;
    }

    /// <summary>Makes a member public, or internal</summary>
    static void SetVisibility(IMemberDefinition member, bool makePublic)
    {
        // & binds tighter than |, so the access bits are cleared first and then set. For example,
        // a private field becomes public or internal, and its other flags stay as they were.
        if (member is FieldDefinition field)
            field.Attributes = field.Attributes & ~FieldAttributes.FieldAccessMask | (makePublic ? FieldAttributes.Public : FieldAttributes.Assembly);
        else if (member is MethodDefinition method)
            method.Attributes = method.Attributes & ~MethodAttributes.MemberAccessMask | (makePublic ? MethodAttributes.Public : MethodAttributes.Assembly);
        else
            throw new PatchException($"Cannot change the visibility of {member.FullName}.");
    }

    /// <summary>Input and its settings page</summary>
    static int InputSites(ModulePatcher il)
    {
        var delta = il.Method("Vintagestory.Client.NoObf.ClientPlatformWindows", "UpdateMousePosition");
        var window = il.Field("Vintagestory.Client.NoObf.ClientPlatformWindows", "window");
        // The instruction after the Vector2 equality test must be a Brfalse, followed by the
        // return the method takes when the cursor has not moved.
        var unmoved = Find(delta, Calls("op_Equality", "Vector2"), description: "the cursor's unmoved test") [0].Next;
        if (unmoved.OpCode != Brfalse || unmoved.Next.OpCode != Ret)
            throw new PatchException($"{delta.FullName}: the unmoved test is not followed by its branch and return.");

        // With LookMoved set, the method jumps to the Brfalse's target, the moved path, so an
        // unmoved cursor no longer returns early.
        After(
            delta,
            unmoved,
            Create(Ldsfld, il.HookField("VsRtx.Engine.RtxInputSites", "LookMoved")),
            Create(Brtrue, (Instruction) unmoved.Operand));

        // Runs first in the method and passes the window to the hook.
        AtEntry(delta, Create(Ldarg_0), Create(Ldfld, window), Create(Call, il.Hook("VsRtx.Engine.RtxInputSites", "TakeMouseLook")));

        var xdelta = delta.Body.Variables[0];
        var ydelta = delta.Body.Variables[1];
        // MouseDelta below takes the two deltas by address. The checks make sure locals 0 and 1
        // are floats.
        if (xdelta.VariableType.MetadataType != MetadataType.Single || ydelta.VariableType.MetadataType != MetadataType.Single)
            throw new PatchException($"{delta.FullName}: xdelta and ydelta are not its first two locals.");

        var deltas = Find(
            delta,
            i => i.OpCode == Stloc && ReferenceEquals(i.Operand, ydelta) && i.Previous.OpCode == Sub,
            description: "the store of ydelta") [0];

        // Runs after ydelta is computed by subtraction, so the hook can change both deltas before
        // the method uses them.
        After(delta, deltas, Create(Ldloca, xdelta), Create(Ldloca, ydelta), Create(Call, il.Hook("VsRtx.Engine.RtxInputSites", "MouseDelta")));
        Finish(delta);

        var direct = il.Method("Vintagestory.Client.NoObf.ClientPlatformWindows", "SetDirectMouseMode", "bool");
        // The hook takes enabled and returns the value SetDirectMouseMode goes on to use.
        var enabled = Find(direct, i => i.OpCode == Ldarg && ReferenceEquals(i.Operand, direct.Parameters[0]), description: "the load of enabled") [0];
        After(direct, enabled, Create(Call, il.Hook("VsRtx.Engine.RtxInputSites", "DirectMouseMode")));
        Finish(direct);

        var player = il.Method("Vintagestory.Client.NoObf.ClientMain", "UpdateCameraYawPitch", "float");
        var fac = Find(player, Loads("MouseDeltaX"), description: "the read of MouseDeltaX") [0].Previous.Previous;
        // fac has to be a double local loaded two instructions before MouseDeltaX. Smoothing
        // receives its address and can change the factor before the yaw and pitch use it.
        if (fac.OpCode != Ldloc || fac.Operand is not VariableDefinition factor || factor.VariableType.MetadataType != MetadataType.Double)
            throw new PatchException($"{player.FullName}: fac is not loaded where expected.");

        Before(player, fac, Create(Ldloca, factor), Create(Call, il.Hook("VsRtx.Engine.RtxInputSites", "Smoothing")));
        Finish(player);

        var mouse = il.Method(SettingsType, "OnMouseOptions", "bool");
        var leftText = mouse.Body.Variables[0];
        var rightSlider = mouse.Body.Variables[1];
        // MouseRows receives these two layout bounds by address. The check makes sure locals 0 and
        // 1 are ElementBounds.
        if (leftText.VariableType.Name != "ElementBounds" || rightSlider.VariableType.Name != "ElementBounds")
            throw new PatchException($"{mouse.FullName}: leftText and rightSlider are not its first two locals.");

        // The AddSlider call whose key argument is the wheel slider's name. MouseRows runs right
        // after it, so its rows come after that slider.
        var wheel = Find(
            mouse,
            i => Calls("AddSlider", "GuiComposerHelpers")(i) && i.Previous.OpCode == Ldstr && (string) i.Previous.Operand == "mouseWheelSensivitySlider",
            description: "the wheel's slider") [0];
        After(mouse, wheel, Create(Ldloca, leftText), Create(Ldloca, rightSlider), Create(Call, il.Hook(ScreenHooks, "MouseRows")));

        // Only the first ret gets the MouseComposed call, which receives the dialog's composer.
        var composed = Find(mouse, i => i.OpCode == Ret, description: "the return") [0];
        Before(
            mouse,
            composed,
            Create(Ldarg_0),
            Create(Ldfld, il.Field(SettingsType, "composer")),
            Create(Call, il.Hook(ScreenHooks, "MouseComposed")));
        Finish(mouse);
        return 6;
    }

    /// <summary>Platform members the game does not expose</summary>
    static void PlatformMembers(ModulePatcher il)
    {
    }

    /// <summary>An instruction that loads <paramref name="value"/></summary>
    static Instruction Int(int value)
    {
        // Always the long form Ldc_I4 with an int operand. IsInt matches exactly that form.
        return Create(Ldc_I4, value);
    }

    /// <summary>Whether <paramref name="i"/> loads the <see langword="int"/> <paramref name="value"/></summary>
    static bool IsInt(Instruction i, int value)
    {
        // Short forms such as ldc.i4.s carry an sbyte operand or none at all, so they never match
        // here.
        return i.OpCode == Ldc_I4 && i.Operand is int number && number == value;
    }

    /// <summary>Platform sites: render stages, framebuffers, presentation, draw recording, shadow maps, entities</summary>
    static int PlatformSites(ModulePatcher il)
    {
        var edits = 0;
        var skip = il.HookField("VsRtx.Engine.RtxWorldDraws", "Skip");
        var silent = il.HookField("VsRtx.Engine.RtxWorldDraws", "Silent");
        // A static value that the framebuffer setters load in place of the literal framebuffer id
        // 0.
        var framebuffer = il.HookField("VsRtx.Engine.RtxSeams", "DefaultFramebuffer");

        var advance = il.Method("Vintagestory.Client.NoObf.ClientEventManager", "TriggerRenderStage", "EnumRenderStage", "float");
        var hook = il.Hook("VsRtx.Engine.RtxPlatformSites", "RunRenderer");
        var stages = Find(advance, Calls("OnRenderFrame", "IRenderer"), count: 2, description: "the two OnRenderFrame calls");
        // pass is 0 for the first OnRenderFrame call and 1 for the second. It becomes the last
        // argument to RunRenderer.
        for (var pass = 0; pass < stages.Count; pass++)
        {
            var stage = stages[pass];
            // The Renderer load must come three instructions before the call, with two argument
            // loads in between.
            var renderer = stage.Previous.Previous.Previous;
            if (renderer.OpCode != Ldfld || renderer.Operand is not FieldReference { Name: "Renderer" })
                throw new PatchException($"{advance.FullName}: the renderer load before OnRenderFrame is not where expected.");

            // The Renderer field load is removed and the call is replaced. RunRenderer then
            // receives the object that held Renderer, the two original arguments and the pass
            // index. Example: the second call becomes RunRenderer(holder, a, b, 1).
            advance.Body.GetILProcessor().Remove(renderer);
            Before(advance, stage, Int(pass != 0 ? 1 : 0));
            stage.OpCode = Call;
            stage.Operand = hook;
        }

        Finish(advance);
        edits++;

        // Each setter has its own pattern for the literal 0: one just before GL.BindFramebuffer,
        // the other just before a Br.
        foreach (var (method, zeroId) in new (string, Func<Instruction, bool>)[]
        {
            ("set_CurrentFrameBuffer", i => IsInt(i, 0) && Calls("BindFramebuffer", "GL")(i.Next)),
            ("set_CurrentFrameBufferKeepVw", i => IsInt(i, 0) && i.Next.OpCode == Br)
        })
        {
            var framebuffers = il.Method("Vintagestory.Client.NoObf.ClientPlatformWindows", method, "FrameBufferRef");
            var zero = Find(framebuffers, zeroId, description: "the zero framebuffer id") [0];
            // The constant load becomes a static field load of the same int type, so the
            // instructions around it stay valid.
            zero.OpCode = Ldsfld;
            zero.Operand = framebuffer;
            Finish(framebuffers);
            edits++;
        }

        var present = il.Method("Vintagestory.Client.NoObf.ClientPlatformWindows", "window_RenderFrame", "FrameEventArgs");
        var swap = Find(present, Calls("SwapBuffers"), description: "SwapBuffers") [0];
        var swapped = swap.Next ?? throw new PatchException($"{present.FullName}: nothing after SwapBuffers.");
        // FlushInsteadOfSwap returns a bool. True jumps past SwapBuffers to the instruction after
        // it. False runs the swap statement as before.
        Before(
            present,
            StatementStart(swap),
            Create(Call, il.Hook("VsRtx.Engine.RtxPlatformSites", "FlushInsteadOfSwap")),
            Create(Brtrue, swapped));
        // FrameEnded runs after the profiler's End call in the same frame handler.
        After(
            present,
            Find(present, Calls("End", "FrameProfilerUtil"), description: "FrameProfiler.End") [0],
            Create(Call, il.Hook("VsRtx.Engine.RtxPlatformSites", "FrameEnded")));
        Finish(present);
        edits++;

        var toDefault = il.Method("Vintagestory.Client.NoObf.ClientMain", "RenderToDefaultFramebuffer", "float");
        // The stage constant 10 two instructions before the call is what the description names
        // Ortho.
        var ortho = Find(
            toDefault,
            i => Calls("TriggerRenderStage", "ClientMain")(i) && IsInt(i.Previous.Previous, 10),
            description: "TriggerRenderStage(Ortho, dt)") [0];
        // The stage constant is removed and the call is replaced, so RunGuiStage receives the
        // other arguments without a stage number.
        toDefault.Body.GetILProcessor().Remove(ortho.Previous.Previous);
        ortho.OpCode = Call;
        ortho.Operand = il.Hook("VsRtx.Engine.RtxPlatformSites", "RunGuiStage");
        Finish(toDefault);
        edits++;

        edits += WindowSites(il, "Vintagestory.Client.NoObf.ClientPlatformWindows");

        var recordDraw = il.Hook("VsRtx.Engine.RtxPlatformSites", "RecordDraw");
        // A guard for each draw entry point. While Silent is set, the draw goes to RecordDraw as
        // (mesh, instance count, two arrays, int) and then returns. Overloads that lack some of
        // these values pass 1, null, null and -1 in their place.
        RecordGuard(il, "RenderMesh", new[] { "MeshRef" }, silent, recordDraw,
            m => new[] { Create(Ldarg, m.Parameters[0]), Int(1), Create(Ldnull), Create(Ldnull), Int(-1) });
        RecordGuard(il, "RenderFullscreenTriangle", new[] { "MeshRef" }, silent, recordDraw,
            m => new[] { Create(Ldarg, m.Parameters[0]), Int(1), Create(Ldnull), Create(Ldnull), Int(-1) });
        RecordGuard(il, "RenderMesh", new[] { "MeshRef", "int[]", "int[]", "int", "bool" }, silent, recordDraw,
            m => new[] { Create(Ldarg, m.Parameters[0]), Int(1), Create(Ldarg, m.Parameters[1]), Create(Ldarg, m.Parameters[2]), Create(Ldarg, m.Parameters[3]) });
        RecordGuard(il, "RenderMeshInstanced", new[] { "MeshRef", "int" }, silent, recordDraw,
            m => new[] { Create(Ldarg, m.Parameters[0]), Create(Ldarg, m.Parameters[1]), Create(Ldnull), Create(Ldnull), Int(-1) });
        // The line width setter records its width through its own hook instead.
        RecordGuard(il, "GLLineWidth", new[] { "float" }, silent, il.Hook("VsRtx.Engine.RtxPlatformSites", "RecordLineWidth"),
            m => new[] { Create(Ldarg, m.Parameters[0]) });
        edits += 5;

        var setup = il.Method("Vintagestory.Client.NoObf.ClientPlatformWindows", "SetupDefaultFrameBuffers");
        // Finds the Stloc into the given local index. The optional test narrows the match down to
        // one kind of stored value.
        Instruction FindSetupStore(int index, Func<Instruction, bool>? also, string what) => Find(
            setup,
            i => i.OpCode == Stloc && ReferenceEquals(i.Operand, setup.Body.Variables[index]) && (also == null || also(i)),
            description: what) [0];

        var fullHeight = FindSetupStore(3, null, "store of fullHeight");
        // Once local 3 (fullHeight) is stored, ShrinkFrameBuffers can change locals 2 and 3 by
        // address before the buffers are sized from them.
        After(
            setup,
            fullHeight,
            Create(Ldloca, setup.Body.Variables[2]),
            Create(Ldloca, setup.Body.Variables[3]),
            Create(Call, il.Hook("VsRtx.Engine.RtxPlatformSites", "ShrinkFrameBuffers")));

        // Matches a store of Math.Max(...) * 1024. The order checked is Max, then the constant
        // 1024, then Mul, just before the store.
        Func<Instruction, bool> clamped = i => i.Previous.OpCode == Mul && IsInt(i.Previous.Previous, 1024) && Calls("Max", "Math")(i.Previous.Previous.Previous);
        // The width store is only located: the lookup throws if its shape differs. The hook call
        // goes after the height store, when both sizes are set.
        FindSetupStore(5, clamped, "store of the shadow map width");
        var shadowHeight = FindSetupStore(6, clamped, "store of the shadow map height");
        After(
            setup,
            shadowHeight,
            Create(Ldloca, setup.Body.Variables[5]),
            Create(Ldloca, setup.Body.Variables[6]),
            Create(Call, il.Hook("VsRtx.Engine.RtxPlatformSites", "ShrinkShadowMaps")));
        Finish(setup);
        edits += 2;

        var toggleBlend = il.Method("Vintagestory.Client.NoObf.ClientPlatformWindows", "GlToggleBlend", "bool", "EnumBlendMode");
        // The BlendFunc call whose second following instruction loads RenderSSAO.
        // GuiLayerBlendFunc runs right after that call.
        var first = Find(toggleBlend, i => Calls("BlendFunc", "GL")(i) && Loads("RenderSSAO")(i.Next.Next), description: "BlendFunc before the RenderSSAO test") [0];
        After(toggleBlend, first, Create(Call, il.Hook("VsRtx.Engine.RtxPlatformSites", "GuiLayerBlendFunc")));
        Finish(toggleBlend);
        edits++;

        var upload = il.Method("Vintagestory.Client.NoObf.ClientPlatformWindows", "LoadIntoTexture", "IBitmap", "int", "int", "int", "bool");
        // The instruction after BuildMipMaps. The texture event is raised just before it.
        var afterMipmaps = Find(upload, Calls("BuildMipMaps"), description: "BuildMipMaps") [0].Next ?? throw new PatchException($"{upload.FullName}: nothing after the mipmaps.");

        // The width and height getters are copied from the method's own first calls, so the
        // inserted callvirts use the same references.
        var widthGetter = (MethodReference) Find(upload, Calls("get_Width", "IBitmap"), count: 2, description: "bitmap width") [0].Operand;
        var heightGetter = (MethodReference) Find(upload, Calls("get_Height", "IBitmap"), count: 2, description: "bitmap height") [0].Operand;
        // Raises the event with the three int parameters, then the bitmap's width and height read
        // again from argument 0.
        Before(
            upload,
            afterMipmaps,
            Create(Ldarg, upload.Parameters[1]),
            Create(Ldarg, upload.Parameters[2]),
            Create(Ldarg, upload.Parameters[3]),
            Create(Ldarg, upload.Parameters[0]),
            Create(Callvirt, widthGetter),
            Create(Ldarg, upload.Parameters[0]),
            Create(Callvirt, heightGetter),
            Create(Call, il.Hook("VsRtx.Engine.RtxSeams", "RaiseTextureWritten")));
        Finish(upload);
        edits++;

        var entities = il.Method("Vintagestory.Client.NoObf.SystemRenderEntities", "OnBeforeRender", "float");
        var culled = Find(entities, Calls("SphereInFrustum"), description: "SphereInFrustum") [0];
        var frustumTestStart = StatementStart(culled);
        var markRenderedStart = Find(
            entities,
            i => i.OpCode == Stfld && i.Operand is FieldReference { Name: "IsRendered" } && IsInt(i.Previous, 1),
            description: "IsRendered = true") [0].Previous.Previous;

        // Target of the branch right after the frustum test, reached by the Skip path below.
        var after = culled.Next.Operand as Instruction ?? throw new PatchException($"{entities.FullName}: SphereInFrustum is not followed by a branch.");
        var position = entities.Body.Variables[1];
        var entityIndex = entities.Body.Variables[2];
        // markRenderedStart must be the Ldloc that starts the IsRendered = true statement. Locals 1
        // and 2 must be the Vec3d position and the int index.
        if (markRenderedStart.OpCode != Ldloc || position.VariableType.Name != "Vec3d" || entityIndex.VariableType.Name != "Int32")
            throw new PatchException($"{entities.FullName}: the locals are not where expected.");

        // EntityLive true jumps to IsRendered = true, so the entity is drawn even outside the
        // frustum. Otherwise, with Skip set, control jumps to the frustum branch's target. With
        // neither, the frustum test runs as before.
        Before(
            entities,
            frustumTestStart,
            Create(Ldloc, (VariableDefinition) markRenderedStart.Operand),
            Create(Ldloc, position),
            Create(Ldloc, entityIndex),
            Create(Call, il.Hook("VsRtx.Engine.RtxPlatformSites", "EntityLive")),
            Create(Brtrue, markRenderedStart),
            Create(Ldsfld, skip),
            Create(Brtrue, after));
        Finish(entities);
        edits++;

        var opaque = il.Method("Vintagestory.Client.NoObf.SystemRenderEntities", "OnRenderOpaque3D", "float");
        var reset = Find(opaque, Stores("renderedEntities"), count: 2, description: "renderedEntities stores") [0];
        // The reset has to be the method's second instruction. The message calls that the method's
        // first statement.
        if (reset != opaque.Body.Instructions[1])
            throw new PatchException($"{opaque.FullName}: renderedEntities = 0 is not the method's first statement.");

        // The counter reset still runs before the early return, so renderedEntities reads 0 for a
        // skipped frame.
        After(opaque, reset, Create(Ldsfld, skip), Create(Brfalse, reset.Next), Create(Ret));
        Finish(opaque);
        edits++;

        var afterOit = il.Method("Vintagestory.Client.NoObf.SystemRenderEntities", "OnRenderAfterOIT", "float");
        ReturnWhen(afterOit, skip);
        Finish(afterOit);
        edits++;

        return edits;
    }

    /// <summary>The window's event subscriptions and its resize handling</summary>
    static int WindowSites(ModulePatcher il, string windows)
    {
        var start = il.Method(windows, "Start");
        // Generic hook. Each handler is wrapped with it, instantiated for the handler delegate's
        // own type argument.
        var timed = il.Hook("VsRtx.Engine.RtxProfile", "Timed");
        foreach (var (subscribe, label) in new[]
        {
            ("add_FocusedChanged", "focus"), ("add_KeyDown", "key down"), ("add_KeyUp", "key up"),
            ("add_TextInput", "text"), ("add_MouseDown", "mouse down"), ("add_MouseUp", "mouse up"),
            ("add_MouseMove", "mouse move"), ("add_MouseWheel", "mouse wheel"), ("add_Resize", "resize")
        })
        {
            // The delegate creation must come straight before the add_ call, preceded by a Ldftn
            // and an Ldarg. In other words, the handler is a method on this window.
            var handler = Find(start, Calls(subscribe), description: subscribe) [0].Previous;
            var target = handler.Previous.Previous;
            if (handler.OpCode != Newobj || handler.Previous.OpCode != Ldftn || target.OpCode != Ldarg)
                throw new PatchException($"{start.FullName}: {subscribe} is not subscribed with a method of this window.");

            var wrapped = new GenericInstanceMethod(timed);
            // The cast requires the delegate's type to be a generic instance. Its first type
            // argument instantiates Timed.
            wrapped.GenericArguments.Add(((GenericInstanceType) ((MethodReference) handler.Operand).DeclaringType).GenericArguments[0]);
            // The label is pushed before the window argument, and Timed is called right after the
            // delegate is built. Timed receives (label, handler) and returns the delegate that
            // gets subscribed.
            Before(start, target, Create(Ldstr, label));
            After(start, handler, Create(Call, wrapped));
        }

        var renderFrame = Find(start, Calls("add_RenderFrame"), description: "add_RenderFrame") [0];
        var prior = renderFrame.Previous;
        // windowLoad must be the Ldfld of the window field, three instructions before the
        // RenderFrame delegate's creation.
        var windowLoad = prior.Previous.Previous.Previous;
        if (prior.OpCode != Newobj || windowLoad.OpCode != Ldfld)
            throw new PatchException($"{start.FullName}: add_RenderFrame is not subscribed as expected.");

        // add_UpdateFrame is looked up on the base type of the window field's type, not on the
        // field's type itself.
        var baseWindow = ((FieldReference) windowLoad.Operand).FieldType.Resolve().BaseType.Resolve();
        var addUpdateFrame = il.Module.ImportReference(baseWindow.Methods.Single(m => m.Name == "add_UpdateFrame"));
        // Subscribes the static OnEventsPolled to UpdateFrame with the same delegate constructor
        // as RenderFrame. The hook therefore has to match that delegate's signature.
        After(
            start,
            renderFrame,
            Create(Ldarg_0),
            Create(Ldfld, (FieldReference) windowLoad.Operand),
            Create(Ldnull),
            Create(Ldftn, il.Hook("VsRtx.Engine.RtxPlatformSites", "OnEventsPolled")),
            Create(Newobj, (MethodReference) prior.Operand),
            Create(Callvirt, addUpdateFrame));
        Finish(start);

        var resize = il.Method(windows, "Window_Resize");
        // The Brtrue after the WindowState read. Its target is the path taken when that test
        // succeeds.
        var normal = Find(
            resize,
            i => Calls("get_WindowState")(i) && i.Next.OpCode == Brtrue,
            description: "the WindowState == Normal test") [0].Next;

        var modeGetter = (MethodReference) Find(resize, Calls("get_GameWindowMode"), count: 2, description: "GameWindowMode reads") [0].Operand;
        // Mode 4 takes the same branch as that test, whatever the window state.
        After(resize, normal, Create(Call, modeGetter), Int(4), Create(Beq, (Instruction) normal.Operand));
        // The constant 0 that feeds a Stloc and is itself a branch target. This is the default
        // mode value in Window_Resize.
        var defaultMode = Find(
            resize,
            i => IsInt(i, 0) && i.Next.OpCode == Stloc && resize.Body.Instructions.Any(j => ReferenceEquals(j.Operand, i)),
            description: "the default window mode") [0];

        var store = defaultMode.Next;
        // Mode 4 jumps past the default and stores 4 itself. Example: mode 4 gives getter 4,
        // equal, push 4, Br to store, which stores 4. Mode 2 branches to the default 0, and 0 is
        // stored.
        Before(resize, defaultMode, Create(Call, modeGetter), Int(4), Create(Bne_Un, defaultMode), Int(4), Create(Br, store));
        Finish(resize);
        return 3;
    }

    /// <summary>Has a draw call recorded instead of made while draws are silenced</summary>
    static void RecordGuard(ModulePatcher il, string name, string[] parameters, FieldReference silent, MethodReference recorder, Func<MethodDefinition, Instruction[]> arguments)
    {
        var method = il.Method("Vintagestory.Client.NoObf.ClientPlatformWindows", name, parameters);
        // The guard branches to the body's original first instruction, captured before AtEntry
        // inserts anything ahead of it.
        var first = method.Body.Instructions[0];
        // The finished guard: if Silent is clear, run the body. Otherwise push the recorder's
        // arguments, call the recorder and return without drawing.
        var guard = new List<Instruction> { Create(Ldsfld, silent), Create(Brfalse, first) };
        guard.AddRange(arguments(method));
        guard.Add(Create(Call, recorder));
        guard.Add(Create(Ret));
        AtEntry(method, guard.ToArray());
        Finish(method);
    }

    /// <summary>The game's own members the screen sites reach</summary>
    static void ScreenMembers(ModulePatcher il)
    {
        var settings = il.Type(SettingsType);
        // A private second set of button bounds, of the same type as dButtonBounds. The settings
        // sites build it and place the add-on's tab with it.
        AddField(il, settings, "rButtonBounds", il.Field(SettingsType, "dButtonBounds").FieldType, FieldAttributes.Private);

        SetVisibility(il.Field(SettingsType, "handler"), false);
        SetVisibility(il.Field(SettingsType, "composer"), false);
        // Single throws if ComposerHeader is overloaded, and so do the two lookups below.
        SetVisibility(settings.Methods.Single(m => m.Name == "ComposerHeader"), false);

        foreach (var method in new[] { "GetWindowModeIndex", "SetWindowMode" })
            SetVisibility(settings.Methods.Single(m => m.Name == method), true);

        SetVisibility(il.Field("Vintagestory.Server.ServerSystemSupplyChunks", "chunkthread"), false);
    }

    /// <summary>The screen sites</summary>
    static int ScreenSites(ModulePatcher il)
    {
        var edits = 0;
        var skip = il.HookField("VsRtx.Engine.RtxWorldDraws", "Skip");

        var fire = il.Method("Vintagestory.Client.NoObf.ClientEventAPI", "Trigger", null);
        // The first call of the one-argument Action's Invoke becomes the timed hook. The plain
        // Action.Invoke reference is kept for the hand-over site further down.
        var invoke = Find(fire, Calls("Invoke", "Action`1")) [0];
        var action = (MethodReference) Find(fire, Calls("Invoke", "Action")) [0].Operand;

        // Argument 2 is pushed ahead of the replaced call. InvokeTimed then receives the action,
        // its argument and argument 2, and is instantiated for the method's generic parameter.
        Before(fire, invoke, Create(Ldarg_2));
        var timed = new GenericInstanceMethod(il.Hook(ScreenHooks, "InvokeTimed"));
        timed.GenericArguments.Add(fire.GenericParameters[0]);
        invoke.OpCode = Call;
        invoke.Operand = timed;
        Finish(fire);
        edits++;

        var tasks = il.Method("Vintagestory.Client.NoObf.ClientMain", "ExecuteMainThreadTasks", "float");
        // gate is the branch after the extendedDebugInfo load, and resume is the instruction after
        // it, which loads a static profiler field. skipProfiling is the branch's original target.
        var gate = Find(tasks, Loads("extendedDebugInfo")) [0].Next;
        var resume = gate.Next;
        var skipProfiling = (Instruction) gate.Operand;
        // The branch now jumps to resume when extendedDebugInfo is true. If it is false, the
        // profiler's Enabled is read and skipProfiling is taken only when that is false as well.
        // Example: debug off and profiler on runs the block at resume.
        gate.OpCode = Brtrue;
        gate.Operand = resume;
        After(
            tasks,
            gate,
            Create(Ldsfld, (FieldReference) resume.Operand),
            ProfilerEnabled(il, resume),
            Create(Brfalse, skipProfiling));

        var codeLoad = Find(tasks, Loads("Code")) [0];
        // A null Code is replaced by the string "mtt", so the code that follows never sees null
        // there. A non-null value goes on unchanged.
        After(tasks, codeLoad, Create(Dup), Create(Brtrue, codeLoad.Next), Create(Pop), Create(Ldstr, "mtt"));
        Finish(tasks);
        edits++;

        var loop = il.Method("Vintagestory.Client.NoObf.ClientMain", "MainRenderLoop", "float");
        // The branch right after the 0.01 constant. With Skip set, control jumps to that branch's
        // target.
        var shadows = Find(
            loop,
            i => i.OpCode == Ldc_R8 && (double) i.Operand == 0.01,
            description: "the DropShadowIntensity threshold") [0].Next;
        After(loop, shadows, Create(Ldsfld, skip), Create(Brtrue, (Instruction) shadows.Operand));
        Finish(loop);
        edits++;

        var intoTexture = il.Method("Vintagestory.Client.NoObf.ClientMain", "RenderTextureIntoTexture", "LoadedTexture", "float", "float", "float", "float", "LoadedTexture", "float", "float", "float");
        var destroyed = Find(intoTexture, Calls("DestroyFrameBuffer")) [0];
        var into = Parameter(intoTexture, "intoTexture");
        // After the temporary framebuffer is destroyed, the target texture's id and the written
        // rectangle are reported. Conv_I4 truncates toward zero, so 12.7 becomes 12.
        After(
            intoTexture,
            destroyed,
            Create(Ldarg, into),
            Create(Ldfld, TextureId(il, into)),
            Create(Ldarg, Parameter(intoTexture, "targetX")),
            Create(Conv_I4),
            Create(Ldarg, Parameter(intoTexture, "targetY")),
            Create(Conv_I4),
            Create(Ldarg, Parameter(intoTexture, "sourceWidth")),
            Create(Conv_I4),
            Create(Ldarg, Parameter(intoTexture, "sourceHeight")),
            Create(Conv_I4),
            Create(Call, il.Hook("VsRtx.Engine.RtxSeams", "RaiseTextureWritten")));
        Finish(intoTexture);
        edits++;

        var intoFramebuffer = il.Method("Vintagestory.Client.NoObf.ClientMain", "RenderTextureIntoFrameBuffer", "int", "LoadedTexture", "float", "float", "float", "float", "FrameBufferRef", "float", "float", "float");
        // end is the target of the branch after the disposed load. The event is raised just before
        // it.
        var end = (Instruction) Find(intoFramebuffer, Loads("disposed")) [0].Next.Operand;
        var atlas = Parameter(intoFramebuffer, "atlasTextureId");
        // Nothing is reported when atlasTextureId is 0. Any other id is reported with the
        // rectangle truncated to ints.
        Before(
            intoFramebuffer,
            end,
            Create(Ldarg, atlas),
            Create(Brfalse, end),
            Create(Ldarg, atlas),
            Create(Ldarg, Parameter(intoFramebuffer, "targetX")),
            Create(Conv_I4),
            Create(Ldarg, Parameter(intoFramebuffer, "targetY")),
            Create(Conv_I4),
            Create(Ldarg, Parameter(intoFramebuffer, "sourceWidth")),
            Create(Conv_I4),
            Create(Ldarg, Parameter(intoFramebuffer, "sourceHeight")),
            Create(Conv_I4),
            Create(Call, il.Hook("VsRtx.Engine.RtxSeams", "RaiseTextureWritten")));
        Finish(intoFramebuffer);
        edits++;

        var itemStack = il.Method("Vintagestory.Client.NoObf.InventoryItemRenderer", "RenderItemStackToFrameBuffer", "Size2i", "AtlasRenderTask", "DummySlot");
        var texPos = (FieldReference) Find(itemStack, Loads("TexPos"), count: 2, description: "TexPos") [0].Operand;
        // atlasTextureId is resolved on TexPos's own type and then imported into the module.
        var atlasId = il.Module.ImportReference(texPos.FieldType.Resolve().Fields.Single(f => f.Name == "atlasTextureId"));
        var x1 = StoredAfter(itemStack, "x1");
        var y1 = StoredAfter(itemStack, "y1");
        var itemSize = StoredAfter(itemStack, "Size");
        // Before the first return, reports the item's atlas id, its integer x1 and y1 position,
        // and the square Size as both width and height.
        Before(
            itemStack,
            Find(itemStack, i => i.OpCode == Ret, description: "return") [0],
            Create(Ldarg, Parameter(itemStack, "task")),
            Create(Ldfld, texPos),
            Create(Ldfld, atlasId),
            Create(Ldloc, x1),
            Create(Conv_I4),
            Create(Ldloc, y1),
            Create(Conv_I4),
            Create(Ldloc, itemSize),
            Create(Ldloc, itemSize),
            Create(Call, il.Hook("VsRtx.Engine.RtxSeams", "RaiseTextureWritten")));
        Finish(itemStack);
        edits++;

        // Each call is replaced with a screen hook that takes the same arguments, receiver
        // included.
        edits += Replace(il, "Vintagestory.Client.NoObf.ClientSystemEntities", "OnGameTick", Calls("OnGameTick", "Entity"), "TickEntity", "float");
        edits += Replace(il, "Vintagestory.Client.NoObf.ClientSystemStartup", "HandleLevelFinalize", Calls("OnLevelFinalize", "ClientSystem"), "FinalizeSystem", "Packet_Server");
        edits += Replace(il, "Vintagestory.Common.EventManager", "TriggerGameTick", Calls("OnTriggered", "GameTickListener"), "TickListener", "long", "IWorldAccessor");

        var debug = il.Method("Vintagestory.Client.NoObf.HudDebugScreen", "OnRenderGUI", "float");
        var graph = Find(debug, Calls("DrawGraph")) [0];
        // The statement that draws the graph is skipped while HideFpsGraph is set.
        SkipWhen(debug, il.HookField("VsRtx.Engine.RtxProfile", "HideFpsGraph"), StatementStart(graph), graph);
        Finish(debug);
        edits++;

        edits += SettingsSites(il);
        edits += WindowModeSites(il);
        edits += ClickAndServerSites(il);

        var menu = il.Method("Vintagestory.Client.GuiCompositeMainMenuLeft", "Render", "float", "long", "bool", "bool");
        // The Render2DTexture call with 10f as the argument two places back. The description names
        // it the background draw.
        var background = Find(
            menu,
            i => Calls("Render2DTexture")(i) && i.Previous.Previous.OpCode == Ldc_R4 && (float) i.Previous.Previous.Operand == 10f,
            description: "the background draw") [0];
        // Only the call target changes, so MenuBackground receives the same arguments the texture
        // draw would have had.
        background.OpCode = Call;
        background.Operand = il.Hook(ScreenHooks, "MenuBackground");
        Finish(menu);
        edits++;

        var handOver = il.Method("Vintagestory.Client.GuiScreenRunningGame", "handOverRenderingToRunningGame");
        var vanilla = handOver.Body.Instructions[0];
        var invokeHandOver = Create(Callvirt, action);
        // HandingOver is a static action. When it is set it is invoked, and then the original body
        // runs. When it is null the copy is popped and the body runs directly. Either way the
        // game's hand-over still happens.
        AtEntry(
            handOver,
            Create(Ldsfld, il.HookField("VsRtx.Engine.RtxLoading", "HandingOver")),
            Create(Dup),
            Create(Brtrue, invokeHandOver),
            Create(Pop),
            Create(Br, vanilla),
            invokeHandOver);
        Finish(handOver);
        edits++;

        return edits + ScreenManagerSites(il, skip);
    }

    /// <summary>Adds borderless fullscreen as a fourth window mode</summary>
    static int WindowModeSites(ModulePatcher il)
    {
        var graphicsOptions = il.Method(SettingsType, "OnGraphicsOptions", "bool");
        // values is the "3" stored last into the mode value array. names is walked forward to the
        // Stelem_Ref of the fullscreen-ontop entry.
        var values = Find(graphicsOptions, i => i.OpCode == Ldstr && i.Operand is "3" && i.Next.OpCode == Stelem_Ref, description: "the window mode values") [0];
        var names = Find(graphicsOptions, i => i.OpCode == Ldstr && i.Operand is "windowmode-fullscreen-ontop", description: "the window mode names") [0];
        while (names.OpCode != Stelem_Ref) names = names.Next;

        foreach (var (before, text) in new[] { (values.Next, "4"), (names, "Borderless fullscreen") })
        {
            // Walks back to the Newarr of each array. The size has to be the constant 4, and the
            // anchor has to be that array's final element store.
            var array = before;
            while (array.OpCode != Newarr) array = array.Previous;
            if (!IsInt(array.Previous, 4) || before.OpCode != Stelem_Ref)
                throw new PatchException($"{graphicsOptions.FullName}: the window mode array is not four elements, ending where expected.");

            // The array is grown to five. The new element 4 is stored after the old last one, with
            // Dup keeping the array on the stack. Example: the value array gains "4" and the names
            // gain "Borderless fullscreen".
            array.Previous.Operand = 5;
            After(
                graphicsOptions,
                before,
                Create(Dup),
                Int(4),
                Create(Ldstr, text),
                Create(Stelem_Ref));
        }

        Finish(graphicsOptions);

        var assign = il.Method(SettingsType, "SetWindowMode", "int");
        var branch = Find(assign, i => i.OpCode == Switch, description: "the window mode switch") [0];
        var arms = (Instruction[]) branch.Operand;
        // Exactly three cases are required before a fourth one is appended.
        if (arms.Length != 3)
            throw new PatchException($"{assign.FullName}: the window mode switch has {arms.Length} cases, expected 3.");

        var afterSwitch = branch.Next;
        var borderless = Create(Call, il.Hook(ScreenHooks, "EnterBorderless"));
        // The borderless call and a return are placed after the instruction that follows the
        // switch. They become the target of the new fourth case, so switch value 3 calls
        // EnterBorderless and returns.
        After(assign, afterSwitch, borderless, Create(Ret));

        branch.Operand = new[] { arms[0], arms[1], arms[2], borderless };
        Finish(assign);

        var start = il.Method("Vintagestory.Client.ClientProgram", "Start", "ClientProgramArgs", "string[]");
        // The window local is read from the Ldloc that feeds the platform's window field.
        var windowLoad = Find(
            start,
            i => Stores("window")(i) && ((FieldReference) i.Operand).DeclaringType.Name == "ClientPlatformWindows",
            description: "platform.window = gamewindow") [0].Previous;
        if (windowLoad.OpCode != Ldloc)
            throw new PatchException($"{start.FullName}: the window is not stored from a local.");

        // Uses the second GameWindowMode read, and inserts before the statement that starts the
        // screen manager.
        var getter = (MethodReference) Find(start, Calls("get_GameWindowMode"), count: 2, description: "GameWindowMode reads") [1].Operand;
        var screenManagerStart = StatementStart(Find(start, Calls("Start", "ScreenManager"), description: "ScreenManager.Start") [0]);
        // With mode 4, the window goes to EnterBorderlessFullscreen and its result is popped. Any
        // other mode goes straight to the screen manager's start.
        Before(
            start,
            screenManagerStart,
            Create(Call, getter),
            Int(4),
            Create(Bne_Un, screenManagerStart),
            Create(Ldloc, (VariableDefinition) windowLoad.Operand),
            Create(Call, il.Hook("VsRtx.Engine.RtxWindow", "EnterBorderlessFullscreen")),
            Create(Pop));
        Finish(start);
        return 3;
    }

    /// <summary>Click handling, and the server's chunk column loading</summary>
    static int ClickAndServerSites(ModulePatcher il)
    {
        foreach (var method in new[] { "OnMouseDown", "OnMouseUp" })
        {
            var click = il.Method("Vintagestory.Client.GuiScreenRunningGame", method, "MouseEvent");
            After(
                click,
                Find(click, Calls("End", "FrameProfilerUtil"), description: "FrameProfiler.End") [0],
                Create(Call, il.Hook(ScreenHooks, "ClickEnded")));
            Finish(click);
        }

        var load = il.Method("Vintagestory.Server.ServerSystemSupplyChunks", "loadOrGenerateChunkColumn_OnChunkThread", "ChunkColumnLoadRequest", "int");
        var closure = load.Body.Variables[0];
        // The code below relies on the compiler's closure class being local 0.
        if (!closure.VariableType.Name.StartsWith("<>c__DisplayClass", StringComparison.Ordinal))
            throw new PatchException($"{load.FullName}: the first local is not the closure.");

        var request = load.Parameters[0];
        var enqueue = Find(load, Calls("EnqueueMainThreadTask", "ServerMain"), description: "EnqueueMainThreadTask") [0];
        var statement = StatementStart(enqueue);
        // The main-thread work is queued by the hook, which receives the supply system and the
        // request, in place of the closure-based enqueue.
        Before(
            load,
            statement,
            Create(Ldarg_0),
            Create(Ldarg, request),
            Create(Call, il.Hook("VsRtx.Engine.RtxServerSites", "EnqueueMainThreadLoad")));

        var processor = load.Body.GetILProcessor();
        var removing = statement;
        // Removes the whole statement from its start through the EnqueueMainThreadTask call. The
        // next instruction is read before each Remove, so the walk never follows a removed
        // instruction's links.
        while (true)
        {
            var next = removing.Next;
            processor.Remove(removing);
            if (removing == enqueue) break;
            removing = next;
        }

        // ToList takes a snapshot before the body is edited. Each closure.chunkRequest read
        // becomes a direct load of the request parameter.
        foreach (var use in load.Body.Instructions.Where(i => i.OpCode == Ldloc && ReferenceEquals(i.Operand, closure)).ToList())
        {
            if (use.Next.OpCode == Ldfld && use.Next.Operand is FieldReference { Name: "chunkRequest" })
            {
                use.OpCode = Ldarg;
                use.Operand = request;
                processor.Remove(use.Next);
            }
        }

        var first = load.Body.Instructions[0];
        // The first eight instructions go. The check after this throws if anything still touches
        // the closure local or any closure field.
        for (var removed = 0; removed < 8; removed++)
        {
            var next = first.Next;
            processor.Remove(first);
            first = next;
        }

        if (load.Body.Instructions.Any(
                i => ReferenceEquals(i.Operand, closure)
                    || i.Operand is FieldReference field && field.DeclaringType.Name.StartsWith("<>c__DisplayClass", StringComparison.Ordinal)))
            throw new PatchException($"{load.FullName}: something still uses the closure.");

        Finish(load);
        return 3;
    }

    /// <summary>The screen manager's start, render and main menu sites</summary>
    static int ScreenManagerSites(ModulePatcher il, FieldReference skip)
    {
        var edits = 0;
        var init = il.Method("Vintagestory.Client.ScreenManager", "DoGameInitStage1");
        // Runs before the game's first init stage, with the screen manager as argument.
        AtEntry(init, Create(Ldarg_0), Create(Call, il.Hook(ScreenHooks, "EnqueueStartGame")));
        Finish(init);
        edits++;

        var render = il.Method("Vintagestory.Client.ScreenManager", "Render", "float");
        // Both passes are skipped whole while Skip is set.
        foreach (var pass in new[] { "RenderPostprocessingEffects", "RenderFinalComposition" })
        {
            var call = Find(render, Calls(pass)) [0];
            SkipWhen(render, skip, StatementStart(call), call);
        }

        var blit = Find(render, Calls("BlitPrimaryToDefault")) [0];
        var blitStart = StatementStart(blit);
        // With Skip set, BindWindow receives the frame's width and height, and control jumps past
        // the blit call. Without Skip, the vanilla blit runs.
        Before(
            render,
            blitStart,
            Create(Ldsfld, skip),
            Create(Brfalse, blitStart),
            Create(Ldloc, Local(render, "width")),
            Create(Ldloc, Local(render, "height")),
            Create(Call, il.Hook(ScreenHooks, "BindWindow")),
            Create(Br, blit.Next));
        edits++;

        var afterBlit = StatementStart(Find(render, Calls("RenderAfterBlit")) [0]);
        // A named local, so the flag survives from GuiBegin to GuiEnd across the GUI rendering in
        // between.
        var menu = AddLocal(render, il.Module.TypeSystem.Boolean, "rtxMenu");
        // GuiBegin receives the field loaded by the second instruction of the RenderAfterBlit
        // statement. Its bool result is kept for GuiEnd.
        Before(
            render,
            afterBlit,
            Create(Ldarg_0),
            Create(Ldfld, (FieldReference) afterBlit.Next.Operand),
            Create(Call, il.Hook(ScreenHooks, "GuiBegin")),
            Create(Stloc, menu));

        var gui = Find(render, Calls("RenderToDefaultFramebuffer")) [0];
        // Closes the GUI section right after rendering to the default framebuffer, using the flag
        // GuiBegin returned.
        After(render, gui, Create(Ldloc, menu), Create(Call, il.Hook(ScreenHooks, "GuiEnd")));
        Finish(render);
        edits++;

        var mainMenu = il.Method("Vintagestory.Client.ScreenManager", "initMainMenu");
        var ret = Find(mainMenu, i => i.OpCode == Ret, description: "return") [0];
        // Before the first return, StartMainMenu receives the screen manager's api and
        // verifiedMods.
        Before(
            mainMenu,
            ret,
            Create(Ldarg_0),
            Create(Ldfld, il.Field("Vintagestory.Client.ScreenManager", "api")),
            Create(Ldarg_0),
            Create(Ldfld, il.Field("Vintagestory.Client.ScreenManager", "verifiedMods")),
            Create(Call, il.Hook("VsRtx.Engine.RtxMenu", "StartMainMenu")));
        Finish(mainMenu);
        edits++;

        return edits;
    }

    /// <summary>The settings dialog's own tab</summary>
    static int SettingsSites(ModulePatcher il)
    {
        var edits = 0;
        var bounds = il.Field(SettingsType, "rButtonBounds");
        var title = il.HookField("VsRtx.Engine.RtxSettingsTab", "Title");

        var ctor = il.Method(SettingsType, ".ctor", null);
        var developerStore = Find(ctor, Stores("dButtonBounds")) [0];
        // Walks back to just after the previous Stfld, the start of the statement that computes
        // dButtonBounds.
        var from = developerStore;
        while (from.Previous.OpCode != Stfld) from = from.Previous;

        var copy = new List<Instruction>();
        // Copies that computation and stores the copy in rButtonBounds. Clone throws on operands
        // it does not handle, such as an int or a string.
        for (var instruction = from; instruction != developerStore; instruction = instruction.Next)
            copy.Add(Clone(instruction));

        copy.Add(Create(Stfld, bounds));
        After(ctor, developerStore, copy.ToArray());
        Finish(ctor);
        edits++;

        var header = il.Method(SettingsType, "ComposerHeader", "string", "string");
        // The stores take the form dButtonBounds, value, then Stfld ParentBounds. The single value
        // instruction is copied so rButtonBounds gets the same parent.
        foreach (var load in Find(
                     header,
                     i => i.OpCode == Ldfld && i.Operand is FieldReference { Name: "dButtonBounds" } && i.Next.Next.OpCode == Stfld,
                     count: 2,
                     description: "dButtonBounds.ParentBounds ="))
        {
            var parent = load.Next.Next;
            After(
                header,
                parent,
                Create(Ldarg_0),
                Create(Ldfld, bounds),
                Clone(load.Next),
                Create(Stfld, (FieldReference) parent.Operand));
        }

        // The existing method references are reused so the inserted calls match the composer's own
        // overloads.
        var toggle = (MethodReference) Find(header, Calls("AddToggleButton"), count: 14, description: "AddToggleButton") [0].Operand;
        var addIf = (MethodReference) Find(header, Calls("AddIf"), count: 2, description: "AddIf") [0].Operand;
        var endIf = (MethodReference) Find(header, Calls("EndIf"), count: 2, description: "EndIf") [0].Operand;
        var handlerSource = header.Body.Variables[1];
        foreach (var developer in Find(header, Calls("get_DeveloperMode"), count: 2, description: "the DeveloperMode test"))
        {
            // Chains onto the composer that the surrounding fluent calls leave on the stack.
            // AddIf(Title != null) uses Cgt_Un against null as the not-null test. Then
            // AddToggleButton(Title, OptionsHandler(handler source, dialog), rButtonBounds,
            // "vspt") and EndIf follow. Without a title the tab is not added.
            Before(
                header,
                developer,
                Create(Ldsfld, title),
                Create(Ldnull),
                Create(Cgt_Un),
                Create(Callvirt, addIf),
                Create(Ldsfld, title),
                Create(Ldloc, handlerSource),
                Create(Ldarg_0),
                Create(Call, il.Hook(ScreenHooks, "OptionsHandler")),
                Create(Ldarg_0),
                Create(Ldfld, bounds),
                Create(Ldstr, "vspt"),
                Create(Call, toggle),
                Create(Callvirt, endIf));
        }

        // The call after the "developer" key is the toggle lookup. Seven instructions later come
        // the value read and then SetValue, both checked below.
        var toggleLookup = Find(
            header,
            i => i.OpCode == Ldstr && i.Operand is "developer" && i.Next.OpCode == Call && i.Next.Next.OpCode == Dup,
            description: "the developer toggle state") [0].Next;
        var valueRead = toggleLookup;
        for (var step = 0; step < 7; step++) valueRead = valueRead.Next;
        var setValue = valueRead.Next;
        if (valueRead.OpCode != Call || setValue.OpCode != Call || ((MethodReference) setValue.Operand).Name != "SetValue")
            throw new PatchException($"{header.FullName}: the developer toggle state is not shaped as expected.");

        var end = Find(header, i => i.OpCode == Ret, description: "return") [0].Previous;
        var found = Create(Ldarg_2);
        var composer = header.Body.Variables[0];
        // Before the instruction preceding the return, the "vspt" toggle is looked up on the
        // composer. If it is found, its value is set the same way as the developer toggle's. If
        // not, the null is popped and nothing happens.
        Before(
            header,
            end,
            Create(Ldloc, composer),
            Create(Ldstr, "vspt"),
            Create(Call, (MethodReference) toggleLookup.Operand),
            Create(Dup),
            Create(Brtrue, found),
            Create(Pop),
            Create(Br, end),
            found,
            Create(Ldstr, "vspt"),
            Create(Call, (MethodReference) valueRead.Operand),
            Create(Call, (MethodReference) setValue.Operand));
        edits++;

        // Swaps the call target only, so SettingsBackground takes the same arguments as
        // AddShadedDialogBG.
        Find(header, Calls("AddShadedDialogBG"), description: "the in-game background") [0].Operand = il.Hook(ScreenHooks, "SettingsBackground");
        Finish(header);
        edits++;

        var update = il.Method(SettingsType, "updateButtonBounds");
        var interfaceBounds = Find(update, Loads("iButtonBounds"), count: 3, description: "iButtonBounds");
        var developerBounds = Find(update, Loads("dButtonBounds"), count: 2, description: "dButtonBounds") [0].Previous;
        // The second and third iButtonBounds reads now target rButtonBounds. The first is kept and
        // also passed to PlaceSettingsTab.
        interfaceBounds[1].Operand = bounds;
        interfaceBounds[2].Operand = bounds;
        // Before the statement that reads dButtonBounds, PlaceSettingsTab receives the new tab's
        // bounds and the interface button's bounds.
        Before(
            update,
            developerBounds,
            Create(Ldarg_0),
            Create(Ldfld, bounds),
            Create(Ldarg_0),
            Create(Ldfld, (FieldReference) interfaceBounds[0].Operand),
            Create(Call, il.Hook(ScreenHooks, "PlaceSettingsTab")));
        Finish(update);
        edits += 3;

        var graphics = il.Method(SettingsType, "OnGraphicsOptions", "bool");
        var vanilla = graphics.Body.Instructions[0];
        // ComposeGraphics returning true means the hook built the page, and the method returns.
        // False runs the game's own page.
        AtEntry(
            graphics,
            Create(Ldarg_0),
            Create(Call, il.Hook(ScreenHooks, "ComposeGraphics")),
            Create(Brfalse, vanilla),
            Create(Ret));
        Finish(graphics);
        edits++;

        // The 2 is added on top of the edits already counted above.
        return edits + 2;
    }

    /// <summary>Replaces the one call <paramref name="call"/> finds with a call to the screen hook <paramref name="hook"/></summary>
    static int Replace(ModulePatcher il, string type, string method, Func<Instruction, bool> call, string hook, params string[] parameters)
    {
        // The hook takes the replaced call's arguments from the stack as they are, including the
        // receiver of an instance call.
        var target = il.Method(type, method, parameters);
        var replaced = Find(target, call) [0];
        replaced.OpCode = Call;
        replaced.Operand = il.Hook(ScreenHooks, hook);
        Finish(target);
        return 1;
    }

    static ParameterDefinition Parameter(MethodDefinition method, string name)
    {
        // Throws if the method has no parameter with this name.
        return method.Parameters.SingleOrDefault(p => p.Name == name)
            ?? throw new PatchException($"{method.FullName}: no parameter {name}.");
    }

    /// <summary>The local the debug information names <paramref name="name"/></summary>
    static VariableDefinition Local(MethodDefinition method, string name)
    {
        // Names come from the method's debug information, so the module's symbols have to be
        // loaded. Throws unless exactly one local has the name.
        var matches = method.Body.Variables.Where(v => method.DebugInformation.TryGetName(v, out var found) && found == name).ToList();
        if (matches.Count != 1)
            throw new PatchException($"{method.FullName}: {matches.Count} locals named {name}, expected 1.");

        return matches[0];
    }

    /// <summary>Adds a named local</summary>
    static VariableDefinition AddLocal(MethodDefinition method, TypeReference type, string name)
    {
        var local = new VariableDefinition(method.Module.ImportReference(type));
        method.Body.Variables.Add(local);
        var debug = method.DebugInformation;
        // Without an existing scope, one is created starting at the first instruction so the new
        // name can be recorded.
        debug.Scope ??= new ScopeDebugInformation(method.Body.Instructions[0], null);
        debug.Scope.Variables.Add(new VariableDebugInformation(local, name));
        return local;
    }

    /// <summary>
    /// Copies the opcode and operand into a new instruction. It handles no operand, double, field,
    /// method, local and parameter operands, and throws on any other kind.
    /// </summary>
    static Instruction Clone(Instruction instruction) => instruction.Operand switch
    {
        null => Create(instruction.OpCode),
        double value => Create(instruction.OpCode, value),
        FieldReference field => Create(instruction.OpCode, field),
        MethodReference method => Create(instruction.OpCode, method),
        VariableDefinition variable => Create(instruction.OpCode, variable),
        ParameterDefinition parameter => Create(instruction.OpCode, parameter),
        _ => throw new PatchException($"Cannot copy {instruction}.")
    };

    /// <summary>The first local stored after <paramref name="field"/> is loaded</summary>
    static VariableDefinition StoredAfter(MethodDefinition method, string field)
    {
        // Walks forward from the first load of the field. The first Stloc found names the local,
        // even if the store lies on another branch.
        for (Instruction? instruction = Find(method, Loads(field), description: field) [0]; instruction != null; instruction = instruction.Next)
        {
            if (instruction.OpCode == Stloc)
                return (VariableDefinition) instruction.Operand;
        }

        throw new PatchException($"{method.FullName}: no local stored after {field}.");
    }

    static FieldReference TextureId(ModulePatcher il, ParameterDefinition texture)
    {
        // Single throws unless the parameter's type has exactly one TextureId field.
        return il.Module.ImportReference(texture.ParameterType.Resolve().Fields.Single(f => f.Name == "TextureId"));
    }

    /// <summary>Reads whether the profiler <paramref name="profilerLoad"/> loads is enabled, as a field or a property</summary>
    static Instruction ProfilerEnabled(ModulePatcher il, Instruction profilerLoad)
    {
        // The profiler type comes from the field that profilerLoad reads. Enabled may be a field
        // or a property, and Single throws if the getter is missing.
        var type = ((FieldReference) profilerLoad.Operand).FieldType.Resolve();
        var field = type.Fields.SingleOrDefault(f => f.Name == "Enabled");
        if (field != null)
            return Create(Ldfld, il.Module.ImportReference(field));

        var getter = type.Methods.Single(m => m.Name == "get_Enabled");
        return Create(Callvirt, il.Module.ImportReference(getter));
    }

    /// <summary>Shader members the game does not expose</summary>
    static void ShaderMembers(ModulePatcher il)
    {
    }

    /// <summary>Up to four float components padded with zeros, followed by their count</summary>
    static List<Instruction> Components(List<Instruction[]> given)
    {
        // Always yields four floats and then the count. Example: two given components give a, b,
        // 0f, 0f, then 2.
        var components = given.SelectMany(c => c).ToList();
        for (var missing = given.Count; missing < 4; missing++)
            components.Add(Create(Ldc_R4, 0f));

        components.Add(Create(Ldc_I4, given.Count));
        return components;
    }

    /// <summary>Loads the 1-based argument <paramref name="index"/></summary>
    static Instruction Arg(MethodDefinition method, int index)
    {
        // Parameters leaves out this, so index 1 is the first declared parameter, the uniform name
        // in the setters.
        return Create(Ldarg, method.Parameters[index - 1]);
    }

    static Func<MethodDefinition, List<Instruction>> Scalars(bool convert, params int[] args)
    {
        // With convert set, each int argument gets Conv_R4 so every component is a float.
        return method => Components(args
            .Select(a => convert ? new[] { Arg(method, a), Create(Conv_R4) } : new[] { Arg(method, a) })
            .ToList());
    }

    static Func<MethodDefinition, List<Instruction>> Vector(int components, bool ints)
    {
        // Field references are taken from the setter's own loads of X, Y, Z and W. Example:
        // Vector(3, true) gives arg2.X, arg2.Y and arg2.Z, each converted, then 0f and 3.
        return method => Components(VectorMembers.Take(components)
            .Select(name =>
            {
                var field = (FieldReference) Find(method, Loads(name), description: "load of " + name) [0].Operand;
                return ints
                    ? new[] { Arg(method, 2), Create(Ldfld, field), Create(Conv_R4) }
                    : new[] { Arg(method, 2), Create(Ldfld, field) };
            })
            .ToList());
    }

    static Func<MethodDefinition, List<Instruction>> Values(int valuesArg, int? countArg, int factor)
    {
        // Always the array first. With a count argument, the count is multiplied by factor when
        // factor is not 1. Without one, the factor itself is the count. Example: Values(3, 2, 4)
        // gives arg3, then arg2 * 4. Values(2, null, 16) gives arg2, then 16.
        return method =>
        {
            var loads = new List<Instruction> { Arg(method, valuesArg) };
            if (countArg is int count)
            {
                loads.Add(Arg(method, count));
                if (factor != 1)
                {
                    loads.Add(Create(Ldc_I4, factor));
                    loads.Add(Create(Mul));
                }
            }
            else
            {
                loads.Add(Create(Ldc_I4, factor));
            }

            return loads;
        };
    }

    static Func<MethodDefinition, List<Instruction>> Plain(params int[] args)
    {
        // Loads the given arguments unchanged, with no padding and no count.
        return method => args.Select(a => Arg(method, a)).ToList();
    }

    /// <summary>Shader sites: uniform setters, program use, joints, textures, mesh uploads</summary>
    static int ShaderSites(ModulePatcher il)
    {
        var edits = 0;
        var silent = il.HookField("VsRtx.Engine.RtxWorldDraws", "Silent");
        var location = il.Hook(SiteHooks, "Location");

        foreach (var setter in Setters)
        {
            var method = il.Method("Vintagestory.Client.NoObf.ShaderProgramBase", setter.Name, setter.Parameters);
            // The dictionary lookup has the form ldfld uniformLocations, name, callvirt get_Item.
            var lookup = Find(
                method,
                i => i.OpCode == Callvirt && i.Operand is MethodReference { Name: "get_Item" }
                    && i.Previous.Previous.OpCode == Ldfld && i.Previous.Previous.Operand is FieldReference { Name: "uniformLocations" },
                description: "uniformLocations[name]") [0];

            // The uniformLocations load is removed and the indexer is replaced. Location then
            // receives the program and the name, and returns the location the setter goes on to
            // use.
            method.Body.GetILProcessor().Remove(lookup.Previous.Previous);
            lookup.OpCode = Call;
            lookup.Operand = location;

            // Built before AtEntry, so Brfalse targets the setter's original first instruction.
            // While Silent is set, the hook receives the program, the name and the setter's
            // values, and the setter returns.
            var redirect = new List<Instruction>
            {
                Create(Ldsfld, silent),
                Create(Brfalse, method.Body.Instructions[0]),
                Create(Ldarg_0),
                Arg(method, 1)
            };
            // Example for the Vec2f overload: the argument list is v.X, v.Y, 0f, 0f, 2, so the
            // Uniform hook receives program, name, v.X, v.Y, 0f, 0f, 2.
            redirect.AddRange(setter.Arguments(method));
            redirect.Add(Create(Call, il.Hook(SiteHooks, setter.Helper)));
            redirect.Add(Create(Ret));
            AtEntry(method, redirect.ToArray());
            Finish(method);
            edits++;
        }

        var use = il.Method("Vintagestory.Client.NoObf.ShaderProgramBase", "Use");
        var useProgram = StatementStart(Find(use, Calls("UseProgram", "GL")) [0]);
        // Only the UseProgram statement is guarded, so anything before it still runs while Silent
        // is set.
        Before(
            use,
            useProgram,
            Create(Ldsfld, silent),
            Create(Brfalse, useProgram),
            Create(Ldarg_0),
            Create(Call, il.Hook(SiteHooks, "Use")),
            Create(Ret));
        Finish(use);
        edits++;

        var stop = il.Method("Vintagestory.Client.NoObf.ShaderProgramBase", "Stop");
        AtEntry(
            stop,
            Create(Ldsfld, silent),
            Create(Brfalse, stop.Body.Instructions[0]),
            Create(Ldarg_0),
            Create(Call, il.Hook(SiteHooks, "Stop")),
            Create(Ret));
        Finish(stop);
        edits++;

        var joints = il.Method("Vintagestory.Client.NoObf.UBO", "Update", "object", "int", "int");
        // UpdateJoints receives the three arguments but not the UBO instance.
        AtEntry(
            joints,
            Create(Ldsfld, silent),
            Create(Brfalse, joints.Body.Instructions[0]),
            Arg(joints, 1),
            Arg(joints, 2),
            Arg(joints, 3),
            Create(Call, il.Hook(SiteHooks, "UpdateJoints")),
            Create(Ret));
        Finish(joints);
        edits++;

        var bind = il.Method("Vintagestory.Client.RenderAPIBase", "BindTexture2d", "int");
        AtEntry(
            bind,
            Create(Ldsfld, silent),
            Create(Brfalse, bind.Body.Instructions[0]),
            Arg(bind, 1),
            Create(Call, il.Hook(SiteHooks, "BindTexture")),
            Create(Ret));
        Finish(bind);
        edits++;

        var upload = il.Method("Vintagestory.Client.RenderAPIBase", "UploadMesh", "MeshData");
        // Dup copies the return value. The hook takes the copy and the MeshData, and the original
        // value stays on the stack for the return.
        Before(
            upload,
            Find(upload, i => i.OpCode == Ret, description: "return") [0],
            Create(Dup),
            Arg(upload, 1),
            Create(Call, il.Hook(SiteHooks, "AfterUploadMesh")));
        Finish(upload);
        edits++;

        var multi = il.Method("Vintagestory.Client.RenderAPIBase", "UploadMultiTextureMesh", "MeshData");
        // The first array element store. Locals 0, 1 and 2 are taken as the parts, the mesh refs
        // and the loop index.
        var stored = Find(multi, i => i.OpCode == Stelem_Ref, description: "meshrefs[i] = ...") [0];
        var parts = multi.Body.Variables[0];
        var meshRefs = multi.Body.Variables[1];
        var index = multi.Body.Variables[2];
        // After each meshrefs[i] store, the hook receives the new ref and the part it came from.
        After(
            multi,
            stored,
            Create(Ldloc, meshRefs),
            Create(Ldloc, index),
            Create(Ldelem_Ref),
            Create(Ldloc, parts),
            Create(Ldloc, index),
            Create(Ldelem_Ref),
            Create(Call, il.Hook(SiteHooks, "AfterUploadPart")));
        Before(
            multi,
            Find(multi, i => i.OpCode == Ret, description: "return") [0],
            Create(Dup),
            Arg(multi, 1),
            Create(Call, il.Hook(SiteHooks, "AfterUploadMultiTextureMesh")));
        Finish(multi);
        edits++;

        var update = il.Method("Vintagestory.Client.RenderAPIBase", "UpdateMesh", "MeshRef", "MeshData");
        // Before the first return, the hook receives the mesh ref and the data it was updated
        // with.
        Before(
            update,
            Find(update, i => i.OpCode == Ret, description: "return") [0],
            Arg(update, 1),
            Arg(update, 2),
            Create(Call, il.Hook(SiteHooks, "AfterUpdateMesh")));
        Finish(update);
        edits++;

        return edits;
    }

    /// <summary>Window members the game does not expose</summary>
    static void WindowMembers(ModulePatcher il)
    {
    }

    /// <summary>Window sites: the window system, Wayland, pixel sizes, scaling, the cursor</summary>
    static int WindowSites(ModulePatcher il)
    {
        var edits = 0;

        var start = il.Method("Vintagestory.Client.ClientProgram", "Start", "ClientProgramArgs", "string[]");
        var init = Find(
            start,
            i => i.OpCode == Newobj && ((MethodReference) i.Operand).DeclaringType.Name == "ClientPlatformWindows",
            description: "new ClientPlatformWindows") [0];
        // Runs before the statement that creates the platform, so the window system is chosen
        // before any window exists.
        Before(start, StatementStart(init), Create(Call, il.Hook("VsRtx.Engine.RtxWindow", "ChooseWindowSystem")));
        edits++;

        var isWayland = il.Hook("VsRtx.Engine.RtxWindow", "IsWayland");
        // The first RuntimeEnv.IsWaylandSession read in each method becomes an IsWayland call.
        // Each method is finished here, ClientProgram.Start included.
        foreach (var method in new[]
        {
            start,
            il.Method("Vintagestory.Client.NoObf.GameWindowNative", ".ctor", "GameWindowSettings", "NativeWindowSettings"),
            il.Method("Vintagestory.Client.NoObf.ClientPlatformWindows", "set_MouseGrabbed", "bool")
        })
        {
            var session = Find(
                method,
                i => i.OpCode == Ldsfld && i.Operand is FieldReference { Name: "IsWaylandSession", DeclaringType.Name: "RuntimeEnv" },
                description: "RuntimeEnv.IsWaylandSession") [0];
            session.OpCode = Call;
            session.Operand = isWayland;
            Finish(method);
            edits++;
        }

        var pixelSize = il.Hook("VsRtx.Engine.RtxWindow", "PixelSize");
        // Each row gives the type, the method name, how many ClientSize reads its overloads must
        // contain, and which of them to replace (null for all). Window_Resize must have 17 reads,
        // of which six are replaced.
        foreach (var (type, name, reads, only) in new (string, string, int, int[]?)[]
        {
            ("Vintagestory.Client.NoObf.ClientPlatformWindows", "Start", 2, null),
            ("Vintagestory.Client.NoObf.ClientPlatformWindows", "Window_Resize", 17, new[] { 9, 10, 13, 14, 15, 16 }),
            ("Vintagestory.Client.NoObf.ClientPlatformWindows", "SaveScreenshot", 2, null),
            ("Vintagestory.Client.NoObf.ClientPlatformWindows", "GrabScreenshot", 2, null),
            ("Vintagestory.Client.NoObf.ClientPlatformWindows", "SetupDefaultFrameBuffers", 3, null),
            ("Vintagestory.Client.NoObf.ClientPlatformWindows", "LoadFrameBuffer", 10, null),
            ("Vintagestory.Client.NoObf.ClientPlatformWindows", "UnloadFrameBuffer", 2, null),
            ("Vintagestory.Client.NoObf.ClientPlatformWindows", "RenderPostprocessingEffects", 10, null),
            ("Vintagestory.Client.NoObf.ClientPlatformWindows", "RenderFinalComposition", 2, null),
            ("Vintagestory.Client.NoObf.ClientPlatformWindows", "BlitPrimaryToDefault", 2, null),
            ("Vintagestory.Client.ClientProgram", "Start", 2, null),
            ("Vintagestory.ClientNative.Screenshot", "GrabScreenshot", 2, null)
        })
        {
            edits += PixelSizes(il.Type(type), name, reads, only, pixelSize);
        }

        var window = il.Field("Vintagestory.Client.NoObf.ClientPlatformWindows", "window");
        var platformStart = il.Method("Vintagestory.Client.NoObf.ClientPlatformWindows", "Start", null);
        // ResizeOnScaleChange receives the window after the Resize subscription.
        var resized = Find(platformStart, Calls("add_Resize"), description: "window.Resize +=") [0];
        After(
            platformStart,
            resized,
            Create(Ldarg_0),
            Create(Ldfld, window),
            Create(Call, il.Hook("VsRtx.Engine.RtxWindow", "ResizeOnScaleChange")));
        Finish(platformStart);
        edits++;

        var toPixels = il.Hook("VsRtx.Engine.RtxWindow", "ToPixels");
        var mouse = il.Method("Vintagestory.Client.NoObf.ClientPlatformWindows", "UpdateMousePosition");
        // Finds the MouseDelta call that InputSites inserted, together with its two Ldloca
        // arguments.
        var delta = Find(mouse, Calls("MouseDelta"), description: "RtxInputSites.MouseDelta") [0];
        var xdelta = delta.Previous.Previous;
        var ydelta = delta.Previous;
        if (xdelta.OpCode != Ldloca || ydelta.OpCode != Ldloca)
            throw new PatchException($"{mouse.FullName}: MouseDelta's arguments are not the two deltas' addresses.");

        // Before MouseDelta, ToPixels can rewrite both deltas by address, so MouseDelta sees
        // converted values.
        Before(
            mouse,
            xdelta,
            Create(Ldarg_0),
            Create(Ldfld, window),
            Create(Ldloca, (VariableDefinition) xdelta.Operand),
            Create(Ldloca, (VariableDefinition) ydelta.Operand),
            Create(Call, toPixels));
        Finish(mouse);
        edits++;

        var cursor = il.Method("Vintagestory.Client.NoObf.ClientPlatformWindows", "LoadMouseCursor", "string", "int", "int", "BitmapRef");
        var scale = Find(cursor, Calls("get_GUIScale"), description: "ClientSettings.GUIScale") [0];
        // The hook takes the GUI scale that was just read and the window, and returns the scale
        // the cursor code uses.
        After(
            cursor,
            scale,
            Create(Ldarg_0),
            Create(Ldfld, window),
            Create(Call, il.Hook("VsRtx.Engine.RtxWindow", "CursorScale")));
        Finish(cursor);
        edits++;

        var resize = il.Method("Vintagestory.Client.NoObf.ClientPlatformWindows", "Window_Resize");
        // The GameWindowMode read that is compared with 3. store is the first Stloc after it.
        var fullscreen = Find(
            resize,
            i => Calls("get_GameWindowMode")(i) && IsInt(i.Next, 3),
            description: "the fullscreen arm's mode test") [0];
        var store = fullscreen;
        while (store.OpCode != Stloc)
            store = store.Next ?? throw new PatchException($"{resize.FullName}: no store after the fullscreen arm.");

        var modeGetter = (MethodReference) fullscreen.Operand;
        // Mode 4 stores 4 straight away and skips the fullscreen comparison. Example: mode 3
        // branches to the original read and its test.
        Before(resize, fullscreen, Create(Call, modeGetter), Int(4), Create(Bne_Un, fullscreen), Int(4), Create(Br, store));
        Finish(resize);
        edits++;

        var position = il.Method("Vintagestory.Client.NoObf.ClientPlatformWindows", "SetMousePosition", "float", "float");
        // Passed by address, so the body works on the converted coordinates from the start.
        Before(
            position,
            position.Body.Instructions[0],
            Create(Ldarg_0),
            Create(Ldfld, window),
            Create(Ldarga, position.Parameters[0]),
            Create(Ldarga, position.Parameters[1]),
            Create(Call, toPixels));
        Finish(position);
        edits++;

        return edits;
    }

    /// <summary>Replaces reads of the native window's ClientSize with <paramref name="pixelSize"/></summary>
    static int PixelSizes(TypeDefinition type, string name, int reads, int[]? only, MethodReference pixelSize)
    {
        // Every overload with the name that has a body. The count below covers all of them
        // together.
        var methods = type.Methods.Where(m => m.Name == name && m.HasBody).ToArray();
        foreach (var method in methods)
            method.Body.SimplifyMacros();

        var all = methods.SelectMany(m => m.Body.Instructions)
                         .Where(
                             i => (i.OpCode == Call || i.OpCode == Callvirt)
                                 && i.Operand is MethodReference { Name: "get_ClientSize", DeclaringType.Name: "NativeWindow" })
                         .ToArray();

        // The count is a tripwire: any change in the number of ClientSize reads stops the patch.
        if (all.Length != reads)
            throw new PatchException($"{type.FullName}.{name}: {all.Length} reads of the window's ClientSize, expected {reads}.");

        var indices = only ?? Enumerable.Range(0, reads).ToArray();
        foreach (var index in indices)
        {
            // A call in place of a call or callvirt. PixelSize receives the window the getter
            // would have read, and its result takes the getter's place.
            all[index].OpCode = Call;
            all[index].Operand = pixelSize;
        }

        foreach (var method in methods)
            Finish(method);

        return indices.Length;
    }

    /// <summary>
    /// The order of this list fixes the component order that Vector passes to the hooks.
    /// </summary>
    static readonly string[] VectorMembers = { "X", "Y", "Z", "W" };

    /// <summary>The shader's uniform setters, and how each one's values reach its hook</summary>
    static readonly Setter[] Setters =
    {
        new("Uniform", new[] { "string", "float" }, "Uniform", Scalars(false, 2)),
        new("Uniform", new[] { "string", "int" }, "Uniform", Scalars(true, 2)),
        new("Uniform", new[] { "string", "int", "float[]" }, "Uniforms", Values(3, 2, 1)),
        new("Uniform", new[] { "string", "Vec2f" }, "Uniform", Vector(2, false)),
        new("Uniform", new[] { "string", "Vec2i" }, "Uniform", Vector(2, true)),
        new("Uniform", new[] { "string", "float", "float" }, "Uniform", Scalars(false, 2, 3)),
        new("Uniform", new[] { "string", "Vec3f" }, "Uniform", Vector(3, false)),
        new("Uniform", new[] { "string", "Vec3i" }, "Uniform", Vector(3, true)),
        new("Uniform", new[] { "string", "float", "float", "float" }, "Uniform", Scalars(false, 2, 3, 4)),
        new("Uniform", new[] { "string", "Vec4f" }, "Uniform", Vector(4, false)),
        new("Uniform", new[] { "string", "float", "float", "float", "float" }, "Uniform", Scalars(false, 2, 3, 4, 5)),
        new("Uniforms2", new[] { "string", "int", "float[]" }, "Uniforms", Values(3, 2, 2)),
        new("Uniforms3", new[] { "string", "int", "float[]" }, "Uniforms", Values(3, 2, 3)),
        new("Uniforms4", new[] { "string", "int", "float[]" }, "Uniforms", Values(3, 2, 4)),
        new("UniformMatrix", new[] { "string", "float[]" }, "Uniforms", Values(2, null, 16)),
        new("UniformMatrix", new[] { "string", "Matrix4&" }, "UniformMatrix", Plain(2)),
        new("UniformMatrices4x3", new[] { "string", "int", "float[]" }, "Uniforms", Values(3, 2, 12)),
        new("UniformMatrices", new[] { "string", "int", "float[]" }, "Uniforms", Values(3, 2, 16)),
        new("BindTexture2D", new[] { "string", "int", "int" }, "Texture", Plain(2, 3)),
        new("BindTextureCube", new[] { "string", "int", "int" }, "Texture", Plain(2, 3))
    };

    /// <summary>
    /// Name and Parameters pick the overload, Helper names the hook in RtxShaderSites, and
    /// Arguments builds the value loads that follow the program and the name.
    /// </summary>
    sealed record Setter(string Name, string[] Parameters, string Helper, Func<MethodDefinition, List<Instruction>> Arguments);
}
