/*
 * Tests settings export and import, presets, visual presets and launch seeding, with helpers that
 * imitate a relaunch: SettingsEnv swaps in a new data folder and clears the loaded statics of
 * DartSettings and DartKeyBinds by reflection, and LoopbackBot plays the bot end of the TCP
 * bridge. Each test calls Start in a field initialiser and Stop in Dispose, so it begins with no
 * settings file. A Relaunch between writing and reading shows that a value reached the file, not
 * only memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Dart.Runtime;
using UnityEngine;
using Xunit;

namespace Runtime.Tests
{
    // DartSettings, DartKeyBinds, the OBS folders, the bridge environment variables and the
    // persistent-data folder are process-wide, so these classes run alone in one collection.
    [CollectionDefinition("settings", DisableParallelization = true)]
    public sealed class SettingsCollection { }

    internal static class SettingsEnv
    {
        /// <summary>A fresh persistent-data folder with no settings and the default binds, as on a
        /// first launch.</summary>
        public static string Start()
        {
            // The old XDG_DATA_HOME is kept before any test changes it, so Stop can put it back.
            s_xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string dir = ChallengeEnv.NewDataDir();
            Directory.CreateDirectory(DartPaths.Root);
            // Without this, settings loaded from an earlier test's folder would still be in
            // memory.
            Relaunch();
            return dir;
        }

        static string s_xdg;

        /// <summary>LocalApplicationData (the export file, the second OBS folder) follows
        /// XDG_DATA_HOME here and must exist, or it reads as empty: a "local" folder in the test's
        /// folder until Stop.</summary>
        public static string LocalAppData(string dir)
        {
            // CreateDirectory also returns the folder when it already exists, so calling this
            // twice in one test is harmless.
            string local = Directory.CreateDirectory(Path.Combine(dir, "local")).FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
            return local;
        }

        public static void Stop(string dir)
        {
            // Restored before the folder is dropped; setting it back to null removes the variable.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", s_xdg);
            ChallengeEnv.DropDataDir(dir);
            // The next user reads its own folder, not this one's leftovers.
            Relaunch();
        }

        /// <summary>What a new process sees: settings and binds are read again from the files of
        /// the current folder.</summary>
        public static void Relaunch()
        {
            ((Dictionary<string, string>)Field(typeof(DartSettings), "s_data").GetValue(null)).Clear();
            // The cached dictionary is emptied and both loaded flags cleared, so the next read of
            // either class goes back to its file; the names must match the private statics, or
            // Field returns null and this throws.
            Field(typeof(DartSettings), "s_loaded").SetValue(null, false);
            Field(typeof(DartKeyBinds), "s_loaded").SetValue(null, false);
        }

        /// <summary>
        /// Only static non-public fields are found.
        /// </summary>
        internal static FieldInfo Field(Type t, string name) => t.GetField(name, BindingFlags.Static | BindingFlags.NonPublic);

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener stops at once, so the number
            // is free only at that moment.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>The bot end of the runtime's TCP bridge on loopback: DartNet reads the bridge host
    /// and port from DART_BRIDGE_HOST / DART_BRIDGE_PORT when it wakes.</summary>
    internal sealed class LoopbackBot : IDisposable
    {
        /// <summary>
        /// Port 0 again: the system picks the port, which the constructor then publishes through
        /// the environment for DartNet to read.
        /// </summary>
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Both variables are kept at construction so Dispose can restore them.
        /// </summary>
        readonly string _oldHost = Environment.GetEnvironmentVariable("DART_BRIDGE_HOST");
        readonly string _oldPort = Environment.GetEnvironmentVariable("DART_BRIDGE_PORT");
        LineClient _client;

        public LoopbackBot()
        {
            _listener.Start();
            Environment.SetEnvironmentVariable("DART_BRIDGE_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("DART_BRIDGE_PORT", ((IPEndPoint)_listener.LocalEndpoint).Port.ToString());
        }

        /// <summary>Starts DartNet and waits for its connection.</summary>
        public DartNet Connect()
        {
            var net = new GameObject("net").AddComponent<DartNet>();
            // The accept starts after DartNet is added, and frames run until its connection
            // arrives; RunUntil fails the test after a minute.
            var accept = _listener.AcceptTcpClientAsync();
            SkinTestEnv.RunUntil(() => accept.IsCompleted);
            // Result is read only after the task has completed, so this does not block.
            _client = new LineClient(accept.Result);
            return net;
        }

        public void Send(string line) => _client.Send(line);

        /// <summary>The first line from the runtime that starts with the prefix.</summary>
        public string Read(string prefix) => _client.WaitFor(prefix);

        public void Dispose()
        {
            // Variables are restored first, then the client (null if Connect never ran) and the
            // listener are closed.
            Environment.SetEnvironmentVariable("DART_BRIDGE_HOST", _oldHost);
            Environment.SetEnvironmentVariable("DART_BRIDGE_PORT", _oldPort);
            _client?.Dispose();
            _listener.Stop();
        }
    }

    [Collection("settings")]
    public sealed class SettingsTests : IDisposable
    {
        readonly string _dir = SettingsEnv.Start();

        public void Dispose() => SettingsEnv.Stop(_dir);

        /// <summary>
        /// Wraps JSON text as import input, to feed ImportFromBase64 payloads of a chosen shape.
        /// </summary>
        static string B64(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

        [Fact]
        public void Settings_exported_to_clipboard_and_disk_import_back_after_a_change()
        {
            string local = SettingsEnv.LocalAppData(_dir);
            DartSettings.SetBool("vis_sd_solid", true);
            DartSettings.SetString("panel_accent", "FF8800");
            // Quotes, a backslash and braces check that the export escapes JSON-special characters
            // and the import reads them back unchanged.
            DartSettings.SetString("note", "say \"hi\" \\ {ok}");

            // The export returns the file path; the same text goes to the clipboard and to the
            // file under LocalAppData's DART folder.
            string path = DartSettingsExport.ExportToClipboardAndDisk();
            Assert.Equal(Path.Combine(local, "DART", "dart-settings-export.txt"), path);
            string blob = GUIUtility.systemCopyBuffer;
            Assert.Equal(blob, File.ReadAllText(path));

            // The settings are replaced with a changed value and an extra key before the import.
            DartSettings.ReplaceAll(new Dictionary<string, string> { { "vis_sd_solid", "0" }, { "other", "x" } });
            Assert.True(DartSettingsExport.ImportFromBase64(blob));

            // After the relaunch the values come from the file, and "other" is gone, so the import
            // replaced the whole set rather than merging into it.
            SettingsEnv.Relaunch();
            Assert.True(DartSettings.GetBool("vis_sd_solid", false));
            Assert.Equal("FF8800", DartSettings.GetString("panel_accent", ""));
            Assert.Equal("say \"hi\" \\ {ok}", DartSettings.GetString("note", ""));
            Assert.False(DartSettings.HasKey("other"));
        }

        [Fact]
        public void A_damaged_or_misshapen_import_is_refused_and_changes_nothing()
        {
            DartSettings.SetString("panel_accent", "FF8800");

            // Refused in turn: text that is not base64, a JSON array, a non-string value, cut-off
            // JSON and an object without "settings".
            Assert.False(DartSettingsExport.ImportFromBase64("not base64!"));
            Assert.False(DartSettingsExport.ImportFromBase64(B64("[\"settings\"]")));
            Assert.False(DartSettingsExport.ImportFromBase64(B64("{\"settings\":{\"a\":1}}")));
            Assert.False(DartSettingsExport.ImportFromBase64(B64("{\"settings\":{\"a\":\"1\"")));
            Assert.False(DartSettingsExport.ImportFromBase64(B64("{\"other\":{}}")));

            Assert.Equal("FF8800", DartSettings.GetString("panel_accent", ""));
        }

        [Fact]
        public void A_preset_is_applied_and_the_state_saved_as_a_custom_preset_applies_back_after_a_relaunch()
        {
            // Applying Basic sets its option keys and also drives QualitySettings: anti-aliasing
            // off, shadows left on.
            DartPresets.Apply(DartPresets.Basic);
            Assert.Equal(DartPresets.Basic, DartPresets.Current());
            Assert.True(DartSettings.GetBool("opt_no_msaa", false));
            Assert.False(DartSettings.GetBool("opt_no_shadows", true));
            Assert.Equal(0, QualitySettings.antiAliasing);
            Assert.NotEqual(ShadowQuality.Disable, QualitySettings.shadows);

            DartSettings.SetBool("opt_no_shadows", true);
            // Changing one option away from Basic's values makes Current report Custom.
            Assert.Equal(DartPresets.Custom, DartPresets.Current());
            // The saved name comes back trimmed and without the semicolon, while "basic" is
            // refused with null.
            Assert.Equal("Mine", DartPresets.SaveCurrentAs("  Mine;"));
            Assert.Null(DartPresets.SaveCurrentAs("basic"));

            DartPresets.Apply(DartPresets.Extreme);
            Assert.Equal(DartPresets.Extreme, DartPresets.Current());
            // Extreme is applied and the settings reloaded from the file before "Mine" is applied,
            // so its values cannot be leftovers in memory.
            SettingsEnv.Relaunch();
            DartPresets.Apply("Mine");

            Assert.Equal("Mine", DartPresets.Current());
            Assert.True(DartSettings.GetBool("opt_no_shadows", false));
            Assert.True(DartSettings.GetBool("opt_no_msaa", false));
            Assert.False(DartSettings.GetBool("opt_x_half_res", true));
            Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
            Assert.Equal(new List<string> { "Mine" }, DartPresets.GetCustomNames());
        }

        [Fact]
        public void A_visual_preset_is_applied_and_a_saved_visual_preset_applies_back_after_a_relaunch()
        {
            // DartSet turns vis_sd_solid on and leaves opt_x_black_bg off.
            DartVisualPresets.Apply(DartVisualPresets.DartSet);
            Assert.Equal(DartVisualPresets.DartSet, DartVisualPresets.Current());
            Assert.True(DartSettings.GetBool("vis_sd_solid", false));
            Assert.False(DartSettings.GetBool("opt_x_black_bg", true));

            DartSettings.SetBool("opt_x_black_bg", true);
            Assert.Equal("Night", DartVisualPresets.SaveCurrentAs("Night"));
            // Vanilla is applied before the relaunch, so the "Night" values checked below come
            // from applying it, not from the state at save time.
            DartVisualPresets.ApplyVanilla();
            Assert.Equal(DartVisualPresets.Vanilla, DartVisualPresets.Current());

            SettingsEnv.Relaunch();
            DartVisualPresets.Apply("Night");
            Assert.Equal("Night", DartVisualPresets.Current());
            Assert.True(DartSettings.GetBool("opt_x_black_bg", false));
            Assert.True(DartSettings.GetBool("vis_sd_solid", false));
        }

        [Fact]
        public void The_launch_seeds_the_defaults_and_the_DART_presets_into_a_new_settings_file()
        {
            // DartNet (created by the launch) connects to a loopback listener, never the bot.
            using (new LoopbackBot())
                RuntimeBootstrap.Initialize();

            SettingsEnv.Relaunch();
            // A new file gets defaults version "9", the savestate unlock value, the practice timer
            // and both DartSet presets.
            Assert.Equal("9", DartSettings.GetString("dart_defaults_version", ""));
            Assert.Equal("2", DartSettings.GetString("DART.savestate.unlocked", ""));
            Assert.True(DartSettings.GetBool("practice_show_timer", false));
            Assert.Equal(DartPresets.DartSet, DartPresets.Current());
            Assert.Equal(DartVisualPresets.DartSet, DartVisualPresets.Current());
        }

        [Fact]
        public void Seeding_at_the_current_version_only_fills_missing_keys_and_an_older_version_overwrites()
        {
            // At version "9", seeding keeps the stored opt_uncap_fps of "0", adds the missing
            // ss_restore_boxes and does not apply the DartSet preset.
            DartSettings.ReplaceAll(new Dictionary<string, string> { { "dart_defaults_version", "9" }, { "opt_uncap_fps", "0" } });
            DartDefaults.SeedOnLaunch();
            Assert.False(DartSettings.GetBool("opt_uncap_fps", true));
            Assert.True(DartSettings.GetBool("ss_restore_boxes", false));
            Assert.NotEqual(DartPresets.DartSet, DartPresets.Current());

            // An older version "7" makes seeding overwrite opt_uncap_fps and raise the stored
            // version to "9".
            DartSettings.SetString("dart_defaults_version", "7");
            DartDefaults.SeedOnLaunch();
            Assert.True(DartSettings.GetBool("opt_uncap_fps", false));
            Assert.Equal("9", DartSettings.GetString("dart_defaults_version", ""));
        }
    }
}
