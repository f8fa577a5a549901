/*
 * Stand-in for the game engine's API objects, the game stand-in's part: the interfaces a mod is
 * handed (core API, events, input, GUI, world, network, ...) are served by plain host classes. A
 * host derives from Facade and is made for an interface; each interface member runs the host's
 * member of the same name and parameter types (a getter or setter may be a field), so a host holds
 * only what is called, and a member no host serves answers its type's default, logged once. The
 * object a mod gets is the host itself, so reflection on it finds the host's fields.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Vintagestory.API.Common;

namespace Vintagestory.Common;

/// <summary>An interface implementation that calls its own class's members of the same names.</summary>
public class Facade : DispatchProxy
{
    const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    static readonly ConcurrentDictionary<(Type, MethodInfo), Func<object, object[], object>> routes = new();

    /// <summary>Where unserved members are reported.</summary>
    public static ILogger Logger;

    /// <summary>A new host of type <typeparamref name="THost"/> serving <typeparamref name="T"/>.</summary>
    public static THost Create<T, THost>() where THost : Facade => (THost) Create(typeof(T), typeof(THost));

    protected override object Invoke(MethodInfo method, object[] args)
    {
        try
        {
            return routes.GetOrAdd((GetType().BaseType, method), key => Route(key.Item1, key.Item2))(this, args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Throw(e.InnerException);
            throw;
        }
    }

    static Func<object, object[], object> Route(Type host, MethodInfo method)
    {
        Type[] parameters = [.. method.GetParameters().Select(p => p.ParameterType)];
        foreach (MethodInfo candidate in host.GetMethods(Members).Where(m => m.Name == method.Name && m.GetParameters().Length == parameters.Length))
        {
            MethodInfo target = candidate;
            if (candidate.IsGenericMethodDefinition)
            {
                if (!method.IsGenericMethod || candidate.GetGenericArguments().Length != method.GetGenericArguments().Length) continue;
                target = candidate.MakeGenericMethod(method.GetGenericArguments());
            }
            if (target.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters)) return target.Invoke;
        }
        // A field stands for a property: get_X reads it, set_X writes it.
        if (method.Name.StartsWith("get_") && parameters.Length == 0 && host.GetField(method.Name[4..], Members) is { } read)
            return (h, _) => read.GetValue(h);
        if (method.Name.StartsWith("set_") && parameters.Length == 1 && host.GetField(method.Name[4..], Members) is { } write)
            return (h, a) => { write.SetValue(h, a[0]); return null; };
        Logger?.Debug("[game] {0}.{1} is not served by the game stand-in", method.DeclaringType.Name, method.Name);
        object none = method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        return (_, _) => none;
    }
}
