using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Mono.Cecil;
using Mono.Cecil.Cil;

/// <summary>
/// Steam install path detection, the backup-or-restore logic, and the
/// Cecil lookup and IL emit helpers.
/// </summary>
internal partial class Program
{
    // -------------------------------------------------------------------------
    // Game install detection
    // -------------------------------------------------------------------------

    /// <summary>Finds the game's Managed folder, or throws.</summary>
    internal static string Find(string[] argv)
    {
        // An explicit override wins over every detected location, then argv[0] is tried.
        string env = Environment.GetEnvironmentVariable("SR2_GAMEDIR");
        if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env)) return env;
        if (argv.Length > 0 && Directory.Exists(argv[0])) return argv[0];

        var roots = new List<string>();

        string[] regKeys = {
            @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam",
            @"HKEY_CURRENT_USER\SOFTWARE\Valve\Steam",
        };
        foreach (string key in regKeys)
        {
            try
            {
                string steamPath = Registry.GetValue(key, "InstallPath", null) as string;
                if (!string.IsNullOrEmpty(steamPath))
                    roots.Add(Path.Combine(steamPath, "steamapps", "common"));
            }
            catch { /* registry not available */ }
        }

        string[] fallbacks = {
            @"C:\Program Files (x86)\Steam\steamapps\common",
            @"C:\Program Files\Steam\steamapps\common",
            @"D:\SteamLibrary\steamapps\common",
            @"E:\SteamLibrary\steamapps\common",
            @"F:\SteamLibrary\steamapps\common",
        };
        roots.AddRange(fallbacks);

        // Third pass: parse libraryfolders.vdf so games installed on any
        // "Add a new library folder" are found, regardless of drive letter.
        foreach (string root in roots.ToArray())
        {
            try
            {
                // A root is <steam>/steamapps/common, so two parent steps give the Steam folder
                // that holds steamapps/libraryfolders.vdf.
                string vdf = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(root)) ?? "", "steamapps", "libraryfolders.vdf");
                if (!File.Exists(vdf)) continue;
                foreach (string line in File.ReadAllLines(vdf))
                {
                    string path = TryParseKeyQuotedString(line, "path");
                    if (path != null)
                        roots.Add(Path.Combine(path.Replace(@"\\", @"\"), "steamapps", "common"));
                }
            }
            catch { /* malformed vdf */ }
        }

        // Distinct keeps the first occurrence, so registry roots are tried before fallbacks and
        // vdf entries. Case is ignored because Windows paths are case-insensitive.
        foreach (string root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (string candidate in GameCandidates(root))
            {
                // A folder only counts if it also holds Assembly-CSharp.dll.
                if (Directory.Exists(candidate) &&
                    File.Exists(Path.Combine(candidate, "Assembly-CSharp.dll")))
                {
                    return candidate;
                }
            }
        }

        throw new DirectoryNotFoundException(
            "Couldn't find 'Speedrunners 2 King of Speed' in any known Steam library.\n" +
            "Tried registry InstallPath, common drive letters, and libraryfolders.vdf.\n" +
            "Workaround: set the SR2_GAMEDIR environment variable to the full path to\n" +
            @"<install>\SpeedRunners 2_Data\Managed, or pass that path as the first CLI argument.");
    }

    /// <summary>Yields candidate Managed folders under a Steam library's
    /// steamapps/common. Checks the full install first, then the Demo build.</summary>
    internal static IEnumerable<string> GameCandidates(string root)
    {
        // Full install ("Speedrunners 2 King of Speed") first, then the free
        // demo build ("SpeedRunners 2 King of Speed Demo") as a fallback.
        yield return Path.Combine(root, "Speedrunners 2 King of Speed", "SpeedRunners 2_Data", "Managed");
        yield return Path.Combine(root, "SpeedRunners 2 King of Speed Demo", "SpeedRunners 2_Data", "Managed");
    }

    /// <summary>
    /// Parses a `"key"  "value"` line. Only returns the quoted string when the
    /// line's leading token is exactly the expected key ("path"), so it's not
    /// confused by other fields like "content_id" whose value happens to store
    /// Windows-style double-slash paths.
    /// </summary>
    internal static string TryParseKeyQuotedString(string line, string key)
    {
        if (line == null) return null;
        string trimmed = line.Trim();
        string prefix = "\"" + key + "\"";
        if (!trimmed.StartsWith(prefix, StringComparison.Ordinal)) return null; // must BE this key, not just mention it

        int i = prefix.Length;
        while (i < trimmed.Length && (trimmed[i] == ' ' || trimmed[i] == '\t')) i++;
        if (i >= trimmed.Length || trimmed[i] != '"') return null; // key with no quoted value following
        int start = i + 1;
        // Example: "path"\t\t"C:\\Games" yields C:\\Games. A missing closing quote gives -1 and an
        // empty "" value gives end == start, and both return null.
        int end = trimmed.IndexOf('"', start);
        return end <= start ? null : trimmed.Substring(start, end - start);
    }

    /// <summary>Exits the process if the file cannot be opened exclusively
    /// (for example because the game is running).</summary>
    internal static void RequireNotLocked(string path)
    {
        // A missing file cannot be locked, so there is nothing to check.
        if (!File.Exists(path)) return;
        try
        {
            // Opening with FileShare.None fails while any other process holds a handle. The empty
            // block closes the file again at once.
            using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }
        catch (IOException)
        {
            Console.Error.WriteLine();
            Console.Error.WriteLine($"ERROR: '{Path.GetFileName(path)}' is locked.");
            Console.Error.WriteLine("Close SpeedRunners 2 (and the Unity editor if open) and re-run the patcher.");
            Console.Error.WriteLine();
            // Exit code 2 marks a locked file. Only IOException is caught, so other exceptions
            // still propagate.
            Environment.Exit(2);
        }
    }

    // -------------------------------------------------------------------------
    // Backup/restore
    // -------------------------------------------------------------------------

    /// <summary>True if type <paramref name="typeFullName"/> is missing from the
    /// assembly at <paramref name="path"/> or lacks <paramref name="markerField"/>;
    /// false if it has the field or the assembly cannot be read.</summary>
    internal static bool LacksMarkerField(string path, string typeFullName, string markerField)
    {
        try
        {
            // Disposing the assembly releases its file before EnsureBackup copies over it.
            using var asm = Mono.Cecil.AssemblyDefinition.ReadAssembly(path);
            var type = asm.MainModule.GetTypes().FirstOrDefault(t => t.FullName == typeFullName);
            // A missing type counts as lacking the marker.
            return type == null || !type.Fields.Any(f => f.Name == markerField);
        }
        catch { return false; }
    }

    /// <summary>Backs up the original DLL on first run; afterwards always
    /// restores from the backup. If the backup already exists but the DLL on
    /// disk is a genuinely different, still-vanilla build (the game has
    /// updated in between), the backup is refreshed from the DLL on disk
    /// first instead of overwriting the new build with stale bytes.</summary>
    internal static void EnsureBackup(string dllPath, string backupPath, string typeFullName, string markerField, string label)
    {
        if (File.Exists(backupPath))
        {
            // Compare against the backup: a byte-identical DLL means we were
            // last run on this exact build and a plain restore is correct. A
            // genuine game update changes the bytes and may still lack the
            // marker; refresh the backup instead of overwriting the new build
            // with stale bytes.
            bool identical = false;
            try
            {
                // Comparing lengths first skips reading both files whenever the sizes differ.
                identical = new FileInfo(dllPath).Length == new FileInfo(backupPath).Length
                    && System.MemoryExtensions.SequenceEqual(
                        System.IO.File.ReadAllBytes(dllPath).AsSpan(),
                        System.IO.File.ReadAllBytes(backupPath).AsSpan());
            }
            catch { /* could not compare; fall through to the marker check */ }

            // A differing DLL that still lacks the marker is treated as a new vanilla build. If
            // the DLL cannot be read, LacksMarkerField returns false, so an unreadable DLL is
            // restored from the backup.
            if (!identical && LacksMarkerField(dllPath, typeFullName, markerField))
            {
                File.Copy(dllPath, backupPath, overwrite: true);
                Console.WriteLine($"[patcher] {label} on disk is a NEW vanilla build (game updated) - refreshed the backup from it instead of restoring the old one.");
                return;
            }
            // Reached when the bytes match or the DLL carries the marker, meaning it is our own
            // patched output.
            File.Copy(backupPath, dllPath, overwrite: true);
            Console.WriteLine($"Restored {label} from backup.");
        }
        else
        {
            // No overwrite flag: this branch runs only when no backup exists yet.
            File.Copy(dllPath, backupPath);
            Console.WriteLine($"Backed up original {label}.");
        }
    }

    // -------------------------------------------------------------------------
    // Game API surface
    // -------------------------------------------------------------------------

    static MethodReference Find(Func<MethodReference, bool> match, ref GameContext ctx)
    {
        // Scans every call site in the module and returns the first referenced method that
        // matches, in GetTypes order. Returns null if none matches.
        foreach (var type in ctx.asm.MainModule.GetTypes())
            foreach (var method in type.Methods)
            {
                if (!method.HasBody) continue;
                foreach (var instr in method.Body.Instructions)
                    if (instr.Operand is MethodReference mr && match(mr))
                        return mr;
            }
        return null;
    }

    static MethodReference Must(string desc, Func<MethodReference, bool> match, ref GameContext ctx)
        => Find(match, ref ctx) ?? throw new Exception("Couldn't find " + desc);

    static TypeDefinition ResolveQuantum(string fullName, ref GameContext ctx)
    {
        // quantum.code is searched before quantum.core, and the first matching type wins.
        string[] asms = { "quantum.code", "quantum.core" };
        foreach (var a in asms)
        {
            var adef = ctx.asm.MainModule.AssemblyResolver.Resolve(new AssemblyNameReference(a, null));
            if (adef == null) continue;
            foreach (var t in adef.MainModule.GetTypes())
                if (t.FullName == fullName) return t;
        }
        throw new Exception("Could not resolve Quantum type " + fullName);
    }

    static TypeDefinition QuantumCodeType(string fullName, ref GameContext ctx)
        => ctx.quantumCodeAsm.MainModule.Types.First(t => t.FullName == fullName);

    static FieldDefinition Field(string name, TypeReference type, ref GameContext ctx)
    {
        // Each call adds a new public static field to cheatsManager.
        var f = new FieldDefinition(name, FieldAttributes.Public | FieldAttributes.Static, type);
        ctx.cheatsManager.Fields.Add(f);
        return f;
    }

    static VariableDefinition Var(TypeReference t, ref GameContext ctx)
    {
        var v = new VariableDefinition(t);
        // The local belongs to update's body, so it is only valid in instructions emitted into
        // that method.
        ctx.update.Body.Variables.Add(v);
        return v;
    }

    // -------------------------------------------------------------------------
    // IL emit helpers
    // -------------------------------------------------------------------------

    static void DebugLogIfSet(string msg, ref GameContext ctx, ref BlockContext block)
    {
        var tail = Instruction.Create(OpCodes.Nop);
        // Consumes a value the caller already pushed. If it is nonzero or non-null, execution
        // skips to tail; otherwise the message is logged and the block returns through pbRet.
        block.ilP.Append(Instruction.Create(OpCodes.Brtrue, tail));
        block.ilP.Append(Instruction.Create(OpCodes.Ldstr, msg));
        block.ilP.Append(Instruction.Create(OpCodes.Call, ctx.debugLogRef));
        block.ilP.Append(Instruction.Create(OpCodes.Br, block.pbRet));
        block.ilP.Append(tail);
    }

    static void EmitStellarSimCameraSystem(ILProcessor il, ref GameContext ctx)
    {
        il.Append(Instruction.Create(OpCodes.Ldsfld, ctx.stellarManagerInstanceField));
        // Loads the camera system from the field when the game exposes one, otherwise calls the
        // getter on the instance.
        if (ctx.stellarManagerCameraSystemField != null)
            il.Append(Instruction.Create(OpCodes.Ldfld, ctx.stellarManagerCameraSystemField));
        else
            il.Append(Instruction.Create(OpCodes.Callvirt, ctx.stellarManagerCameraSystemGetter));
    }
}
