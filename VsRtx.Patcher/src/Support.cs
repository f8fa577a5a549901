/*
 * Locates methods, fields and instructions in a loaded Cecil module and splices new IL around
 * them, raising PatchException whenever a lookup finds zero or several matches. Method expands
 * each body's short branch forms before it is returned, so inserted code cannot push a short jump
 * out of range, and Finish shortens them again once editing is done. Before, AtEntry, SkipWhen and
 * ReturnWhen move existing jump targets and exception-block boundaries onto the inserted code,
 * while After leaves them where they are. StatementStart walks backwards by stack depth to find
 * where an expression begins, so code can be placed in front of a whole statement.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace VsRtx.Patcher;

// A failure that names what the patcher could not do, so nothing is a raw crash with a stack trace
// as its message.
internal sealed class PatchException(string message) : Exception(message);

// Finds things in a game's IL and puts new IL next to them, by what the code says rather than where
// it is. A build of the game that named things differently would be refused by name, instead of
// being edited at a place that no longer holds what the edit was written against.
internal sealed class ModulePatcher(ModuleDefinition module)
{
    public ModuleDefinition Module { get; } = module;

    /// <summary>
    /// A missing type comes back from GetType as null and is turned into a named failure here.
    /// </summary>
    public TypeDefinition Type(string fullName)
        => Module.GetType(fullName) ?? throw new PatchException($"No type {fullName}.");

    /// <summary>
    /// With no parameter names given, params yields an empty array, so only a parameterless
    /// overload matches; passing null explicitly matches every overload of the name.
    /// </summary>
    public MethodDefinition Method(string type, string name, params string[] parameters)
    {
        var found = Type(type).Methods
            .Where(m => m.Name == name
                     && (parameters == null || m.Parameters.Select(p => ShortName(p.ParameterType)).SequenceEqual(parameters)))
            .ToList();
        if (found.Count != 1)
            throw new PatchException($"{type}.{name}({string.Join(", ", parameters ?? ["..."])}): "
                                   + $"{found.Count} matches, expected 1.");
        // Expands short branch and load forms so later insertions cannot overflow one-byte jump
        // offsets; call Finish on the method after its last edit.
        found[0].Body.SimplifyMacros();
        return found[0];
    }

    public FieldDefinition Field(string type, string name)
        => Type(type).Fields.SingleOrDefault(f => f.Name == name)
         ?? throw new PatchException($"No field {type}.{name}.");

    // What the game calls into: a public method a patch points its new or replacement code at. A
    // build that renames or drops one is refused here, instead of being called into where it no
    // longer is.
    public MethodReference Hook(string type, string name)
    {
        // Only the name is compared, so an overloaded hook name is refused rather than one
        // overload being chosen.
        var found = Type(type).Methods.Where(m => m.Name == name).ToList();
        if (found.Count != 1)
            throw new PatchException($"Hook {type}.{name}: {found.Count} matches, expected 1.");
        return found[0];
    }

    // What the game calls into, when what it calls may be a field: a delegate the game fires
    // rather than a method it names. Checked like a field, by name.
    public FieldReference HookField(string type, string name) => Field(type, name);

    // C# names of the types a method takes, so an anchor reads as it is written.
    public static string ShortName(TypeReference type) => type switch
    {
        ByReferenceType r => ShortName(r.ElementType) + "&",
        ArrayType a => ShortName(a.ElementType) + "[]",
        GenericInstanceType g => g.ElementType.Name.Split('`')[0] + "<"
                               + string.Join(",", g.GenericArguments.Select(ShortName)) + ">",
        _ when type.MetadataType == MetadataType.Double => "double",
        _ when type.MetadataType == MetadataType.Single => "float",
        _ when type.MetadataType == MetadataType.Int32 => "int",
        _ when type.MetadataType == MetadataType.Int64 => "long",
        _ when type.MetadataType == MetadataType.String => "string",
        _ when type.MetadataType == MetadataType.Boolean => "bool",
        _ when type.MetadataType == MetadataType.Object => "object",
        _ when type.MetadataType == MetadataType.Byte => "byte",
        _ when type.MetadataType == MetadataType.UInt16 => "ushort",
        _ => type.Name
    };

    /// <summary>
    /// Returns every match, and throws unless there are exactly count of them; with count 0
    /// it returns an empty list and proves the anchor is absent.
    /// </summary>
    public static List<Instruction> Find(
        MethodDefinition method, Func<Instruction, bool> match, int count = 1, string description = null)
    {
        var found = method.Body.Instructions.Where(match).ToList();
        if (found.Count != count)
            throw new PatchException($"{method.FullName}: {description ?? "anchor"} matched {found.Count} times, "
                                   + $"expected {count}.");
        return found;
    }

    // A method referred to the way the game's own code refers to it.
    public static Func<Instruction, bool> Calls(string name, string declaringType = null)
        => i => (i.OpCode == OpCodes.Call || i.OpCode == OpCodes.Callvirt)
             && i.Operand is MethodReference r && r.Name == name
             && (declaringType == null || r.DeclaringType.Name == declaringType);

    public static Func<Instruction, bool> Stores(string field)
        => i => (i.OpCode == OpCodes.Stfld || i.OpCode == OpCodes.Stsfld)
             && i.Operand is FieldReference r && r.Name == field;

    public static Func<Instruction, bool> Loads(string field)
        => i => (i.OpCode == OpCodes.Ldfld || i.OpCode == OpCodes.Ldsfld)
             && i.Operand is FieldReference r && r.Name == field;

    // Code runs before the instruction it names, so a jump that arrives there arrives at it.
    public static void Before(MethodDefinition method, Instruction at, params Instruction[] code)
    {
        // Returning early here also keeps code[0] from being read on an empty array.
        if (code.Length == 0) return;
        var il = method.Body.GetILProcessor();
        foreach (var instruction in code) il.InsertBefore(at, instruction);
        Retarget(method, at, code[0], new HashSet<Instruction>(code));
    }

    /// <summary>
    /// Nothing is retargeted, so a jump to at.Next still lands on the old next instruction and
    /// skips the inserted code, and a try that ended at at.Next now also covers it.
    /// </summary>
    public static void After(MethodDefinition method, Instruction at, params Instruction[] code)
    {
        var il = method.Body.GetILProcessor();
        var last = at;
        foreach (var instruction in code) { il.InsertAfter(last, instruction); last = instruction; }
    }

    public static void AtEntry(MethodDefinition method, params Instruction[] code)
        => Before(method, method.Body.Instructions[0], code);

    /// <summary>
    /// Instructions are matched by identity, so jumps that arrived at the anchor now arrive at the
    /// first inserted instruction and run the new code on every path that reached the anchor.
    /// </summary>
    static void Retarget(MethodDefinition method, Instruction from, Instruction to, HashSet<Instruction> inserted)
    {
        foreach (var instruction in method.Body.Instructions)
        {
            if (inserted.Contains(instruction)) continue;          // the patch's own branch keeps its target
            if (ReferenceEquals(instruction.Operand, from))
            {
                instruction.Operand = to;
                continue;
            }

            // A switch lists its targets in a table, so check the table, not only the
            // single-target operands.
            if (instruction.Operand is Instruction[] targets)
                instruction.Operand = targets.Select(t => ReferenceEquals(t, from) ? to : t).ToArray();
        }
        // A try, handler or filter that began at the anchor now begins at the new code and covers
        // it; an exclusive end at the anchor moves too, so the new code stays outside the block
        // that ended there.
        foreach (var handler in method.Body.ExceptionHandlers)
        {
            if (ReferenceEquals(handler.TryStart, from)) handler.TryStart = to;
            if (ReferenceEquals(handler.HandlerStart, from)) handler.HandlerStart = to;
            if (ReferenceEquals(handler.FilterStart, from)) handler.FilterStart = to;
            if (ReferenceEquals(handler.TryEnd, from)) handler.TryEnd = to;
            if (ReferenceEquals(handler.HandlerEnd, from)) handler.HandlerEnd = to;
        }
    }

    // The first instruction of the expression that ends at `end`, by counting the stack it leaves:
    // whatever `end` pops, what those instructions push has to make up, and no further.
    public static Instruction StatementStart(Instruction end)
    {
        // Follows Previous links only, not jumps, so it assumes straight-line code; when end pops
        // nothing, end itself is returned.
        var need = Pops(end);
        Instruction i = end;
        while (need > 0)
        {
            i = i.Previous ?? throw new PatchException($"No statement start before {end}.");
            // For example, for call void F(int,int) need starts at 2; ldc.i4 before it brings need
            // to 1, and ldloc.0 before that brings it to 0 and is returned.
            need += Pops(i) - Pushes(i);
        }
        return i;
    }

    static int Pops(Instruction instruction)
    {
        // Calls count their parameters plus this, except newobj, whose object is created by the
        // instruction rather than popped.
        if (instruction.Operand is MethodReference method
            && instruction.OpCode.FlowControl == FlowControl.Call)
            return method.Parameters.Count + (method.HasThis && instruction.OpCode != OpCodes.Newobj ? 1 : 0);
        // Variable pops that are not method calls, such as ret, and calli, whose operand is not a
        // MethodReference, reach the default and throw.
        return instruction.OpCode.StackBehaviourPop switch
        {
            StackBehaviour.Pop0 => 0,
            StackBehaviour.Pop1 or StackBehaviour.Popi or StackBehaviour.Popref => 1,
            StackBehaviour.Pop1_pop1 or StackBehaviour.Popi_pop1 or StackBehaviour.Popref_pop1
          or StackBehaviour.Popi_popi or StackBehaviour.Popi_popi8 or StackBehaviour.Popi_popr4
          or StackBehaviour.Popi_popr8 or StackBehaviour.Popref_popi => 2,
            StackBehaviour.Popi_popi_popi or StackBehaviour.Popref_popi_popi
          or StackBehaviour.Popref_popi_popi8 or StackBehaviour.Popref_popi_popr4
          or StackBehaviour.Popref_popi_popr8 or StackBehaviour.Popref_popi_popref => 3,
            _ => throw new PatchException($"Cannot tell how much {instruction} pops."),
        };
    }

    static int Pushes(Instruction instruction)
    {
        if (instruction.Operand is MethodReference method
            && instruction.OpCode.FlowControl == FlowControl.Call)
            return instruction.OpCode == OpCodes.Newobj || method.ReturnType.MetadataType != MetadataType.Void
                ? 1 : 0;
        // Push1_push1 is dup's two values; every other non-zero push counts as one.
        return instruction.OpCode.StackBehaviourPush == StackBehaviour.Push0 ? 0
             : instruction.OpCode.StackBehaviourPush == StackBehaviour.Push1_push1 ? 2 : 1;
    }

    // Run the method's own body under the flag being off: jump to after the run when it is set.
    public static void SkipWhen(MethodDefinition method, FieldReference flag, Instruction first, Instruction last)
    {
        // last.Next is read before anything is inserted, and jumps into first now pass through the
        // flag check as well.
        Before(method, first,
               Instruction.Create(OpCodes.Ldsfld, flag),
               Instruction.Create(OpCodes.Brtrue, last.Next ??
                   throw new PatchException(method.FullName + ": nothing after the run to join at.")));
    }

    public static void ReturnWhen(MethodDefinition method, FieldReference flag)
    {
        // The old first instruction is captured before AtEntry moves it, so brfalse continues into
        // the original body; existing jumps back to it now repeat the check.
        var first = method.Body.Instructions[0];
        var check = Instruction.Create(OpCodes.Ldsfld, flag);
        AtEntry(method, check,
                        Instruction.Create(OpCodes.Brfalse, first),
                        Instruction.Create(OpCodes.Ret));
        // The ret may not sit inside a protected region, so a try that began at the old first
        // instruction keeps beginning there.
        foreach (var handler in method.Body.ExceptionHandlers)
            if (ReferenceEquals(handler.TryStart, check)) handler.TryStart = first;
    }

    /// <summary>
    /// Shortens branches and loads back to their compact forms where the operands fit, undoing the
    /// expansion made in Method.
    /// </summary>
    public static void Finish(MethodDefinition method) => method.Body.OptimizeMacros();
}
