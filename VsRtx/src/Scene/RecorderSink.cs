/*
 * Create emits the forwarding type once, on first use, and caches it in a static; each call then
 * makes a new instance holding the given target. Emit defines a sealed public class that
 * implements the interface found by assembly-qualified name. Its constructor stores the target in
 * a readonly field. For each interface method it adds one that loads that field, pushes its own
 * arguments in order and calls the IDrawTarget method with the same name and parameter types. An
 * interface method with no match throws while the type is being built, before any instance exists.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace VsRtx.Scene;

/// <summary>
/// Builds, at run time, a type that implements the engine's draw recorder interface by
/// handing every call on to an <see cref="IDrawTarget"/> method of the same name and
/// parameters, so the interface is only looked up by name.
/// </summary>
internal static class RecorderSink
{
    private const string InterfaceName = "VsRtx.Engine.IRtxDrawRecorder, VintagestoryLib";

    private static Type? emitted;

    public static object Create(IDrawTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // With throwOnError true, GetType throws when the engine type cannot be found, leaving
        // emitted null so a later call tries again.
        emitted ??= Emit(Type.GetType(InterfaceName, true)!);

        return Activator.CreateInstance(emitted, new object[] { target })!;
    }

    private static Type Emit(Type recorderInterface)
    {
        TypeBuilder type = AssemblyBuilder
            .DefineDynamicAssembly(new AssemblyName("VsRtx.RecorderSink"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("VsRtx.RecorderSink")
            .DefineType("RecorderSink", TypeAttributes.Public | TypeAttributes.Sealed, typeof(object), [recorderInterface]);

        FieldBuilder field = type.DefineField("target", typeof(IDrawTarget),
            FieldAttributes.Private | FieldAttributes.InitOnly);

        // The constructor keeps the target.
        ILGenerator il = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard,
            [typeof(IDrawTarget)]).GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        // The base object constructor runs before the field is stored.
        il.Emit(OpCodes.Call, typeof(object).GetConstructor(Type.EmptyTypes)!);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Stfld, field);
        il.Emit(OpCodes.Ret);

        // Each interface method loads the target and its own arguments and calls on.
        foreach (MethodInfo method in recorderInterface.GetMethods())
        {
            Type[] parameters = method.GetParameters().Select(p => p.ParameterType).ToArray();

            // Matched by name and exact parameter types; a method that differs in type or order
            // counts as no match.
            MethodInfo forward = typeof(IDrawTarget).GetMethod(method.Name, parameters)
                ?? throw new InvalidOperationException(
                    "The engine's recorder interface has " + method.Name + ", which this mod's recorder does not.");

            // Final, Virtual and NewSlot, together with DefineMethodOverride below, bind each
            // method to its interface slot explicitly.
            MethodBuilder builder = type.DefineMethod(method.Name,
                MethodAttributes.Public | MethodAttributes.Final | MethodAttributes.Virtual
                    | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                method.ReturnType, parameters);

            il = builder.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            // Arguments 1 to n are the parameters; argument 0, the instance, was already replaced
            // on the stack by the target.
            for (int arg = 1; arg <= parameters.Length; arg++)
                il.Emit(OpCodes.Ldarg, (short)arg);
            il.Emit(OpCodes.Callvirt, forward);
            il.Emit(OpCodes.Ret);

            type.DefineMethodOverride(builder, method);
        }

        return type.CreateType()!;
    }
}
