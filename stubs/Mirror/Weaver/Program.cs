// Stand-in for Mirror's weaver (Mirror networking library), written from the game's callers: after the game compiles,
// every [Command] / [ClientRpc] method of a NetworkBehaviour subclass gets the prologue
//   if (Mirror.NetworkBehaviour.Weaved_SendCommand(this, "Name", new object[] { args })) return;   (or Weaved_SendRpc)
// Usage: Mirror.Weaver <assembly.dll> [reference.dll ...]   (or @file with one argument a line)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

static class Program
{
    const string Marker = "<MirrorWeaved>";

    static int Main(string[] argv)
    {
        var args = argv.SelectMany(a => a.StartsWith("@") ? File.ReadAllLines(a.Substring(1)) : new[] { a })
            .Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
        if (args.Count == 0) { Console.Error.WriteLine("usage: Mirror.Weaver <assembly.dll> [reference.dll ...]"); return 2; }
        string path = Path.GetFullPath(args[0]), pdb = Path.ChangeExtension(path, ".pdb");
        try
        {
            var resolver = new DefaultAssemblyResolver();
            foreach (var dir in args.Skip(1).Select(Path.GetDirectoryName).Append(Path.GetDirectoryName(path)).Distinct()) resolver.AddSearchDirectory(dir);
            bool symbols = File.Exists(pdb);
            var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path)), new ReaderParameters
            {
                AssemblyResolver = resolver, ReadingMode = ReadingMode.Immediate, ReadSymbols = symbols,
                SymbolStream = symbols ? new MemoryStream(File.ReadAllBytes(pdb)) : null,
            });
            if (module.GetType(Marker) != null) { Console.WriteLine($"Mirror.Weaver: {Path.GetFileName(path)} is already woven"); return 0; }

            int count = Weave(module);
            module.Types.Add(new TypeDefinition("", Marker, TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
            var dll = new MemoryStream(); var sym = new MemoryStream();
            module.Write(dll, new WriterParameters { WriteSymbols = symbols, SymbolStream = symbols ? sym : null, SymbolWriterProvider = symbols ? new PortablePdbWriterProvider() : null });
            File.WriteAllBytes(path, dll.ToArray());
            if (symbols) File.WriteAllBytes(pdb, sym.ToArray());
            Console.WriteLine($"Mirror.Weaver: {Path.GetFileName(path)}: {count} command/RPC methods woven");
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"{path}: error MIRROR001: weaving failed: {e}");
            return 1;
        }
    }

    /// <summary>
    /// Only [Command] and [ClientRpc] methods get a prologue here; Mirror's weaver also processes
    /// [TargetRpc] methods and [SyncVar] fields and generates serialization code, none of which
    /// this stub does.
    /// </summary>
    static int Weave(ModuleDefinition module)
    {
        var methods = module.GetTypes().Where(IsNetworkBehaviour).SelectMany(t => t.Methods)
            .Select(m => (m, kind: m.CustomAttributes.Select(a => a.AttributeType.FullName)
                .FirstOrDefault(n => n == "Mirror.CommandAttribute" || n == "Mirror.ClientRpcAttribute")))
            .Where(x => x.kind != null).ToList();
        if (methods.Count == 0) return 0;
        var mirror = module.AssemblyResolver.Resolve(module.AssemblyReferences.First(r => r.Name == "Mirror"));
        var nb = mirror.MainModule.GetType("Mirror.NetworkBehaviour");
        var sendCmd = module.ImportReference(nb.Methods.Single(m => m.Name == "Weaved_SendCommand"));
        var sendRpc = module.ImportReference(nb.Methods.Single(m => m.Name == "Weaved_SendRpc"));

        foreach (var (m, kind) in methods)
        {
            if (m.IsStatic || !m.HasBody || m.ReturnType.MetadataType != MetadataType.Void || m.Parameters.Any(p => p.ParameterType.IsByReference))
                throw new InvalidOperationException($"{m.FullName}: commands and RPCs must be void instance methods without ref/out parameters");
            var body = m.Body; body.SimplifyMacros();
            var il = body.GetILProcessor(); var first = body.Instructions[0];
            var code = new List<Instruction>
            {
                il.Create(OpCodes.Ldarg_0), il.Create(OpCodes.Ldstr, m.Name),
                il.Create(OpCodes.Ldc_I4, m.Parameters.Count), il.Create(OpCodes.Newarr, module.TypeSystem.Object),
            };
            foreach (var p in m.Parameters)
            {
                code.Add(il.Create(OpCodes.Dup)); code.Add(il.Create(OpCodes.Ldc_I4, p.Index)); code.Add(il.Create(OpCodes.Ldarg, p));
                if (p.ParameterType.IsValueType || p.ParameterType.IsGenericParameter || p.ParameterType.Resolve()?.IsValueType == true)
                    code.Add(il.Create(OpCodes.Box, p.ParameterType));
                code.Add(il.Create(OpCodes.Stelem_Ref));
            }
            // Arguments travel as an object array to Weaved_SendCommand or Weaved_SendRpc, whereas
            // Mirror's weaver writes each argument through a generated NetworkWriter call and
            // moves the original body into a separate user-code method.
            code.Add(il.Create(OpCodes.Call, kind == "Mirror.CommandAttribute" ? sendCmd : sendRpc));
            code.Add(il.Create(OpCodes.Brfalse, first));
            code.Add(il.Create(OpCodes.Ret));
            foreach (var i in code) il.InsertBefore(first, i);
            body.OptimizeMacros();
        }
        return methods.Count;
    }

    static bool IsNetworkBehaviour(TypeDefinition t)
    {
        try
        {
            for (var b = t.BaseType; b != null; b = b.Resolve()?.BaseType)
                if (b.FullName == "Mirror.NetworkBehaviour") return true;
        }
        catch (AssemblyResolutionException) { }
        return false;
    }
}
