/*
 * Holds the state and the lookup tables for repainting character materials with user skins, and
 * for writing the original values back later. Each Skin carries its decoded textures and raw RGBA
 * buffers. It also has stash lists that pair a material and a property name with the value that
 * was there before it was overwritten, so a revert can put each value back. The static string and
 * tuple tables name the shader properties that are tinted, whitened, zeroed or flattened. Static
 * sets are shared by every instance, so a renderer claimed or a key logged by one instance counts
 * for all of them. SanitizeId and NormalizeHex turn user-typed ids and colours into a fixed form
 * before they are stored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Quantum;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Material = UnityEngine.Material;
using Object = UnityEngine.Object;
using Texture = UnityEngine.Texture;
using Texture2D = UnityEngine.Texture2D;

namespace Dart.Runtime {
  /// <summary>Repaints players/others with user .dart skins (runtime/skins/&lt;char&gt;/*.json+png). Patch-and-revert, guarded rescan.</summary>
  internal sealed partial class DartUserSkin : MonoBehaviour {
    private readonly List<Skin> _skins = new List<Skin>();
    /// <summary>
    /// The first scan time comes from DartScanPhase.Next() rather than zero, so a scan is not
    /// necessarily due on the first frame.
    /// </summary>
    private float _nextScanTime = DartScanPhase.Next();
    private readonly List<string> _equippedMatNames = new List<string>();
    private readonly HashSet<Renderer> _outlinedRenderers = new HashSet<Renderer>();
    private int _lastOutlineLogCount = -1;
    private readonly HashSet<Renderer> _headCoveredRenderers = new HashSet<Renderer>();
    private readonly Dictionary<Transform, Skin> _variantByParent = new Dictionary<Transform, Skin>();
    private bool _charDirty = true;
    /// <summary>
    /// Starts far below any real Time value, so the material cache counts as expired until it is
    /// first filled.
    /// </summary>
    private float _allMatsCacheTime = -999f;
    // Zero-alloc gather of a root's materials.
    private readonly List<Material> _matCand = new List<Material>(64);
    private readonly HashSet<Material> _matSeen = new HashSet<Material>();
    private readonly HashSet<Renderer> _selfMaskedRenderers = new HashSet<Renderer>();
    private readonly Dictionary<string, Transform> _menuSelfCache = new Dictionary<string, Transform>();
    /// <summary>
    /// A value of -1 means this cache has never been stamped.
    /// </summary>
    private float _menuSelfCacheTime = -1f;
    private readonly Dictionary<Transform, List<Material>> _rootMats = new Dictionary<Transform, List<Material>>();
    /// <summary>
    /// Lists every colour property name that can carry an outline or rim tint, including both
    /// spellings of colour.
    /// </summary>
    private static readonly string[] s_outlineProps = {
      "_Outline_Color","_Outline_Color_D","_Outline_Color_Default","_Outline_Color_Damage","_OutlineColor","_OutlineColour",
      "_RimColor","_RimColour","_EdgeColor","_FresnelColor"};
    // RE: BattleRoyaleCharacter_Outline (URP silhouette pass) keywords these as _Outline_Color_Default/_Damage (live probe 319950); tint both so the pre-damage + damaged states match.
    private static readonly string[] s_outlineColorApply = { "_Outline_Color_Default", "_Outline_Color_Damage", "_Outline_Color_D" };
    // .mat pass-render properties only: our invisible-hull alpha mask keeps the layer's real color pass.
    private static readonly string[] s_outlineThicknessProps = {
      "_OutlineThicknessMultiplier","_OutlineThickness","_Outline_Thickness_Default","_Outline_Thickness_Damage",
      "_MinOutlineThickness","_MaxOutlineThickness"};
    /// <summary>
    /// A texture property list for materials that use none of the more specific base-colour names.
    /// </summary>
    private static readonly string[] s_fallbackTextureProps = { "_MainTex","_BaseMap","_BaseColorMap","_AlbedoMap","_Albedo","_Diffuse" };

    // Toggle-off restore. Native albedo per (material,texprop), first capture wins.
    private static readonly Dictionary<Material, Dictionary<string, Texture>> s_nativeTex =
      new Dictionary<Material, Dictionary<string, Texture>>();
    // Cross-instance claim: MPE Load_Character makes several CharacterVisual instances (live probe), so only the first (deterministic ordinal-name) claims a renderer's outline.
    internal static readonly HashSet<Renderer> s_claimedOutline = new HashSet<Renderer>();
    // Head-recolor diagnostic: one line per (variant,target,material) combo (per map, not a flood).
    private static readonly HashSet<string> _headDiagLogged = new HashSet<string>();
    // True after Forget until the user hits Reset/reopen (RescanNow clears this).
    private static readonly HashSet<string> s_sessionForgottenIds =
      new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    // Prop precedence, probe-narrowed: BaseMap beats _MainTex (flat dye skins would pass body-only at Laser's MainTex).
    private static readonly string[] s_baseColorTexProps = { "_MainTexture", "_BaseMap", "_BaseColorMap", "_MainTex", "_BaseColorTexture" };
    /// <summary>
    /// Strings cached per token in s_needles, which uses ordinal and therefore case-sensitive keys.
    /// </summary>
    private sealed class TokenNeedles {
      public string CharPfx, Needle, NeedleBody, NeedleT, NeedleTBody;
    }
    private static readonly Dictionary<string, TokenNeedles> s_needles = new Dictionary<string, TokenNeedles>(System.StringComparer.Ordinal);
    /// <summary>
    /// Each stash entry records one material, one property name and the value read before that
    /// property was overwritten; writing Original back to Mat.Prop undoes the change.
    /// </summary>
    internal struct TextureStash { public Material Mat; public string Prop; public Texture Original; }
    internal struct ColorStash   { public Material Mat; public string Prop; public Color Original; }
    internal struct FloatStash   { public Material Mat; public string Prop; public float Original; }
    internal struct VectorStash  { public Material Mat; public string Prop; public Vector4 Original; }
    private static bool s_coverDiag = false;
    /// <summary>
    /// Colour property names of the secondary maps.
    /// </summary>
    private static readonly string[] s_secWhiten = {
      "_MainColor","_Overall_Tint","_Color_X","_Color_X_1","_Color_Y","_Color_Y_1"
    };
    /// <summary>
    /// Further colour property names, covering the second main colour, emission, dodge, rim and
    /// specular.
    /// </summary>
    private static readonly string[] s_secZeroCol = {
      "_MainColor_1","_EmissionColor","_SlideDodge","_Rim_Additive_Color","_Main_Rim_Light_Color",
      "_SpecularColor","_SpecularColor_1","_SpecularColor_2"
    };
    /// <summary>
    /// Float property names, all of them rim or fresnel powers.
    /// </summary>
    private static readonly string[] s_secZeroFloat = {
      "_Master_Rim_Light_Power","_Main_Rim_Light_Power","_Fresnel_Power"
    };
    /// <summary>
    /// Texture property names of the secondary, emission and specular maps.
    /// </summary>
    private static readonly string[] s_secBlackTex = {
      "_MainTexture_1","_EmissionMap","_SpecularMap"
    };
    /// <summary>
    /// Lower-case name fragments, unlike the property tables, which are in exact case.
    /// </summary>
    private static readonly string[] s_secAddKw = {
      "emiss","spec","rim","fresnel","dodge","glow","sheen","reflect"
    };
    // Head-covering swaps preset over the two-tone mats (hood on e.g. RIP Reaper; helmet on e.g. Destiny Shorty). Plain neutralizes the isolated mask's base <50% fill red; hair keeps ITS props (fire/ember hair) and only its fill-strength geometry is flattened.
    private static readonly string[] s_headFlatFloats = {
      "_Smoothness","0","_Cell_Density","0","_Angle","0.04","_Normal_Map_Details","0",
      "_Use_World_Position","0","_Normal_Map_Strength","0","_Ambient_Light_Strength","0.5",
      "_Silhouette_Rim_Light_Length","0.4"
    };
    /// <summary>
    /// Flat entries with a stride of five: a property name followed by the x, y, z and w components
    /// as strings; for example "_Cutoff_Threshold","10","10","0","0" stands for (10,10,0,0). The
    /// float table above uses a stride of two, as name and value pairs.
    /// </summary>
    private static readonly string[] s_headFlatVectors = {
      "_Cutoff_Threshold","10","10","0","0",
      "_Color_Transition_X","10","10","0","0",
      "_Color_Transition_Y","10","10","0","0",
      "_Specular_Transition","1","1","0","0",
      "_Voronoi_Contrast","1","1","0","0",
      "_Silhouette_Rim_Light_Transition","1","1","0","0"
    };
    // Fire-look recolor of the native body highlight/shadow/rim colors, WAIVED for the id:body fire-look outfit only (its Burnt Boss identity IS these fiery hues): the author matches the outfit's own molten mask with fire hues. Every other skin and every other outfit stay neutralized; _MainColor/spec/_Color_X/Y* stay split-whitened per map.
    private static readonly string[] s_fireHairColorProps = {
      "_MainColor","_MainColor_1","_Main_Rim_Light_Color","_Shadow_Color",
      "_Rim_Additive_Color","_SpecularColor","_SpecularColor_1","_SpecularColor_2",
      "_Color_X","_Color_X_1","_Color_Y","_Color_Y_1"
    };
    /// <summary>
    /// Static, so one scratch list is shared by every instance; it holds up to 8 materials before
    /// it grows.
    /// </summary>
    private static readonly List<Material> s_matScratch = new List<Material>(8);
    // Perf buckets default on in the test realm only (DartBuildInfo.IsTestRealm).
    private static bool s_perfBuckets = DartBuildInfo.IsTestRealm;
    /// <summary>
    /// Ordinal set, so each exact key is logged once per session across all instances.
    /// </summary>
    private static readonly HashSet<string> s_modelGateLogged = new HashSet<string>(System.StringComparer.Ordinal);
    // Name keywords of native outline-class (drop shadow / silhouette / outline) materials.
    private static readonly string[] s_outlineMatKeywords = {
      "DropShadow","Drop_Shadow","_DS_","Silhouette","_Outline_","OutlineMat","Outline_Mat"
    };
    /// <summary>
    /// The order gives precedence, from _Base_Color_Map down to _BaseMap.
    /// </summary>
    private static readonly string[] s_outlineBaseTexProps = { "_Base_Color_Map","_BaseColorMap","_BaseMap" };
    private static readonly string[] s_shineTexProps = { "_SpecularMap" };
    private static readonly string[] s_normalTexProps = new string[0];
    /// <summary>
    /// Tint colour property names.
    /// </summary>
    private static readonly string[] s_neutralWhiteColorProps = {
      "_BaseColor","_Color","_Character_Tint","_Gameplay_Tint","_Status_Tint","_Overall_Tint"
    };
    /// <summary>
    /// Colour property names; this list is the same as s_secWhiten.
    /// </summary>
    private static readonly string[] s_neutralAlphaZeroColorProps = {
      "_MainColor","_MainColor_1","_Color_X","_Color_X_1","_Color_Y","_Color_Y_1"
    };
    /// <summary>
    /// Name and value pairs; _Saturation is 1 and every other entry is 0.
    /// </summary>
    private static readonly (string prop, float value)[] s_neutralFloatProps = {
      ("_Hue",0f),("_Saturation",1f),("_Character_Tint_Bool",0f),
      ("_Gameplay_Tint_Bool",0f),("_Status_Tint_Bool",0f)
    };
    /// <summary>
    /// Substrings that mark a property name as excluded.
    /// </summary>
    private static readonly string[] s_blendishExcludeContains = {
      "Outline","Shadow","_DS_","DropShadow","Silhouette","_Bool"
    };
    /// <summary>
    /// A mutable static, so a change applies to every instance at once.
    /// </summary>
    internal static bool s_neutralizeBody = true;
    internal static bool s_dumpPatchedMats = true;
    /// <summary>
    /// Ordinal set of keys already dumped, so each material key is dumped once.
    /// </summary>
    private static readonly HashSet<string> s_dumpedKeys = new HashSet<string>(System.StringComparer.Ordinal);
    /// <summary>
    /// RGB only, with no alpha. The main colour and the X/Y colours are white (1,1,1); specular,
    /// rim, emission, glow and shadow colours are black (0,0,0).
    /// </summary>
    private static readonly (string prop, float r, float g, float b)[] s_recipe_CharacterCommon_Colors = {
      ("_MainColor",1f,1f,1f),("_Color_X",1f,1f,1f),("_Color_X_1",1f,1f,1f),("_Color_Y",1f,1f,1f),("_Color_Y_1",1f,1f,1f),
      ("_SpecularColor",0f,0f,0f),("_SpecularColor_1",0f,0f,0f),("_SpecularColor_2",0f,0f,0f),
      ("_Main_Rim_Light_Color",0f,0f,0f),("_Rim_Additive_Color",0f,0f,0f),("_EmissionColor",0f,0f,0f),
      ("_Emissive_Color",0f,0f,0f),("_Color_Emissive",0f,0f,0f),("_Glow_Color",0f,0f,0f),("_Glow_Tint",0f,0f,0f),
      ("_Shadow_Color",0f,0f,0f)
    };
    /// <summary>
    /// _Saturation is 1 and _Ambient_Light_Strength is 0.5; every other float is 0.
    /// </summary>
    private static readonly (string prop, float value)[] s_recipe_CharacterCommon_Floats = {
      ("_Hue",0f),("_Saturation",1f),("_Smoothness",0f),("_Ambient_Light_Strength",0.5f),("_Fresnel_Power",0f),
      ("_Master_Rim_Light_Power",0f),("_Main_Rim_Light_Power",0f),("_Cell_Density",0f),("_Normal_Map_Strength",0f),
      ("_Normal_Map_Details",0f),("_Use_World_Space_Normal",0f),("_Emission",0f),("_EmissionStrength",0f),
      ("_Glow_Power",0f),("_Glow_Intensity",0f),("_Glow_Strength",0f)
    };
    /// <summary>
    /// Typed copy of the values in s_headFlatVectors; for example _Cutoff_Threshold is (10,10,0,0).
    /// </summary>
    private static readonly (string prop, float x, float y, float z, float w)[] s_recipe_CharacterCommon_Vectors = {
      ("_Specular_Transition",1f,1f,0f,0f),("_Cutoff_Threshold",10f,10f,0f,0f),
      ("_Silhouette_Rim_Light_Transition",1f,1f,0f,0f),("_Color_Transition_X",10f,10f,0f,0f),
      ("_Color_Transition_Y",10f,10f,0f,0f),("_Voronoi_Contrast",1f,1f,0f,0f)
    };

    /// <summary>
    /// One loaded skin: the metadata read from its definition, its textures in both decoded and raw
    /// form, and every original material value it has overwritten.
    /// </summary>
    public sealed class Skin {
      /// <summary>
      /// One extra map slot. Raw, W and H keep the pixel buffer and its size; Bright is a
      /// brightness-adjusted texture.
      /// </summary>
      public sealed class PropTexture {
        public Texture2D Tex;
        public string Hint;  // web renderType on the prop material (character-world accompaniment), forwarded at Equip
        internal byte[] Raw;
        internal int W, H;
        internal Texture2D Bright;
        /// <summary>
        /// NaN never compares equal to anything, itself included, so no brightness check can match
        /// until a real value is stored.
        /// </summary>
        internal float BrightVal = float.NaN;
      }
      public string Id, Name, Author, Character, Folder, LoadError;
      /// <summary>
      /// Any other value makes both ScopeSelf and ScopeOthers false.
      /// </summary>
      public int Scope; // 1 = self, 2 = others
      public string TargetToken;
      public string TargetTexName;
      // true when TargetToken is a 3D weapon/model prefab(Entity_Mesh_*) rather than a character-body token: repainted on its own (weapon) element only, skipped on the body.
      public bool IsModel;
      /// <summary>
      /// A value of 1 means the brightness is unchanged.
      /// </summary>
      public float Brightness = 1f;
      public readonly List<string> ExtraTargets = new List<string>();
      /// <summary>
      /// After NormalizeHex this is either an upper-case string starting with "#" or "".
      /// </summary>
      public string OutlineHex;
      public float OutlineWidth = 1f;
      public bool OutlineEnabled;
      // Opt-out: skin with "raw11/Raw11":false to keep native _MainColor instead of white (count-11 habit).
      public bool Raw11 = true;
      public Texture2D Tex;  // skin.png (body) when ready; null until loaded
      public Texture2D HeadTex;  // optional head PNG (skin.png = body, head.png = head)
      public string HeadTargetToken;  // head recolor target, e.g. "Mesh_Pirate_Generic_Head"
      public string HeadTexHint;
      /// <summary>
      /// The body texture's raw RGBA bytes with their width and height; the head and hair sets
      /// below follow the same layout.
      /// </summary>
      internal byte[] RawRGBA; internal int RawW, RawH; internal Texture2D BrightTex;
      internal byte[] HeadRawRGBA; internal int HeadRawW, HeadRawH; internal Texture2D HeadBrightTex;
      // Head/helmet/hood covering swap (hair.png).
      public Texture2D HairTex;
      public string HairTexHint;
      internal byte[] HairRawRGBA; internal int HairRawW, HairRawH; internal Texture2D HairBrightTex;
      // Per-map separate PNGs (tint + albedoish maps). Hint = web renderType: alpha_swap_map | phantom_surface_tint | plain.
      public readonly PropTexture[] Props = new PropTexture[2];
      /// <summary>
      /// Stays white until MainColorCaptured is set.
      /// </summary>
      internal UnityEngine.Color MainColorNative = UnityEngine.Color.white; internal bool MainColorCaptured;
      internal float BrightTexVal = float.NaN;
      internal float HeadBrightTexVal = float.NaN;
      internal float HairBrightTexVal = float.NaN;
      internal float BrightTexDiv = float.NaN;
      // Rested recolor direction (set by the rest-gap calibration): worn patch = MainColor.rgb scaled by rawChannel x ColorNormalize.
      internal Color AccentDir = new Color(1f, 1f, 1f, 1f);
      internal bool AccentComputed;

      public bool TexReady => Tex != null;
      /// <summary>
      /// Both the head texture and a non-empty target token are needed; a head PNG with no token
      /// does not count.
      /// </summary>
      public bool HasHead => HeadTex != null && !string.IsNullOrEmpty(HeadTargetToken);
      public bool HasHair => HairTex != null;
      /// <summary>
      /// Rescans Props on every read, with nothing cached.
      /// </summary>
      public bool HasProp => AnyProp();
      /// <summary>
      /// Every texture property this skin has overwritten, in write order.
      /// </summary>
      internal readonly List<TextureStash> TexStash = new List<TextureStash>();
      internal readonly List<ColorStash> OutlineStash = new List<ColorStash>();
      internal readonly List<TextureStash> OutlineTexStash = new List<TextureStash>();
      internal readonly List<ColorStash> ColorStash = new List<ColorStash>();
      internal readonly List<FloatStash> FloatStash = new List<FloatStash>();
      internal readonly List<VectorStash> VectorStash = new List<VectorStash>();

      /// <summary>
      /// A slot counts only when it has a texture and a non-empty hint; a texture with an empty
      /// hint is ignored. Example: Props[0] has a texture but hint "" and Props[1] is null, so the
      /// result is false.
      /// </summary>
      public bool AnyProp() {
        for (int i = 0; i < Props.Length; i++) if (Props[i] != null && Props[i].Tex != null && !string.IsNullOrEmpty(Props[i].Hint)) return true;
        return false;
      }

      internal bool SlotEquippedThisScan;
      /// <summary>
      /// -1 unknown, 0 whole-mesh, 1 per-part.
      /// </summary>
      internal sbyte PerPartCache = -1; // -1 unknown, 0 whole-mesh, 1 per-part
      internal bool OutlineAppliedNow;

      public bool ScopeSelf => Scope == 1;
      public bool ScopeOthers => Scope == 2;
      public bool LoadFailed => !string.IsNullOrEmpty(LoadError);
      /// <summary>
      /// Counts only texture patches; colour, float and vector stashes are not included.
      /// </summary>
      public int PatchedCount => TexStash.Count;
    }

    /// <summary>
    /// Keeps ASCII digits, '_' and '-', keeps ASCII letters in lower case, and drops everything
    /// else, including spaces and non-ASCII letters. Example: "My Skin!-2" becomes "myskin-2". Null
    /// or "" gives "", and so does a string in which every character is dropped.
    /// </summary>
    private static string SanitizeId(string raw) {
      if (string.IsNullOrEmpty(raw)) return "";
      System.Text.StringBuilder sb = new System.Text.StringBuilder(raw.Length);
      foreach (char c in raw) {
        if (c >= 'a' && c <= 'z') sb.Append(c);
        else if (c >= 'A' && c <= 'Z') sb.Append(char.ToLowerInvariant(c));
        else if (c >= '0' && c <= '9') sb.Append(c);
        else if (c == '_' || c == '-') sb.Append(c);
      }
      return sb.ToString();
    }

    /// <summary>
    /// Trims the input, adds a missing '#', and returns the upper-cased string only if Unity's
    /// ColorUtility parses it. Example: " ff8800 " becomes "#FF8800". Text that cannot be parsed,
    /// or empty input, gives "".
    /// </summary>
    private static string NormalizeHex(string s) {
      if (string.IsNullOrEmpty(s)) return "";
      s = s.Trim();
      if (s.Length == 0) return "";
      if (!s.StartsWith("#")) s = "#" + s;
      Color c;
      // The check uses the parse result only; the returned string is the prefixed input, not a
      // re-formatted colour.
      if (ColorUtility.TryParseHtmlString(s, out c)) return s.ToUpperInvariant();
      return "";
    }

    /// <summary>
    /// Inputs for building a new skin. File paths stand in for the textures a Skin holds once
    /// loaded.
    /// </summary>
    public sealed class CreateSpec {
      public string Character, Name, Author, TargetToken, HeadTargetToken, HeadTexHint;
      public string BasePngPath, HeadPngPath;
      public string HairPngPath, HairTexHint;
      public string OutlineHex;
      public bool OutlineEnabled;
      public float Brightness = 1f, OutlineWidth = 1f;
      /// <summary>
      /// Two entries each, matching the two Skin.Props slots.
      /// </summary>
      public string[] PropPngPaths = new string[2], PropTexHints = new string[2];
      public string ModelPath;
    }
  }
}
