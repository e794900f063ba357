using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using static Game.Tests.PanelTests;

namespace Game.Tests
{
    // Scene toggles, visual mods, sounds, the costume, the overlays and the debug tools in the patched game.
    [Collection("game")]
    public sealed class OverlayTests
    {
        private readonly PatchedGame _game;

        public OverlayTests(PatchedGame game) { _game = game; }

        // The rect "x,y,w,h" of the first line drawn last pass that ends with the text.
        private static float[] Rect(IEnumerable<string> screen, string text)
        {
            return screen.First(l => l.EndsWith(text)).Split(' ')[0].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }

        // A click in the middle of what was drawn with the text, dx right of it.
        private static string ClickOn(IEnumerable<string> screen, string text, float dx = 0)
        {
            float[] r = Rect(screen, text);
            return FormattableString.Invariant($"click {r[0] + r[2] / 2 + dx} {r[1] + r[3] / 2}");
        }

        private static object Get(object o, string member)
        {
            Type t = o.GetType();
            return t.GetProperty(member)?.GetValue(o) ?? t.GetField(member)?.GetValue(o);
        }

        // A component of the scene object of that name.
        private static object Component(Player player, string gameObject, string type)
        {
            Assembly core = player.Load("UnityEngine.CoreModule");
            object go = core.GetType("UnityEngine.GameObject", true).GetMethod("Find").Invoke(null, new object[] { gameObject });
            return go?.GetType().GetMethod("GetComponent", new[] { typeof(Type) }).Invoke(go, new object[] { core.GetType("UnityEngine." + type, true) });
        }

        // Binds the runtime's action ids to keys, as the panel's bind buttons do.
        private static void Bind(Player player, params (int id, string key)[] binds)
        {
            Type keyCode = player.Load("UnityEngine.CoreModule").GetType("UnityEngine.KeyCode", true);
            MethodInfo set = player.Load("Dart.Runtime").GetType("Dart.Runtime.DartKeyBinds", true).GetMethod("SetBind");
            foreach (var (id, key) in binds) set.Invoke(null, new[] { id, Enum.Parse(keyCode, key) });
        }

        private static string Settings(string install)
        {
            return File.ReadAllText(Path.Combine(Path.GetDirectoryName(install), "persistent", "DART", "DART.settings.txt"));
        }

        [Fact]
        public void Scene_toggles_and_visual_mods_change_the_stage_objects()
        {
            string install = _game.Copy();
            Player player = GameTests.Start(install);
            // Optimizations: disable shadows (85); Extreme: no HDR (104); Visuals: Custom Visuals (204), superboost hitboxes (236).
            Bind(player, (85, "J"), (104, "K"), (204, "U"), (236, "I"));
            Do(player, "scene Metro", "frames 150");
            object light = Component(player, "Directional Light", "Light");
            object camera = Component(player, "Main Camera", "Camera");
            object tile = Component(player, "SR_ENV_Metro_Foreground_B_01", "MeshRenderer");
            object stageMaterial = Get(tile, "sharedMaterial");
            Func<object, string, string> colour = (renderer, prop) => Get(renderer, "sharedMaterial").GetType().GetMethod("GetColor", new[] { typeof(string) })
                .Invoke(Get(renderer, "sharedMaterial"), new object[] { prop }).ToString();
            // The DART preset starts with shadows off; the hitbox is on by default, a fill in the default colour.
            Assert.Equal("None", Get(light, "shadows").ToString());
            Assert.Equal("RGBA(0.180, 0.569, 0.749, 0.627)", colour(Component(player, "DART_SuperBoostHitbox", "MeshRenderer"), "_Color"));

            // The hitbox colour typed on the Visuals page.
            Do(player, "press F2", "frames 10");
            Do(player, ClickOn(player.Screen(), "Label <color=#FFFFFFA8>Visuals</color>"));
            Do(player, ClickOn(player.Screen(), "TextField #2E91BF"), "press Backspace", "press Backspace", "press Backspace", "press Backspace",
                "press Backspace", "press Backspace", "type FF0000", "press F2", "frames 30");
            Assert.Equal("RGBA(1.000, 0.000, 0.000, 0.627)", colour(Component(player, "DART_SuperBoostHitbox", "MeshRenderer"), "_Color"));

            Do(player, "press J", "press K", "press U", "frames 120");
            Assert.Equal("Soft", Get(light, "shadows").ToString());
            Assert.False((bool)Get(camera, "allowHDR"));
            Assert.NotSame(stageMaterial, Get(tile, "sharedMaterial"));
            Assert.Equal("RGBA(0.000, 0.000, 0.000, 1.000)", colour(tile, "_Color"));

            // Again: the shadows are off, the camera and the tile are back, the hitbox is gone.
            Do(player, "press J", "press K", "press U", "press I", "frames 120");
            Assert.Equal("None", Get(light, "shadows").ToString());
            Assert.True((bool)Get(camera, "allowHDR"));
            Assert.Same(stageMaterial, Get(tile, "sharedMaterial"));
            Assert.Null(Component(player, "DART_SuperBoostHitbox", "MeshRenderer"));
            Assert.Contains("vis_sb_hitbox=0", Settings(install));
        }

