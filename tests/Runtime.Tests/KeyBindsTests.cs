/*
 * Checks how DartKeyBinds stores binds and acts on input. A rebound key is written to the binds
 * file as "id=mods|key|0|0" under a "version=7" header and read back after a relaunch. Resetting
 * one bind or all binds restores the defaults. A version 6 file is migrated, keeping only the
 * open-menu bind. DartUiBindPoller acts on the zoom binds and checks their modifiers. SettingsEnv
 * starts each test on its own settings folder, and Relaunch reloads from it. Dispose also resets
 * the camera zoom, which the last test changes.
 */
using System;
using System.IO;
using System.Linq;
using Dart.Runtime;
using UnityEngine;
using Xunit;
using Bind = Dart.Runtime.DartKeyBinds.Bind;
using Mods = Dart.Runtime.DartKeyBinds.BindMods;

namespace Runtime.Tests
{
    /// <summary>
    /// In the "settings" collection, so it runs one at a time with the other classes there.
    /// </summary>
    [Collection("settings")]
    public sealed class KeyBindsTests : IDisposable
    {
        readonly string _dir = SettingsEnv.Start();

        public void Dispose()
        {
            // The zoom multiplier outlives the test, so it is set back to 1 before the next test.
            DartCameraZoom.ZoomReset();
            SettingsEnv.Stop(_dir);
        }

        /// <summary>
        /// Returns the one line for a bind id. The "=" in the prefix stops id 1 from matching 10,
        /// and Single throws if the line is missing or repeated.
        /// </summary>
        static string Line(int id) => File.ReadAllLines(DartPaths.BindsFile).Single(l => l.StartsWith(id + "="));

        /// <summary>
        /// Key down and key up each get their own frame, so the poller sees a press and then a
        /// release.
        /// </summary>
        static void Press(KeyCode k)
        {
            StubHost.KeyDown(k);
            StubHost.RunFrame();
            StubHost.KeyUp(k);
            StubHost.RunFrame();
        }

        [Fact]
        public void A_rebound_key_is_written_to_the_binds_file_and_read_back_on_the_next_launch()
        {
            // Binds Ctrl+Shift+K to the FPS overlay, with its modifiers.
            DartKeyBinds.SetBindFull(DartKeyBinds.Bind_Ov_Fps, new Bind { Mods = Mods.Ctrl | Mods.Shift, Primary = KeyCode.K });

            Assert.Equal("version=7", File.ReadLines(DartPaths.BindsFile).First());
            // The modifiers are stored as their flag value (5 for Ctrl|Shift), followed by the
            // KeyCode number; the last two fields stay 0.
            Assert.Equal(DartKeyBinds.Bind_Ov_Fps + "=5|" + (int)KeyCode.K + "|0|0", Line(DartKeyBinds.Bind_Ov_Fps));

            SettingsEnv.Relaunch();
            Bind b = DartKeyBinds.GetBindFull(DartKeyBinds.Bind_Ov_Fps);
            Assert.Equal((Mods.Ctrl | Mods.Shift, KeyCode.K), (b.Mods, b.Primary));
            // The open-menu bind was never touched and still loads as its F2 default.
            Assert.Equal(KeyCode.F2, DartKeyBinds.GetBind(DartKeyBinds.Bind_OpenMenu));
        }

        [Fact]
        public void Resetting_one_bind_or_all_restores_the_defaults_in_memory_and_in_the_file()
        {
            DartKeyBinds.SetBind(DartKeyBinds.Bind_Ov_Fps, KeyCode.K);
            DartKeyBinds.SetBind(DartKeyBinds.Bind_OpenMenu, KeyCode.F5);

            // Resetting one bind leaves the other rebind in place.
            DartKeyBinds.ResetBind(DartKeyBinds.Bind_OpenMenu);
            Assert.Equal((KeyCode.F2, KeyCode.K), (DartKeyBinds.GetBind(DartKeyBinds.Bind_OpenMenu), DartKeyBinds.GetBind(DartKeyBinds.Bind_Ov_Fps)));

            DartKeyBinds.ResetToDefaults();
            // After a full reset, the FPS bind is written as all zeros: KeyCode.None with no
            // modifiers.
            Assert.Equal(DartKeyBinds.Bind_Ov_Fps + "=0|0|0|0", Line(DartKeyBinds.Bind_Ov_Fps));
            SettingsEnv.Relaunch();
            Assert.Equal(KeyCode.None, DartKeyBinds.GetBind(DartKeyBinds.Bind_Ov_Fps));
            Assert.Equal(KeyCode.F2, DartKeyBinds.GetBind(DartKeyBinds.Bind_OpenMenu));
        }

