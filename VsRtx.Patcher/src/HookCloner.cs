/*
 * Copies every type from the source module into the target module and rewrites each type, method
 * and field reference so that it points at either the new copies, the target's existing
 * definitions or imported references. CloneAll runs in three passes. It first creates empty shells
 * so that hook types can be resolved, then adds members so that the method and field maps are
 * complete, and only then copies bodies that may refer to any of them. The dictionaries map each
 * source definition to its clone and are shared by every pass. Type, Method and Field translate a
 * source reference into one that is valid in the target, given a generic context.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace VsRtx.Patcher;

internal sealed class HookCloner
{
    private readonly ModuleDefinition target, source;
    private readonly string engineAssembly;
    /// <summary>
    /// Filled by Shell for every top-level and nested source type, keyed by the source definition;
    /// Type resolves hook references through it.
    /// </summary>
    private readonly Dictionary<TypeDefinition, TypeDefinition> types = new();
    /// <summary>
    /// Filled by Members; property and event accessors, overrides and Method all look up clones
    /// here.
    /// </summary>
    private readonly Dictionary<MethodDefinition, MethodDefinition> methods = new();
    /// <summary>
    /// Filled by Members; Field prefers a clone from here over a search by name.
    /// </summary>
    private readonly Dictionary<FieldDefinition, FieldDefinition> fields = new();

    public HookCloner(ModuleDefinition target, ModuleDefinition source)
    {
        this.target = target;
        this.source = source;
        // Used by IsEngine: a reference counts as an engine type only when its scope names this
        // exact assembly.
        this.engineAssembly = target.Assembly.Name.Name;
    }

    public IReadOnlyList<string> CloneAll()
    {
        var cloned = source.Types
            .Where(t => t.Name != "<Module>" && !IsEmbeddedCompilerType(t))
            .ToList();
        foreach (var type in cloned)
        {
            // The check runs inside the loop, so it throws on the first source type whose full
            // name the target already has, other than the compiler's data holder, renamed below.
            if (type.Name != "<PrivateImplementationDetails>" && this.target.GetType(type.FullName) is not null)
                throw new PatchException("The engine already has a type " + type.FullName + ": is this DLL patched already?");
            // Top-level shells only are added to target.Types; nested shells are attached to their
            // parent inside Shell.
            var shell = Shell(type, null);
            if (type.Name == "<PrivateImplementationDetails>")
                shell.Name += "{" + this.source.Mvid.ToString().ToUpperInvariant() + "}";
            this.target.Types.Add(shell);
        }
        // By now the map holds every top-level and nested shell, so every copied type receives its
        // members.
        foreach (var pair in this.types.ToList())
            Members(pair.Key, pair.Value);
        // Bodies come last because their operands may name any cloned method or field, and those
        // must already be in the maps.
        foreach (var pair in this.methods)
            Body(pair.Key, pair.Value);
        // Only top-level type names are returned, and nested types are not listed separately.
        return cloned.Select(t => t.FullName).ToList();
    }

    private ModuleReference ModuleReference(string name)
    {
        // Names compare case-insensitively, so "Foo.dll" and "foo.dll" share one module reference
        // instead of adding a duplicate.
        var existing = this.target.ModuleReferences.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
            return existing;
        var reference = new ModuleReference(name);
        this.target.ModuleReferences.Add(reference);
        return reference;
    }

    // The compiler emits copies of `record`, `init`, `nullable` &c. into anything that uses them. The
    // engine will have its own (or the same), so skip the hook's copies and point at the engine's.
    private static bool IsEmbeddedCompilerType(TypeDefinition type)
    {
        var ns = type.Namespace;
        // The namespace must match exactly; a deeper namespace such as
        // "System.Runtime.CompilerServices.X" is not skipped.
        return ns == "Microsoft.CodeAnalysis" || ns == "System.Runtime.CompilerServices";
    }

    /// <summary>
    /// Creates a type with its name, flags, layout and generic parameters but no members. It
    /// registers the clone in the map before recursing, so nested shells and their parent are all
    /// mapped.
    /// </summary>
    private TypeDefinition Shell(TypeDefinition type, TypeDefinition declaring)
    {
        var clone = new TypeDefinition(type.Namespace, type.Name, type.Attributes)
        {
            PackingSize = type.PackingSize,
            ClassSize = type.ClassSize,
        };
        this.types[type] = clone;
        foreach (var p in type.GenericParameters)
            clone.GenericParameters.Add(new GenericParameter(p.Name, clone) { Attributes = p.Attributes });
        foreach (var nested in type.NestedTypes)
            clone.NestedTypes.Add(Shell(nested, clone));
        return clone;
    }

    private void Members(TypeDefinition from, TypeDefinition to)
    {
        // The clone is the generic context, so a base such as Base<T> binds T to the clone's own
        // parameter.
        to.BaseType = from.BaseType is null ? null : Type(from.BaseType, to);
        Constraints(from, to);
        foreach (var i in from.Interfaces)
            to.Interfaces.Add(new InterfaceImplementation(Type(i.InterfaceType, to)));

        foreach (var field in from.Fields)
        {
            var clone = new FieldDefinition(field.Name, field.Attributes, Type(field.FieldType, to));
            if (field.HasConstant)
                clone.Constant = field.Constant;
            // Only non-empty field data is copied; a null or zero-length InitialValue leaves the
            // clone without one.
            if (field.InitialValue is { Length: > 0 })
                clone.InitialValue = field.InitialValue;
            Attributes(field, clone, to);
            to.Fields.Add(clone);
            this.fields[field] = clone;
        }
        foreach (var method in from.Methods)
        {
            // Void is a placeholder; the real return type is set once the method has been added
            // and owns its generic parameters.
            var clone = new MethodDefinition(method.Name, method.Attributes, this.target.TypeSystem.Void)
            {
                ImplAttributes = method.ImplAttributes,
                HasThis = method.HasThis,
                ExplicitThis = method.ExplicitThis,
                CallingConvention = method.CallingConvention,
                SemanticsAttributes = method.SemanticsAttributes,
            };
            foreach (var p in method.GenericParameters)
                clone.GenericParameters.Add(new GenericParameter(p.Name, clone) { Attributes = p.Attributes });
            // Add the method before reading its signature, so generic parameters have an owner.
            to.Methods.Add(clone);
            Constraints(method, clone);
            clone.ReturnType = Type(method.ReturnType, clone);
            foreach (var p in method.Parameters)
            {
                // Translated with the method clone as context, so both method and type generic
                // parameters map by position.
                var parameter = new ParameterDefinition(p.Name, p.Attributes, Type(p.ParameterType, clone));
                if (p.HasConstant)
                    parameter.Constant = p.Constant;
                if (p.HasMarshalInfo)
                    parameter.MarshalInfo = p.MarshalInfo;
                Attributes(p, parameter, clone);
                clone.Parameters.Add(parameter);
            }
            if (method.HasPInvokeInfo)
                clone.PInvokeInfo = new PInvokeInfo(method.PInvokeInfo.Attributes, method.PInvokeInfo.EntryPoint, this.ModuleReference(method.PInvokeInfo.Module.Name));
            if (method.MethodReturnType.HasMarshalInfo)
                clone.MethodReturnType.MarshalInfo = method.MethodReturnType.MarshalInfo;
            Attributes(method, clone, clone);
            this.methods[method] = clone;
        }
        // Overrides refer to methods already added, so do these in a second pass.
        foreach (var method in from.Methods.Where(m => m.HasOverrides))
            foreach (var overridden in method.Overrides)
                this.methods[method].Overrides.Add(this.Method(overridden, this.methods[method]));
        foreach (var property in from.Properties)
        {
            // Accessors are looked up in the methods map, which already holds every method of this
            // type because the methods loop ran first.
            var clone = new PropertyDefinition(property.Name, property.Attributes, Type(property.PropertyType, to))
            {
                GetMethod = property.GetMethod is null ? null : this.methods[property.GetMethod],
                SetMethod = property.SetMethod is null ? null : this.methods[property.SetMethod],
            };
            Attributes(property, clone, to);
            to.Properties.Add(clone);
        }
        foreach (var @event in from.Events)
        {
            var clone = new EventDefinition(@event.Name, @event.Attributes, Type(@event.EventType, to))
            {
                AddMethod = @event.AddMethod is null ? null : this.methods[@event.AddMethod],
                RemoveMethod = @event.RemoveMethod is null ? null : this.methods[@event.RemoveMethod],
                InvokeMethod = @event.InvokeMethod is null ? null : this.methods[@event.InvokeMethod],
            };
            Attributes(@event, clone, to);
            to.Events.Add(clone);
        }
        // The type's own attributes are copied last, after all of its members.
        Attributes(from, to, to);
    }

    /// <summary>
    /// Copies each generic parameter's type constraints, translated with the clone as the generic
    /// context, so a constraint may name the clone's own parameters.
    /// </summary>
    private void Constraints(IGenericParameterProvider from, IGenericParameterProvider to)
    {
        for (var i = 0; i < from.GenericParameters.Count; i++)
            foreach (var c in from.GenericParameters[i].Constraints)
                to.GenericParameters[i].Constraints.Add(new GenericParameterConstraint(Type(c.ConstraintType, to)));
    }

    /// <summary>
    /// Copies each attribute by translating its constructor and reusing the raw argument blob
    /// unchanged. Only the constructor reference is rewritten.
    /// </summary>
    private void Attributes(ICustomAttributeProvider from, ICustomAttributeProvider to, IGenericParameterProvider context)
    {
        foreach (var attribute in from.CustomAttributes)
        {
            // Don't copy the compiler's own embedded attributes; the engine has its own copies.
            var type = attribute.AttributeType;
            // Only attribute types defined in the source module can be skipped; an attribute from
            // any other assembly is always copied.
            if (ReferenceEquals(type.Scope, this.source))
            {
                if (type.Resolve() is { } definition && IsEmbeddedCompilerType(definition))
                    continue;
            }
            to.CustomAttributes.Add(new CustomAttribute(this.Method(attribute.Constructor, context), attribute.GetBlob()));
        }
    }

    private void Body(MethodDefinition from, MethodDefinition to)
    {
        // Abstract, extern and P/Invoke methods have no body, so their clones stay bodiless.
        if (!from.HasBody)
            return;
        var body = to.Body;
        body.InitLocals = from.Body.InitLocals;
        body.MaxStackSize = from.Body.MaxStackSize;
        // Variables are added in source order, so a variable's Index is the same in both bodies,
        // which the operand switch relies on.
        foreach (var variable in from.Body.Variables)
            body.Variables.Add(new VariableDefinition(this.Type(variable.VariableType, to)));
        // Instructions can branch to eachother, so clone them all first and remap the references after.
        var map = new Dictionary<Instruction, Instruction>();
        foreach (var instruction in from.Body.Instructions)
        {
            // Creating a Nop and then overwriting the opcode and operand avoids choosing a typed
            // Create overload for each kind of operand.
            var clone = Instruction.Create(OpCodes.Nop);
            clone.OpCode = instruction.OpCode;
            clone.Operand = instruction.Operand switch
            {
                TypeReference type => this.Type(type, to),
                MethodReference method => this.Method(method, to),
                FieldReference field => this.Field(field, to),
                VariableDefinition variable => body.Variables[variable.Index],
                ParameterDefinition parameter => parameter.Index < 0 ? body.ThisParameter : to.Parameters[parameter.Index],
                CallSite => throw new PatchException(from.FullName + ": calli is not supported"),
                _ => instruction.Operand,
            };
            map[instruction] = clone;
            body.Instructions.Add(clone);
        }
        // Second pass: single branch targets and switch tables are swapped for the clones recorded
        // in map.
        foreach (var instruction in body.Instructions)
            if (instruction.Operand is Instruction target)
                instruction.Operand = map[target];
            else if (instruction.Operand is Instruction[] targets)
                instruction.Operand = targets.Select(i => map[i]).ToArray();
        // CatchType is null for finally and fault handlers, and FilterStart is null unless the
        // handler is a filter; Map passes these nulls through.
        foreach (var handler in from.Body.ExceptionHandlers)
            body.ExceptionHandlers.Add(new ExceptionHandler(handler.HandlerType)
            {
                CatchType = handler.CatchType is null ? null : this.Type(handler.CatchType, to),
                TryStart = Map(map, handler.TryStart),
                TryEnd = Map(map, handler.TryEnd),
                HandlerStart = Map(map, handler.HandlerStart),
                HandlerEnd = Map(map, handler.HandlerEnd),
                FilterStart = Map(map, handler.FilterStart),
            });
    }

    /// <summary>
    /// Any non-null instruction must be in map; an instruction from outside this body would throw
    /// KeyNotFoundException.
    /// </summary>
    private static Instruction? Map(Dictionary<Instruction, Instruction> map, Instruction? instruction) => instruction is null ? null : map[instruction];

    /// <summary>
    /// Rebuilds a type reference recursively. Wrappers such as arrays, pointers, modifiers and
    /// generic instances are rebuilt around their translated element types, and leaf types are sent
    /// to the hook clone, the engine definition or an import.
    /// </summary>
    public TypeReference Type(TypeReference type, IGenericParameterProvider context)
    {
        switch (type)
        {
            case GenericParameter parameter:
                // A type-owned parameter is taken by position from the context's declaring type,
                // and a method-owned one from the context itself. For example, T at position 0 of
                // a hook class maps to the clone class's parameter 0.
                return parameter.Owner is TypeReference ? OwnerType(context).GenericParameters[parameter.Position] : context.GenericParameters[parameter.Position];
            case ArrayType array:
                return new ArrayType(this.Type(array.ElementType, context), array.Rank);
            case ByReferenceType reference:
                return new ByReferenceType(this.Type(reference.ElementType, context));
            case PointerType pointer:
                return new PointerType(this.Type(pointer.ElementType, context));
            case PinnedType pinned:
                return new PinnedType(this.Type(pinned.ElementType, context));
            case RequiredModifierType required:
                return new RequiredModifierType(this.Type(required.ModifierType, context), this.Type(required.ElementType, context));
            case OptionalModifierType optional:
                return new OptionalModifierType(this.Type(optional.ModifierType, context), this.Type(optional.ElementType, context));
            case GenericInstanceType generic:
                var instance = new GenericInstanceType(this.Type(generic.ElementType, context));
                foreach (var argument in generic.GenericArguments)
                    instance.GenericArguments.Add(this.Type(argument, context));
                return instance;
            default:
                // A hook type has a shell in the map, because CloneAll created shells for every
                // source type it kept before any translation; a skipped compiler type uses the engine's.
                if (this.IsHook(type))
                    return this.types.TryGetValue(type.Resolve(), out var hook) ? hook : this.EngineType(type);
                if (this.IsEngine(type))
                    return this.EngineType(type);
                // A type from another assembly the hooks reference: import a reference to it.
                return this.target.ImportReference(type);
        }
    }

    /// <summary>
    /// Returns the type whose generic parameters are in scope: the type itself, or the declaring
    /// type of a method.
    /// </summary>
    private static TypeDefinition OwnerType(IGenericParameterProvider context) =>
        context switch
        {
            TypeDefinition type => type,
            MethodDefinition method => method.DeclaringType,
            _ => throw new PatchException("generic context"),
        };

    private bool IsHook(TypeReference type) =>
        ReferenceEquals(type.Scope, this.source) || ReferenceEquals(type.Module, this.source) && type.Scope is ModuleDefinition;

    private bool IsEngine(TypeReference type) => type.Scope is AssemblyNameReference assembly && assembly.Name == this.engineAssembly;

    /// <summary>
    /// Resolves by name inside the target. A nested reference walks its declaring chain first: for
    /// Outer/Inner, it finds Outer and then its nested type Inner. A name that is missing at any
    /// level throws.
    /// </summary>
    private TypeDefinition EngineType(TypeReference type)
    {
        var engine = type.DeclaringType is null
            ? this.target.GetType(type.Namespace, type.Name)
            : this.EngineType(type.DeclaringType).NestedTypes.FirstOrDefault(t => t.Name == type.Name);
        return engine ?? throw new PatchException("The hooks use " + type.FullName + ", which this engine does not have.");
    }

    /// <summary>
    /// Translates a method reference. Generic method instances are rebuilt around a translated
    /// element method. A method on a type that lives in the target resolves to that type's
    /// definition. A method on any other type gets a new reference whose signature is rebuilt
    /// against the call.
    /// </summary>
    public MethodReference Method(MethodReference method, IGenericParameterProvider context)
    {
        if (method is GenericInstanceMethod generic)
        {
            var instance = new GenericInstanceMethod(this.Method(generic.ElementMethod, context));
            foreach (var argument in generic.GenericArguments)
                instance.GenericArguments.Add(this.Type(argument, context));
            return instance;
        }
        var declaring = this.Type(method.DeclaringType, context);
        var element = declaring is GenericInstanceType git ? git.ElementType as TypeDefinition : declaring as TypeDefinition;
        if (element is not null && ReferenceEquals(element.Module, this.target))
        {
            var definition = method.Resolve();
            // A cloned hook method comes from the map; an engine method is searched for by
            // signature in FindMethod.
            var found = definition is not null && this.methods.TryGetValue(definition, out var mapped) ? mapped : FindMethod(element, method);
            // Inside a generic instance such as Engine<int>, the method must be referenced through
            // that instance, so a reference is built that copies the definition's open signature.
            if (declaring is not GenericInstanceType)
                return found;
            var reference = new MethodReference(found.Name, found.ReturnType, declaring)
            {
                HasThis = found.HasThis,
                ExplicitThis = found.ExplicitThis,
                CallingConvention = found.CallingConvention,
            };
            foreach (var p in found.Parameters)
                reference.Parameters.Add(new ParameterDefinition(p.ParameterType));
            foreach (var p in found.GenericParameters)
                reference.GenericParameters.Add(new GenericParameter(p.Name, reference));
            return reference;
        }
        // Another type the engine already has, or a reference the hooks bring with them.
        var imported = new MethodReference(method.Name, this.target.TypeSystem.Void, declaring)
        {
            HasThis = method.HasThis,
            ExplicitThis = method.ExplicitThis,
            CallingConvention = method.CallingConvention,
        };
        foreach (var p in method.GenericParameters)
            imported.GenericParameters.Add(new GenericParameter(p.Name, imported));
        imported.ReturnType = this.ImportSignatureType(method.ReturnType, imported, context);
        foreach (var p in method.Parameters)
            imported.Parameters.Add(new ParameterDefinition(p.Name, p.Attributes, this.ImportSignatureType(p.ParameterType, imported, context)));
        return imported;
    }

    // The signature of a method in a type the engine already has (or one the hooks bring with them),
    // with its own generic parameters rather than the defining method's. A parameter of the defining
    // method is a method parameter of the method we're making: Enumerable.OftType<TSource> invoked
    // like Enumerable.OftType<Block>(...) is OftType<Block>, not OftType<TSource>.
    private TypeReference ImportSignatureType(TypeReference type, MethodReference owner, IGenericParameterProvider context)
    {
        switch (type)
        {
            case GenericParameter parameter:
                // Method parameters come from owner's own list; type parameters come from its
                // declaring type and are created there if needed.
                return parameter.Type == GenericParameterType.Method ? owner.GenericParameters[parameter.Position] : TypeParameter(owner, parameter.Position);
            case ArrayType array:
                return new ArrayType(this.ImportSignatureType(array.ElementType, owner, context), array.Rank);
            case ByReferenceType reference:
                return new ByReferenceType(this.ImportSignatureType(reference.ElementType, owner, context));
            case PointerType pointer:
                return new PointerType(this.ImportSignatureType(pointer.ElementType, owner, context));
            case RequiredModifierType required:
                return new RequiredModifierType(this.ImportSignatureType(required.ModifierType, owner, context), this.ImportSignatureType(required.ElementType, owner, context));
            case OptionalModifierType optional:
                return new OptionalModifierType(this.ImportSignatureType(optional.ModifierType, owner, context), this.ImportSignatureType(optional.ElementType, owner, context));
            case GenericInstanceType generic:
                return this.Instance(generic, owner, context);
            default:
                // Leaf types and other wrappers fall back to Type in the caller's context.
                return this.Type(type, context);
        }
    }

    // A type parameter of the declaring type of the reference we're making, which that type may not
    // declare yet; add parameters until it has one at this position.
    private static GenericParameter TypeParameter(MethodReference owner, int position)
    {
        // Works on the element type, so for a declaring Foo<int> it adds parameters to Foo. Asking
        // for position 1 on a type with none adds two parameters and returns the second.
        var target = owner.DeclaringType.GetElementType();
        while (target.GenericParameters.Count <= position)
            target.GenericParameters.Add(new GenericParameter(target));
        return target.GenericParameters[position];
    }

    private GenericInstanceType Instance(GenericInstanceType generic, MethodReference owner, IGenericParameterProvider context)
    {
        // The element type is translated normally, but its arguments go through
        // ImportSignatureType so they stay relative to owner.
        var instance = new GenericInstanceType(this.Type(generic.ElementType, context));
        foreach (var argument in generic.GenericArguments)
            instance.GenericArguments.Add(this.ImportSignatureType(argument, owner, context));
        return instance;
    }

    private static MethodDefinition FindMethod(TypeDefinition type, MethodReference method)
    {
        // First narrows the candidates by name, parameter count and generic parameter count.
        var candidates = type.Methods
            .Where(m => m.Name == method.Name && m.Parameters.Count == method.Parameters.Count && m.GenericParameters.Count == method.GenericParameters.Count)
            .ToList();
        if (candidates.Count > 1)
            candidates = candidates.Where(m => m.Parameters.Select(p => Name(p.ParameterType)).SequenceEqual(method.Parameters.Select(p => Name(p.ParameterType)))).ToList();
        // Anything but exactly one remaining candidate throws, and the count in the message may be
        // 0.
        return candidates.Count == 1 ? candidates[0] : throw new PatchException($"The hooks call {method.FullName}, which this engine has {candidates.Count} matches for.");
    }

    /// <summary>
    /// Nested separators are normalised, so "Outer/Inner" becomes "Outer.Inner" on both sides of
    /// the comparison.
    /// </summary>
    private static string Name(TypeReference type) => type.FullName.Replace("/", ".");

    /// <summary>
    /// Resolves a field like Method does: a clone from the map, otherwise the engine field of the
    /// same name, with a reference through the instance when the declaring type is generic. Fields
    /// of other types become new references with translated types.
    /// </summary>
    public FieldReference Field(FieldReference field, IGenericParameterProvider context)
    {
        var declaring = this.Type(field.DeclaringType, context);
        var element = declaring is GenericInstanceType git ? git.ElementType as TypeDefinition : declaring as TypeDefinition;
        if (element is not null && ReferenceEquals(element.Module, this.target))
        {
            var found = field.Resolve() is { } definition && this.fields.TryGetValue(definition, out var mapped)
                ? mapped
                : element.Fields.FirstOrDefault(f => f.Name == field.Name) ?? throw new PatchException("The hooks use the field " + field.FullName + ", which this engine does not have.");
            return declaring is GenericInstanceType ? new FieldReference(found.Name, found.FieldType, declaring) : found;
        }
        var owner = new MethodReference(field.Name, this.target.TypeSystem.Void, declaring);
        return new FieldReference(field.Name, this.ImportSignatureType(field.FieldType, owner, context), declaring);
    }
}
