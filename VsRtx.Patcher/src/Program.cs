/*
 * Rewrites the game's engine assembly from the command line and can list a method's instructions,
 * while install, restore and status commands are passed on to `Install.Run`. Every subcommand that
 * reads an assembly goes through `Read`, and every one that writes goes through `Write`. `apply`
 * runs its steps in a fixed order: `Patch.Members`, then hook cloning, then `CheckAccess`, then
 * `Patch.Sites`, then `Write`. A failed access check therefore throws before anything is written.
 * `reference` skips cloning and instead makes every type, field and method public.
 */
using System.Globalization;
using System.Reflection.PortableExecutable;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace VsRtx.Patcher;

internal static class Program
{
    /// <summary>
    /// Exit codes: 0 on success, 1 for a `PatchException` (only its message is printed), and 2 for
    /// an unknown command or wrong argument count. Any other exception propagates out of `Main`.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            switch (args.FirstOrDefault())
            {
                // `reference` takes an engine and an output, plus at most one game folder, so
                // `Skip(3)` yields zero or one search directories.
                case "reference" when args.Length is 3 or 4:
                    Reference(args[1], args[2], args.Skip(3).ToArray());
                    return 0;
                case "apply" when args.Length is 4 or 5:
                    int sites = Apply(args[1], args[2], args[3], args.Skip(4).ToArray());
                    Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"Patched {sites} sites. Written to {args[3]}"));
                    return 0;
                // These commands take no arity check here; whatever `Install.Run` returns becomes
                // the process exit code.
                case "patch" or "setup" or "restore" or "status": return Install.Run(args[0], Install.Options(args.Skip(1)));
                // The first three arguments after `il` are the engine, the type's full name and
                // the method name; every argument after that is a search folder.
                case "il" when args.Length >= 4:
                    Dump(args[1], args[2], args[3], args.Skip(4).ToArray());
                    return 0;
                default:
                    Console.Error.WriteLine("Usage: VsRtx.Patcher reference <VintagestoryLib.dll> <out.dll> [<game folder>]");
                    Console.Error.WriteLine("       VsRtx.Patcher apply <VintagestoryLib.dll> <VsRtx.Hooks.dll> <out.dll> [<game folder>]");
                    Console.Error.WriteLine("       VsRtx.Patcher patch --game <folder> --data <folder> --hooks <VsRtx.Hooks.dll> [--wait-pid <id>] [--relaunch-args <args.json> [--relaunch-exe <exe>]]");
                    Console.Error.WriteLine("       VsRtx.Patcher setup --game <folder> --data <folder> --hooks <VsRtx.Hooks.dll> [--fetch id@min,...] [--game-version 1.22.7]");
                    Console.Error.WriteLine("                     [--mods <folder>] [--no-patch yes] [--wait-pid <id>] [--relaunch-args <args.json> [--relaunch-exe <exe>]] [--pause-on-error yes]");
                    Console.Error.WriteLine("                     [--own-window yes] [--restart-from-launcher yes]");
                    Console.Error.WriteLine("       VsRtx.Patcher restore --game <folder> --data <folder> [--own-window yes] [--restart-from-launcher yes]");
                    Console.Error.WriteLine("       VsRtx.Patcher status --game <folder> --data <folder>");
                    return 2;
            }
        }
        catch (PatchException error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    /// <summary>Reads the module with its symbols; searching the game folder resolves references to other game assemblies.</summary>
    private static ModuleDefinition Read(string path, params string[] searchDirectories)
    {
        var resolver = new DefaultAssemblyResolver();
        // The assembly's own folder is searched first. `Distinct` drops only exact duplicate
        // strings, so the same folder spelled two ways is searched twice.
        foreach (string directory in searchDirectories.Prepend(Path.GetDirectoryName(Path.GetFullPath(path))!).Distinct())
        {
            resolver.AddSearchDirectory(directory);
            // The game's dependencies live in its Lib folder.
            string lib = Path.Combine(directory, "Lib");
            if (Directory.Exists(lib))
                resolver.AddSearchDirectory(lib);
        }

        var readerParameters = new ReaderParameters { AssemblyResolver = resolver };
        string symbols = Path.ChangeExtension(path, ".pdb");
        // Symbols are read only when the portable PDB is the one the image was built against.
        if (File.Exists(symbols) && SymbolsMatch(path, symbols))
        {
            readerParameters.ReadSymbols = true;
            readerParameters.SymbolReaderProvider = new PortablePdbReaderProvider();
            // The PDB is loaded into memory rather than opened as a file, just like the image, so
            // the files stay unlocked.
            readerParameters.SymbolStream = new MemoryStream(File.ReadAllBytes(symbols));
        }

        // Reading from a memory copy leaves the input file unlocked, so the output path may equal
        // the engine path without a sharing violation when `Write` replaces it.
        return ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path)), readerParameters);
    }

    /// <summary>
    /// True when the portable PDB is the one the assembly was built against: the CodeView debug record in the
    /// PE names the PDB's content id, so the id of contents is checked. File names are no evidence.
    /// </summary>
    internal static bool SymbolsMatch(string dll, string pdb)
    {
        try
        {
            using var image = new PEReader(File.OpenRead(dll));
            using var provider = System.Reflection.Metadata.MetadataReaderProvider.FromPortablePdbStream(File.OpenRead(pdb));
            // A PDB without debug metadata has no content id to compare, so it never counts as
            // matching.
            var header = provider.GetMetadataReader().DebugMetadataHeader;
            if (header is null)
                return false;
            // The PDB id is 20 bytes, which `BlobContentId` splits into a GUID and a 4-byte stamp;
            // both must equal the values in one CodeView entry.
            var id = new System.Reflection.Metadata.BlobContentId(header.Id);
            return image.ReadDebugDirectory().Any(entry => entry.Type == DebugDirectoryEntryType.CodeView &&
                entry.Stamp == id.Stamp && image.ReadCodeViewDebugDirectoryData(entry).Guid == id.Guid);
        }
        catch (BadImageFormatException)
        {
            // Only malformed images or PDBs count as a mismatch; I/O errors such as a missing file
            // propagate to the caller.
            return false;
        }
    }

    /// <summary>
    /// Applies the member patches and marks every type, field and method public, so mods can compile
    /// against the publicised copy of the engine.
    /// </summary>
    private static void Reference(string engine, string output, string[] game)
    {
        ModuleDefinition module = Read(engine, game);
        // The member patches run before publicising, so anything they add or change is made public
        // too.
        Patch.Members(new ModulePatcher(module));
        foreach (TypeDefinition type in module.GetTypes())
            Publicise(type);
        Write(module, output);
        Console.WriteLine($"Reference engine written to {output}");
    }

    private static void Dump(string engine, string type, string method, string[] game)
    {
        ModuleDefinition module = Read(engine, game);
        // Every overload with the given name is printed; if the type exists but no method matches,
        // nothing is printed.
        foreach (MethodDefinition member in (module.GetType(type) ?? throw new PatchException($"No type {type}.")).Methods.Where(m => m.Name == method))
        {
            Console.WriteLine($"{member.FullName}  [{string.Join(", ", member.Parameters.Select(p => ModulePatcher.ShortName(p.ParameterType)))}]");
            foreach (Instruction instruction in member.Body.Instructions)
                Console.WriteLine($"  {instruction}");
            foreach (var handler in member.Body.ExceptionHandlers)
                Console.WriteLine($"  {handler.HandlerType}: try {handler.TryStart.Offset:x4}-{handler.TryEnd?.Offset:x4} handler {handler.HandlerStart.Offset:x4}-{handler.HandlerEnd?.Offset:x4}");
        }
    }

    /// <summary>Writes the module beside its symbols, first to temporary files so an open assembly is never overwritten with a corrupt image.</summary>
    private static void Write(ModuleDefinition module, string output)
    {
        string path = Path.GetFullPath(output);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp";
        string pdb = Path.ChangeExtension(path, ".pdb");
        string temporaryPdb = pdb + ".tmp";
        try
        {
            // The PDB temp file is always created, even without symbols, so the `finally` block
            // can remove it unconditionally.
            using (var stream = File.Create(temporary))
            using (var symbols = File.Create(temporaryPdb))
            {
                var parameters = new WriterParameters();
                if (module.HasSymbols)
                {
                    parameters.WriteSymbols = true;
                    parameters.SymbolWriterProvider = new PortablePdbWriterProvider();
                    parameters.SymbolStream = symbols;
                }

                module.Write(stream, parameters);
            }

            // The streams are closed by the `using` block before the moves, so only a fully
            // written image replaces the output.
            File.Move(temporary, path, overwrite: true);
            if (module.HasSymbols)
                File.Move(temporaryPdb, pdb, overwrite: true);
            else if (File.Exists(pdb))
                File.Delete(pdb);
        }
        finally
        {
            // After a successful move the temp files no longer exist and `File.Delete` does
            // nothing; after a failure it discards the partial files and leaves the previous
            // output untouched.
            File.Delete(temporary);
            File.Delete(temporaryPdb);
        }
    }

    private static void Publicise(TypeDefinition type)
    {
        // A nested type's visibility lives in its nested-access flags, so the top-level `IsPublic`
        // flag cannot be used for it.
        if (type.IsNested)
            type.IsNestedPublic = true;
        else
            type.IsPublic = true;
        // Fields that share an event's name back that event and keep their access.
        foreach (FieldDefinition field in type.Fields)
        {
            if (type.Events.Any(e => e.Name == field.Name))
                continue;
            field.IsPublic = true;
        }

        // Every method becomes public, including constructors and property and event accessors.
        foreach (MethodDefinition method in type.Methods)
            method.IsPublic = true;
    }

    /// <summary>Takes the game's engine and copies the patch's methods into it. Returns the number of sites rewritten.</summary>
    public static int Apply(string engine, string hooks, string output, params string[] game)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(engine))!;
        ModuleDefinition module = Read(engine, game);
        // The engine's folder is searched first so the hooks' references to the engine resolve
        // against it.
        ModuleDefinition patch = Read(hooks, game.Prepend(directory).ToArray());
        var il = new ModulePatcher(module);
        Patch.Members(il);
        IReadOnlyList<string> cloned = new HookCloner(module, patch).CloneAll();
        // `CheckAccess` sees the module after `Patch.Members` and the cloning, and it runs before
        // `Patch.Sites` and `Write`, so a failure leaves the output unwritten.
        CheckAccess(module, cloned);
        int sites = Patch.Sites(il);
        Write(module, output);
        return sites;
    }

    /// <summary>
    /// Lists every private engine member outside the cloned types that the cloned code uses, and fails
    /// instead of writing an image that would break at run time.
    /// </summary>
    private static void CheckAccess(ModuleDefinition module, IReadOnlyList<string> cloned)
    {
        var problems = new List<string>();
        // `cloned` holds top-level type full names. Each holder is walked together with all of its
        // nested types.
        foreach (string holder in cloned)
        foreach (TypeDefinition type in Nested(module.GetType(holder)))
        foreach (MethodDefinition method in type.Methods.Where(m => m.HasBody))
        foreach (Instruction instruction in method.Body.Instructions)
        {
            // Only members that resolve into this module and lie outside the cloned types are
            // checked. A reference that fails to resolve yields null and is skipped.
            string? member = instruction.Operand switch
            {
                FieldReference fieldReference => fieldReference.Resolve() is { Module: var m } f && m == module && !cloned.Contains(Top(f.DeclaringType).FullName) && f.IsPrivate
                    ? f.FullName
                    : null,
                MethodReference methodReference => methodReference.Resolve() is { Module: var m } resolved && m == module && !cloned.Contains(Top(resolved.DeclaringType).FullName) && resolved.IsPrivate
                    ? resolved.FullName
                    : null,
                TypeReference typeReference => typeReference.Resolve() is { Module: var m, IsNestedPrivate: true } t && m == module && !cloned.Contains(Top(t).FullName)
                    ? t.FullName
                    : null,
                _ => null,
            };
            if (member is not null)
                problems.Add($"{method.FullName} uses private {member}");
        }

        if (problems.Count > 0)
            throw new PatchException("The hooks use private engine members; the patch must make them internal:\n  " + string.Join("\n  ", problems.Distinct()));
    }

    /// <summary>
    /// Walks outward to the outermost declaring type. For example, `A/B/C` yields `A`, which is the
    /// name form kept in `cloned`.
    /// </summary>
    private static TypeDefinition Top(TypeDefinition type) => type.DeclaringType is { } outer ? Top(outer) : type;

    /// <summary>
    /// Yields the type first, then each of its nested types depth-first in declaration order.
    /// </summary>
    private static IEnumerable<TypeDefinition> Nested(TypeDefinition type) => type.NestedTypes.SelectMany(Nested).Prepend(type);
}
