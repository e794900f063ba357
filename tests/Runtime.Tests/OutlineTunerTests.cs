/*
 * Checks that DartOutlineTuner's changes to a character's outline material and body render queue
 * are undone and reapplied as settings and the component change. Frog builds a skinned character
 * with a body material and an outline material at fixed queues and depth flags, plus the tuner.
 * The tests change settings through DartSettings and run a frame for the tuner to act. The
 * constructor resets two static timestamps by reflection, so cached scene state dated by earlier
 * tests is not reused.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Dart.Runtime;
using UnityEngine;
using Xunit;
using static Runtime.Tests.SkinTestEnv;

namespace Runtime.Tests
{
    [Collection("settings")]
    public sealed class OutlineTunerTests : IDisposable
    {
        readonly string _dir = SettingsEnv.Start();

        public OutlineTunerTests()
        {
            // The renderer list and heavy-work gate of a new process: earlier tests dated them on a
            // clock and frame count that restart at each test.
            SettingsEnv.Field(typeof(DartSceneScan), "s_renderersAt").SetValue(null, -1f);
            SettingsEnv.Field(typeof(DartDirector), "s_frame").SetValue(null, -1);
        }

        public void Dispose() => SettingsEnv.Stop(_dir);

        /// <summary>A character whose body (queue 2000) is drawn before its outline (queue 2450,
        /// depth flags ZWrite 0, ZTest 4, Cull 2, thickness multiplier 0.1), and the tuner.</summary>
        static (SkinnedMeshRenderer, Material, Material, DartOutlineTuner) Frog()
        {
            var smr = Character("SR_CH_Frogman_Costume_01_Skin_01", 4, "Root_Skl");
            // The body keeps the character's own material, set to queue 2000.
            Material body = smr.sharedMaterial;
            body.renderQueue = 2000;
            var outline = new Material(Shader.Find("SR/Character Outline")) { name = "Frogman_Outline", renderQueue = 2450 };
            outline.SetColor("_OutlineColor", Color.black);
            outline.SetFloat("_ZWrite", 0);
            outline.SetFloat("_ZTest", 4);
            outline.SetFloat("_Cull", 2);
            outline.SetFloat("_OutlineThicknessMultiplier", 0.1f);
            // Body in slot 0 and outline in slot 1; the width test reads the property block of
            // slot 1.
            smr.sharedMaterials = new[] { body, outline };
            return (smr, outline, body, new GameObject("tuner").AddComponent<DartOutlineTuner>());
        }

        /// <summary>
        /// The order is ZWrite, ZTest, Cull, matching the arrays the tests compare against.
        /// </summary>
        static float[] DepthFlags(Material m) => new[] { m.GetFloat("_ZWrite"), m.GetFloat("_ZTest"), m.GetFloat("_Cull") };

        [Fact]
        public void On_top_flags_and_queues_come_back_after_opaque_mode_the_neutral_path_and_a_disable()
        {
            var (_, outline, body, tuner) = Frog();
            // On-top mode should give the outline ZWrite 1, ZTest 0 and Cull 1.
            float[] onTop = { 1, 0, 1 };
            DartSettings.SetBool("vis_outline_ontop", true);
            StubHost.RunFrame();
            Assert.Equal(onTop, DepthFlags(outline));
            // The body moves from 2000 to 2455, five past the outline's 2450, so the body is drawn
            // after the outline.
            Assert.Equal(2455, body.renderQueue);

            // One frame in forced-opaque mode and one back out; the on-top flags must come back
            // afterwards.
            DartSettings.SetBool("dbg_outline_force_opaque", true);
            StubHost.RunFrame();
            DartSettings.SetBool("dbg_outline_force_opaque", false);
            StubHost.RunFrame();
            Assert.Equal(onTop, DepthFlags(outline));

            DartSettings.SetBool("vis_outline_ontop", false);
            StubHost.RunFrame();
            // Turning on-top off returns the body to its own queue.
            Assert.Equal(2000, body.renderQueue);
            DartSettings.SetBool("vis_outline_ontop", true);
            StubHost.RunFrame();
            Assert.Equal(2455, body.renderQueue);

            tuner.enabled = false;
            // Disabling the component restores the native flags and queue at once, with no frame
            // run.
            Assert.Equal(new float[] { 0, 4, 2 }, DepthFlags(outline));
            Assert.Equal(2000, body.renderQueue);
            tuner.enabled = true;
            // After it is enabled again, a frame is needed before the on-top values return.
            StubHost.RunFrame();
            Assert.Equal(onTop, DepthFlags(outline));
            Assert.Equal(2455, body.renderQueue);
        }

        [Fact]
        public void An_outline_width_that_is_no_whole_percent_leaves_the_width_native()
        {
            var (smr, _, _, _) = Frog();
            DartSettings.SetBool("vis_outline_ontop", true);
            // With no local player every character counts as "others"; the self width only makes
            // the tuner write widths.
            DartSettings.SetString("vis_outline_w_self", "150");
            // "1.5" is not a whole percent, unlike "150".
            DartSettings.SetString("vis_outline_w_others", "1.5");
            StubHost.RunFrame();

            // The engine stand-in's property block has no float getter.
            var block = new MaterialPropertyBlock();
            // Slot 1 holds the outline material.
            smr.GetPropertyBlock(block, 1);
            object set = typeof(MaterialPropertyBlock).GetField("m_Set", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(block);
            var props = (Dictionary<string, object>)set.GetType().GetField("m_Props", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(set);
            // The block holds the material's native 0.1, not a value scaled by the others width.
            Assert.Equal(0.1f, props["_OutlineThicknessMultiplier"]);
        }
    }
}