        [Fact]
        public void A_sound_slider_saves_every_volume_and_darth_frogger_dresses_the_runner()
        {
            string install = _game.Copy();
            Player player = GameTests.Start(install);
            Do(player, "frames 30", "press F2");
            // Others' "All" slider, dragged to its right end, sets every Others volume.
            Do(player, ClickOn(player.Screen(), "Label <color=#FFFFFFA8>Sounds</color>"));
            float[] all = Rect(player.Screen(), "Label 30%");
            Do(player, FormattableString.Invariant($"drag {all[0] - 20} {all[1] + 13} {all[0] + 100} {all[1] + 13}"));
            Assert.Equal(12, Settings(install).Split('\n').Count(l => l.StartsWith("snd_o_") && l.Trim().EndsWith("=200")));

            // Skins → Darth Frogger: Apply binds its texture to the runner's costume material on a stage.
            Do(player, ClickOn(player.Screen(), "Label <color=#FFFFFFA8>Skins</color>"));
            Do(player, ClickOn(player.Screen(), "Button Apply"), "press Escape", "scene Metro", "frames 90");
            object material = Get(Component(player, "Body", "SkinnedMeshRenderer"), "sharedMaterial");
            Func<string> texture = () => Get(material.GetType().GetMethod("GetTexture", new[] { typeof(string) }).Invoke(material, new object[] { "_MainTexture" }), "name").ToString();
            Assert.Equal("DART.DarthFrogger", texture());
            Do(player, "press F2", "frames 10");
            Do(player, ClickOn(player.Screen(), "Button Remove"), "frames 5");
            Assert.Equal("SR_CH_Frogman_Costume_01_Skin_01_BaseColor", texture());
        }

