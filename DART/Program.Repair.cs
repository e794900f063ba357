using System;
using System.IO;
using Mono.Cecil;

internal partial class Program
{
    /// <summary>Puts the backup back over <paramref name="dllPath"/> when the DLL can no longer be
    /// read as an assembly (missing, or cut short by a patch or copy that was interrupted) and a
    /// <c>.bak</c> exists. Without a backup the file is left for the rest of the run to handle.</summary>
    internal static void RepairIfCorrupt(string dllPath)
    {
        string backupPath = dllPath + ".bak";
        if (!File.Exists(backupPath)) return;
        try
        {
            using (AssemblyDefinition.ReadAssembly(dllPath)) return;
        }
        catch { /* unreadable: restored below */ }
        File.Copy(backupPath, dllPath, overwrite: true);
        Console.WriteLine($"[patcher] {Path.GetFileName(dllPath)} was unreadable - restored it from {Path.GetFileName(backupPath)}.");
    }
}