        [Fact]
        public void An_older_binds_file_keeps_only_the_open_menu_keys_and_is_rewritten()
        {
            // A version 6 file with the FPS bind on K, the open-menu bind on mods 4 with M (read
            // back below as Shift+M), and two more entries.
            File.WriteAllLines(DartPaths.BindsFile, new[]
            {
                "version=6",
                DartKeyBinds.Bind_Ov_Fps + "=0|" + (int)KeyCode.K + "|0|0",
                DartKeyBinds.Bind_OpenMenu + "=4|" + (int)KeyCode.M + "|0|0",
                "160=0|0|0|0",
                "161=0|0|0|0",
            });
            SettingsEnv.Relaunch();

            // Binds other than open-menu are dropped from the old file, so the FPS bind loads as
            // none.
            Assert.Equal(KeyCode.None, DartKeyBinds.GetBind(DartKeyBinds.Bind_Ov_Fps));
            // The player's Shift+M stays first; F2, Insert and Shift+P follow in the alternates.
            int[] menu = DartKeyBinds.OpenMenuBindIds();
            Bind first = DartKeyBinds.GetBindFull(menu[0]);
            Assert.Equal((Mods.Shift, KeyCode.M), (first.Mods, first.Primary));
            Assert.Equal(new[] { KeyCode.F2, KeyCode.Insert, KeyCode.P }, menu.Skip(1).Take(3).Select(DartKeyBinds.GetBind).ToArray());
            // Loading the old file rewrote it with the current header.
            Assert.Equal("version=7", File.ReadLines(DartPaths.BindsFile).First());
        }

        [Fact]
        public void The_camera_zoom_binds_are_polled_and_a_shift_bind_needs_shift()
        {
            // The poller reads the binds each frame and calls the zoom actions.
            new GameObject("poller").AddComponent<DartUiBindPoller>();
            DartKeyBinds.SetBind(DartKeyBinds.Bind_ZoomIn, KeyCode.Z);
            DartKeyBinds.SetBindFull(DartKeyBinds.Bind_ZoomOut, new Bind { Mods = Mods.Shift, Primary = KeyCode.X });
            DartKeyBinds.SetBind(DartKeyBinds.Bind_ZoomReset, KeyCode.R);
            // Past the short window in which a just-bound key is ignored.
            StubHost.RunFrame(0.5f);

            Press(KeyCode.Z);
            // One press of zoom in multiplies the zoom by 0.8.
            Assert.Equal(0.8f, DartCameraZoom.ZoomMul, 4);
            Press(KeyCode.X);
            // X alone does nothing, because its bind needs Shift.
            Assert.Equal(0.8f, DartCameraZoom.ZoomMul, 4);

            // Shift is held for a frame before X is pressed.
            StubHost.KeyDown(KeyCode.LeftShift);
            StubHost.RunFrame();
            Press(KeyCode.X);
            // Zoom out multiplies by 1.25: 0.8 × 1.25 = 1, and a second press below gives 1.25.
            Assert.Equal(1f, DartCameraZoom.ZoomMul, 4);
            Press(KeyCode.X);
            StubHost.KeyUp(KeyCode.LeftShift);
            StubHost.RunFrame();
            Assert.Equal(1.25f, DartCameraZoom.ZoomMul, 4);

            Press(KeyCode.R);
            // Reset returns the multiplier to 1.
            Assert.Equal(1f, DartCameraZoom.ZoomMul, 4);
        }
    }
}
