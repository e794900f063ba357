using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Dart.Runtime;
using Mono.Cecil;
using Xunit;

namespace Runtime.Tests
{
    /// <summary>
    /// The runtime on a patched stand-in game: the SR2_* savestate statics exist on CheatsManager
    /// only after patching, so each test loads the runtime and the stand-ins into their own load
    /// context, with an Assembly-CSharp to which these fields are added as the patcher adds them
    /// (same names and types). The runtime's statics in that context are its own, and the tests
    /// reach it by reflection.
    /// </summary>
    internal sealed class PatchedGame : AssemblyLoadContext
    {
        static readonly string Bin = AppContext.BaseDirectory;
        static byte[] s_patched;
        public readonly string DataDir;
        readonly Type _slots, _cheats, _fp, _vec, _entity;

        public PatchedGame() : base("patched-stand-in-" + Guid.NewGuid().ToString("N"))
        {
            s_patched = s_patched ?? AddSavestateFields();
            _slots = Type("Dart.Runtime", "Dart.Runtime.DartSavestateSlots");
            _cheats = Type("Assembly-CSharp", "CheatsManager");
            _fp = Type("PhotonDeterministic", "Photon.Deterministic.FP");
            _vec = Type("PhotonDeterministic", "Photon.Deterministic.FPVector2");
            _entity = Type("quantum.code", "Quantum.EntityRef");
            DataDir = Path.Combine(Path.GetTempPath(), "dart-ss-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            Type("UnityEngine.IMGUIModule", "UnityEngine.StubHost").GetProperty("PersistentDataPath").SetValue(null, DataDir);
        }

        protected override Assembly Load(AssemblyName name)
        {
            if (name.Name == "Assembly-CSharp") return LoadFromStream(new MemoryStream(s_patched));
            string p = Path.Combine(Bin, name.Name + ".dll");
            return File.Exists(p) ? LoadFromAssemblyPath(p) : null;
        }

        static byte[] AddSavestateFields()
        {
            using var asm = AssemblyDefinition.ReadAssembly(Path.Combine(Bin, "Assembly-CSharp.dll"));
            var mod = asm.MainModule;
            var cm = mod.GetType("CheatsManager");
            void Add(string n, TypeReference t) => cm.Fields.Add(new FieldDefinition(n, Mono.Cecil.FieldAttributes.Public | Mono.Cecil.FieldAttributes.Static, t));
            Add("SR2_HasSavedState", mod.TypeSystem.Boolean);
            Add("SR2_SavedEntity", mod.ImportReference(typeof(Quantum.EntityRef)));
            Add("SR2_SavedPosition", mod.ImportReference(typeof(Photon.Deterministic.FPVector2)));
            Add("SR2_SavedVelocity", mod.ImportReference(typeof(Photon.Deterministic.FPVector2)));
            Add("SR2_SavedBoost", mod.ImportReference(typeof(Photon.Deterministic.FP)));
            Add("SR2_SavedDirection", mod.TypeSystem.Int32);
            Add("SR2_SavedItemHash", mod.TypeSystem.Int32);
            var ms = new MemoryStream();
            asm.Write(ms);
            return ms.ToArray();
        }

        public Type Type(string assembly, string name) => LoadFromAssemblyName(new AssemblyName(assembly)).GetType(name, true);

        public object Slots(string method, params object[] args) => Call(_slots, method, args);

        public object Call(Type t, string method, object[] args) =>
            t.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args);

        public object Get(Type t, string member)
        {
            var p = t.GetProperty(member, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return p != null ? p.GetValue(null) : t.GetField(member, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
        }

        public object Slot(string member) => Get(_slots, member);

        static long Raw(float v) => (long)(v * 65536);

        object Fp(float v)
        {
            object fp = Activator.CreateInstance(_fp);
            _fp.GetField("RawValue").SetValue(fp, Raw(v));
            return fp;
        }

        object Vec(float x, float y)
        {
            object v = Activator.CreateInstance(_vec);
            _vec.GetField("X").SetValue(v, Fp(x));
            _vec.GetField("Y").SetValue(v, Fp(y));
            return v;
        }

        void Set(string f, object v) => _cheats.GetField(f).SetValue(null, v);
        object Read(string f) => _cheats.GetField(f).GetValue(null);

        /// <summary>What the patched bind 2 does: fills the statics from the character.</summary>
        public void Capture(float x, float y, int item, int entityIndex = 3)
        {
            object e = Activator.CreateInstance(_entity);
            _entity.GetField("Index").SetValue(e, entityIndex);
            _entity.GetField("Version").SetValue(e, 7);
            Set("SR2_SavedEntity", e);
            Set("SR2_SavedPosition", Vec(x, y));
            Set("SR2_SavedVelocity", Vec(12.5f, -1f));
            Set("SR2_SavedBoost", Fp(0.75f));
            Set("SR2_SavedDirection", 1);
            Set("SR2_SavedItemHash", item);
            Set("SR2_HasSavedState", true);
        }

        public void ClearStatics()
        {
            Set("SR2_HasSavedState", false);
            Set("SR2_SavedEntity", Activator.CreateInstance(_entity));
            Set("SR2_SavedPosition", Vec(0, 0));
            Set("SR2_SavedVelocity", Vec(0, 0));
            Set("SR2_SavedBoost", Fp(0));
            Set("SR2_SavedDirection", 0);
            Set("SR2_SavedItemHash", 0);
        }

        public bool HasSaved => (bool)Read("SR2_HasSavedState");

        long RawOf(object fp) => (long)_fp.GetField("RawValue").GetValue(fp);

        /// <summary>(has, x, y, item) as the statics hold them.</summary>
        public (bool, float, float, int) Statics()
        {
            object pos = Read("SR2_SavedPosition");
            return (HasSaved, RawOf(_vec.GetField("X").GetValue(pos)) / 65536f, RawOf(_vec.GetField("Y").GetValue(pos)) / 65536f, (int)Read("SR2_SavedItemHash"));
        }

        /// <summary>Every SR2_* value, raw, for exact comparisons.</summary>
        public string Dump()
        {
            object e = Read("SR2_SavedEntity"), pos = Read("SR2_SavedPosition"), vel = Read("SR2_SavedVelocity");
            return string.Join(",", HasSaved, _entity.GetField("Index").GetValue(e), _entity.GetField("Version").GetValue(e),
                RawOf(_vec.GetField("X").GetValue(pos)), RawOf(_vec.GetField("Y").GetValue(pos)),
                RawOf(_vec.GetField("X").GetValue(vel)), RawOf(_vec.GetField("Y").GetValue(vel)),
                RawOf(Read("SR2_SavedBoost")), Read("SR2_SavedDirection"), Read("SR2_SavedItemHash"));
        }
    }

