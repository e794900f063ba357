using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DART
{
    /// <summary>
    /// The last step of a staged update, run by the installer once the game has closed:
    /// <c>DART --apply &lt;staged folder&gt; [&lt;game Managed folder&gt;]</c>. The staged files are
    /// copied over this exe's folder, then the new patcher is run on the game.
    /// </summary>
    internal static class Apply
    {
        internal static int Run(string[] args)
        {
            if (args.Length < 2 || !Directory.Exists(args[1]))
            {
                Console.Error.WriteLine("Usage: DART --apply <staged update folder> [<game Managed folder>]");
                return 1;
            }
            string exeDir = AppContext.BaseDirectory;
            foreach (string src in Directory.GetFiles(args[1], "*", SearchOption.AllDirectories))
            {
                string dst = Path.Combine(exeDir, Path.GetRelativePath(args[1], src));
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                // A running exe (this one) cannot be overwritten on Windows but can be renamed, so
                // every file being replaced is moved aside; CleanOldFiles deletes them on a later run.
                if (File.Exists(dst)) File.Move(dst, dst + ".old", overwrite: true);
                File.Copy(src, dst);
            }
            Console.WriteLine($"[apply] Update copied from {args[1]} -> {exeDir}");

            // The new exe now sits at this process's path; it patches the game in normal mode.
            // Under the dotnet host (dotnet DART.dll) that path is dotnet, so the DLL goes first.
            var psi = new ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = false };
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet") psi.ArgumentList.Add(typeof(Apply).Assembly.Location);
            foreach (string a in args.Skip(2)) psi.ArgumentList.Add(a);
            using var patch = Process.Start(psi);
            patch.WaitForExit();
            return patch.ExitCode;
        }

        /// <summary>Deletes the <c>*.old</c> files a previous <c>--apply</c> moved aside. One still in
        /// use is left for the next run.</summary>
        internal static void CleanOldFiles(string dir)
        {
            foreach (string old in Directory.GetFiles(dir, "*.old", SearchOption.AllDirectories))
            {
                try { File.Delete(old); } catch { /* still in use */ }
            }
        }
    }
}
