/*
 * Starts the uninstaller PowerShell script in a visible console window and then asks the game to
 * quit. Run checks the sidecar directory, the installer directory and the script file in that
 * order; at the first one missing it logs a warning and returns false without starting anything.
 * Any exception from the checks or from starting the process is logged and also gives false.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace Dart.Runtime
{
    // Spawn the external uninstaller (uninstaller.ps1 in the installer dir) and quit.
    // The mode passed to the script is "full" when requested, otherwise "dartonly".
    internal static class DartUninstall
    {
        public static bool Run(string mode)
        {
            try
            {
                string gameManaged = DartBuildInfo.SidecarDir;
                if (string.IsNullOrEmpty(gameManaged)) { UnityEngine.Debug.LogWarning("[DartUninstall] no sidecar dir"); return false; }

                string installerDir = DartInstallLocator.InstallerDir;
                if (string.IsNullOrEmpty(installerDir))
                {
                    UnityEngine.Debug.LogWarning("[DartUninstall] installer dir unresolved");
                    return false;
                }
                string uninstallPs1 = Path.Combine(installerDir, "uninstaller.ps1");
                if (!File.Exists(uninstallPs1))
                {
                    UnityEngine.Debug.LogWarning("[DartUninstall] uninstaller.ps1 not found at " + uninstallPs1);
                    return false;
                }

                // Only the exact string "full" selects full mode; "Full", null or any other value
                // gives dartonly.
                string healthMode = mode == "full" ? "full" : "dartonly";

                var psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                // The script path and the GameManaged path are wrapped in quotes so paths with
                // spaces stay single arguments; the mode is one of two fixed words and needs no
                // quotes.
                psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + uninstallPs1 + "\""
                              + " -Mode " + healthMode + " -GameManaged \"" + gameManaged + "\" -WaitForExit";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = false;
                psi.WindowStyle = ProcessWindowStyle.Normal;
                Process.Start(psi);

                UnityEngine.Debug.Log("[DartUninstall] spawned uninstaller (" + healthMode + "); quitting game");
                // True is returned once the process has started, whether or not the quit request
                // succeeds.
                try { Application.Quit(); } catch { }
                return true;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[DartUninstall] failed: " + e.Message);
                return false;
            }
        }
    }
}