    public sealed class SavestateTests : IDisposable
    {
        readonly PatchedGame _g = new PatchedGame();

        public void Dispose() { try { Directory.Delete(_g.DataDir, true); } catch { } }

        [Fact]
        public void A_blob_is_written_from_the_SR2_fields_primed_back_and_its_spawn_and_item_read()
        {
            _g.Capture(10.5f, -2.25f, 4242);
            string captured = _g.Dump();
            object[] args = { null };
            Assert.True((bool)_g.Slots("TrySerializeActive", args));
            byte[] blob = (byte[])args[0];

            Assert.True(DartChallenges.ExtractSpawnXY(blob, out float x, out float y));
            Assert.Equal((10.5f, -2.25f), (x, y));
            Assert.Equal(4242, DartChallenges.ExtractItemHash(blob));

            _g.ClearStatics();
            Assert.False((bool)_g.Slots("TrySerializeActive", new object[] { null }));
            Assert.True((bool)_g.Slots("PrimeStaticsFromBlob", blob));
            Assert.Equal(captured, _g.Dump());
            Assert.False((bool)_g.Slots("PrimeStaticsFromBlob", new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void Slots_keep_their_own_state_and_switching_primes_the_statics()
        {
            _g.Capture(1, 1, 11);
            Assert.True((bool)_g.Slots("HasState", 0));
            Assert.False((bool)_g.Slots("HasState", 1));

            _g.Slots("SwitchTo", 1);
            Assert.Equal(1, _g.Slot("ActiveSlot"));
            Assert.False(_g.HasSaved);
            _g.Capture(2, 2, 22);
            Assert.True((bool)_g.Slots("HasState", 1));

            _g.Slots("LoadFrom", 0);
            Assert.Equal((true, 1f, 1f, 11), _g.Statics());
            Assert.Equal(2, _g.Slot("UnlockedCount"));

            _g.Slots("SwitchTo", 3);
            Assert.Equal(4, _g.Slot("UnlockedCount"));
            Assert.False(_g.HasSaved);
            _g.Slots("CycleSlot");
            Assert.Equal((0, (true, 1f, 1f, 11)), ((int)_g.Slot("ActiveSlot"), _g.Statics()));
            _g.Slots("CycleSlot");
            Assert.Equal((1, (true, 2f, 2f, 22)), ((int)_g.Slot("ActiveSlot"), _g.Statics()));
        }

        [Fact]
        public void A_challenge_blob_primed_over_a_slot_is_undone_by_restoring_the_active_slot()
        {
            _g.Capture(5, 6, 1);
            object[] args = { null };
            _g.Slots("HasState", 0);
            _g.Capture(-40, 80, 9, entityIndex: 12);
            _g.Slots("TrySerializeActive", args);
            _g.Capture(5, 6, 1);

            Assert.True((bool)_g.Slots("PrimeStaticsFromBlob", (byte[])args[0]));
            Assert.Equal((true, -40f, 80f, 9), _g.Statics());
            _g.Slots("RestoreStaticsToActiveSlot");
            Assert.Equal((true, 5f, 6f, 1), _g.Statics());
        }

        [Fact]
        public void The_savestate_file_holds_named_states_per_map()
        {
            string b64 = Convert.ToBase64String(new byte[60]);
            Directory.CreateDirectory(Path.Combine(_g.DataDir, "DART"));
            File.WriteAllText(Path.Combine(_g.DataDir, "DART", "DART.savestates.txt"),
                "# comment\n" +
                "Metro/A\tStart\trw\t" + b64 + "\n" +
                "Forest/B\tCave\tro\t" + b64 + "\n" +
                "Metro/A\tShortcut\tro\t" + b64 + "\n" +
                "Metro/A\tbroken\trw\n" +
                "Metro/A\tBad blob\trw\t***\n");
            var storage = _g.Type("Dart.Runtime", "Dart.Runtime.DartSavestateStorage");

            var names = new System.Collections.Generic.List<string>();
            foreach (object e in (IEnumerable)_g.Call(storage, "GetForMap", new object[] { "Metro/A" }))
                names.Add((string)e.GetType().GetField("Name").GetValue(e));

            Assert.Equal(new[] { "Start", "Shortcut" }, names.ToArray());
            Assert.True((bool)_g.Call(storage, "IsReadOnly", new object[] { "Shortcut" }));
            Assert.False((bool)_g.Call(storage, "IsReadOnly", new object[] { "Start" }));
        }
    }
}