        [Fact]
        public void Each_overlay_bind_shows_its_overlay_with_the_figure_from_the_stage()
        {
            Player player = GameTests.Start(_game.Copy());
            // FPS, input viewer and slot start shown; stage, stats, PB, speedo and version hidden.
            Bind(player, (66, "P"), (75, "Y"), (69, "H"), (67, "J"), (68, "K"), (74, "L"), (199, "U"), (196, "I"), (10, "O"));
            Do(player, "frames 30", "press F2");
            Do(player, ClickOn(player.Screen(), "Label <color=#FFFFFFA8>Overlays</color>"));
            Do(player, ClickOn(player.Screen(), "Button Adv"), "press Escape", "scene Metro", "frames 150");
            Do(player, "press P", "press Y", "press H", "frames 2");
            Assert.DoesNotContain(player.Screen(), l => l.Contains("FPS:") || l.EndsWith("Label RIGHT") || l.Contains("SLOT"));
            Do(player, "press P", "press Y", "press H", "press J", "press K", "press L", "press U", "press I");

            // The runner's velocity is (3, 4), as the simulation would set it; Right is held for half a second, the player
            // switches to slot 2 and ends a lap 3.3 s after the stage loaded.
            object frame = Get(Get(player.Load("Assembly-CSharp").GetType("StellarManager", true).GetField("Instance").GetValue(null), "SimulationSystem"), "PredictedFrame");
            Assembly quantum = player.Load("quantum.code"), fixedPoint = player.Load("PhotonDeterministic");
            Func<string, object> create = name => Activator.CreateInstance(quantum.GetType(name, false) ?? fixedPoint.GetType(name, true));
            object runner = create("Quantum.EntityRef"), body = create("Quantum.PhysicsBody"), velocity = create("Photon.Deterministic.FPVector2");
            runner.GetType().GetField("Index").SetValue(runner, 1);
            runner.GetType().GetField("Version").SetValue(runner, 1);
            foreach (var (axis, value) in new[] { ("X", 3), ("Y", 4) })
            {
                object fp = create("Photon.Deterministic.FP");
                fp.GetType().GetField("RawValue").SetValue(fp, value * 65536L);
                velocity.GetType().GetField(axis).SetValue(velocity, fp);
            }
            body.GetType().GetField("Velocity").SetValue(body, velocity);
            frame.GetType().GetMethod("Set").MakeGenericMethod(body.GetType()).Invoke(frame, new[] { runner, body });
            Do(player, "hold RightArrow", "frames 30", "release RightArrow", "press O", "lap 41", "frames 5");

            string screen = string.Join("\n", player.Screen());
            Assert.Contains("Label FPS: 60", screen);
            Assert.Contains("80,1048,66,18 Label 0.48s", screen);
            Assert.Contains("Label SLOT   <color=#707070>[1]</color> <color=#FFE680><b>[2]</b></color>", screen);
            Assert.Contains("Label MetroStageData / A", screen);
            Assert.Contains("Label Runs 0/1  W 0  L 0", screen);
            Assert.Contains("Label PB    0:03.3", screen);
            Assert.Contains("Label Speed    5.00", screen);
            Assert.Contains("Label v2.7", screen);
            // The superboost fill is centred on the stage's volume at (20, 4).
            object mesh = Get(Component(player, "DART_SuperBoostHitbox", "MeshFilter"), "sharedMesh");
            Assert.Equal("(20.00, 4.00, 0.00)", ((Array)Get(mesh, "vertices")).GetValue(0).ToString());
        }

        [Fact]
        public void The_debug_bind_shows_the_log_panel_and_ctrl_shift_f9_pauses_the_runtime_components()
        {
            // -local: the test realm, where the perf tools run.
            using var game = new GameProcess(_game.Copy(), local: true);
            game.Run("frames 30", "press F2");
            game.Run(ClickOn(game.Screen(), "Label <color=#FFFFFFA8>Settings</color>"));
            // Settings → Toggle Debug menu on G.
            game.Run(ClickOn(game.Screen(), "Label Toggle Debug menu", 346), "press G", "frames 30", "press Escape", "press G", "frames 5");
            Assert.Contains(game.Screen(), l => l.Contains("Label ") && l.EndsWith("  Overlay SHOWN (toggle)"));

            game.Run("press ctrl+shift+F9", "frames 5");
            List<string> screen = game.Screen();
            Assert.Contains(screen, l => l.EndsWith("Label DART PAUSED (perf A/B)  -  Ctrl+Shift+F9 to resume"));
            Assert.DoesNotContain(screen, l => l.EndsWith("Label FPS: 60"));
            game.Run("press ctrl+shift+F9", "frames 5");
            Assert.Contains(game.Screen(), l => l.EndsWith("Label FPS: 60"));
        }
    }
}
