using System;
using System.IO;
using Mono.Cecil;
using Xunit;

// Find and the --apply run read the process environment and working folder, so the tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Patcher.Tests
{
    /// <summary>Small real assemblies shaped like the two game DLLs the patcher backs up.</summary>
    internal static class TestAssemblies
    {
        /// <summary>An assembly holding <paramref name="typeFullName"/> with a field named after
        /// <paramref name="build"/> (so two builds differ) and, if given, the marker field.</summary>
        public static byte[] Make(string typeFullName, string build, string marker = null)
        {
            var asm = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("Game", new Version(1, 0)), "Game", ModuleKind.Dll);
            var mod = asm.MainModule;
            int dot = typeFullName.LastIndexOf('.');
            var type = new TypeDefinition(dot < 0 ? "" : typeFullName.Substring(0, dot), typeFullName.Substring(dot + 1),
                TypeAttributes.Public | TypeAttributes.Class, mod.TypeSystem.Object);
            type.Fields.Add(new FieldDefinition(build, FieldAttributes.Public | FieldAttributes.Static, mod.TypeSystem.Int32));
            if (marker != null)
                type.Fields.Add(new FieldDefinition(marker, FieldAttributes.Public | FieldAttributes.Static, mod.TypeSystem.Boolean));
            mod.Types.Add(type);
            using var ms = new MemoryStream();
            asm.Write(ms);
            return ms.ToArray();
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "patcher-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
