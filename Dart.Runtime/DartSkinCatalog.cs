/*
 * A static table of costume-capable characters, plus pure helpers that turn a character and a UI
 * slot number into asset basenames, texture-name hints and labels. UI slots are 1-based. AssetSlot
 * adds the character's SlotOffset, which is 0 unless set and -1 for four entries, so assets
 * numbered from 0 map to UI slots 1..8; UiSlot undoes this. Characters are found either by display
 * name or by searching an asset name for their token. Both searches scan All in order and return
 * the first match or null.
 */
using System;
using System.Collections.Generic;

namespace Dart.Runtime
{
    /// <summary>
    /// Catalog of characters that offer costume variation slots.
    ///
    ///   - PROP SLOTS  — additional textures (e.g. Broom_BaseColor) offered per slot
    ///     alongside the skin texture.
    ///   - SECONDARY   — second swappable part per slot (Head | Face | Hair Fire).
    ///     Same slot number is used.
    /// </summary>
    internal static class DartSkinCatalog
    {
        /// <summary>
        /// PropCount never reports more than this, even when a character lists more Props.
        /// </summary>
        public const int MaxProps = 2;
        public const string HairTexHint = "Hair_BaseColor";

        public enum SecondaryKind { None, Head, Face, HairFire }

        /// <summary>
        /// Pairs a texture-name hint used to find the prop texture with the label shown for it.
        /// </summary>
        public sealed class PropDef
        {
            public string TexHint;   // texture name hint
            public string Label;     // UI display name ("Broom")
            public PropDef(string hint, string label) { TexHint = hint; Label = label; }
        }

        /// <summary>
        /// Fields not set in an All entry keep their defaults, so SlotOffset is 0, the bools are
        /// false and Props is null.
        /// </summary>
        public sealed class Character
        {
            public string Name;        // ASCII display name
            public string TokenName;   // costume token in asset names
            public int SlotCount;      // 8 for all slot-supported characters
            public SecondaryKind Secondary; // which texture feeds the secondary part
            public bool HasHeadTex;    // head texture present
            public int SlotOffset;     // -1: assets use 0..7 → UI 1..8
            public bool HasHairTex;    // Hair_BaseColor present
            public bool PerPartMaterials; // separate materials per part
            public bool PrebuiltTemplate; // template available for this character
            public PropDef[] Props;    // extra textures as extra slots (Cape, Wings, ...)
        }

        /// <summary>Every costume-slot character family, including Vidna / SkullDuggery / SpeedRunner.</summary>
        public static readonly Character[] All = new Character[]
        {
        new Character { Name = "Cosmonaut",   TokenName = "Cosmonaut",   SlotCount = 8, Secondary = SecondaryKind.None, HasHeadTex = false, PrebuiltTemplate = true },
        new Character { Name = "Falcon",      TokenName = "Falcon",      SlotCount = 8, Secondary = SecondaryKind.None, HasHeadTex = true,  PrebuiltTemplate = true },
        new Character { Name = "Frogman",     TokenName = "Frogman",     SlotCount = 8, Secondary = SecondaryKind.None, HasHeadTex = false, PrebuiltTemplate = true },
        new Character { Name = "Hothead",     TokenName = "Hothead",     SlotCount = 8, Secondary = SecondaryKind.HairFire, HasHeadTex = true, PrebuiltTemplate = true },
        new Character { Name = "ManekiNeko",  TokenName = "ManekiNeko",  SlotCount = 8, Secondary = SecondaryKind.Head, HasHeadTex = true,  PrebuiltTemplate = true },
        new Character { Name = "Moonraker",   TokenName = "MoonRaker",   SlotCount = 8, Secondary = SecondaryKind.Face, HasHeadTex = true,  PrebuiltTemplate = true },
        new Character { Name = "SpeedRunner", TokenName = "Speedrunner", SlotCount = 8, Secondary = SecondaryKind.Face, HasHeadTex = true,  PrebuiltTemplate = true },
        new Character { Name = "Unic",        TokenName = "Unic",        SlotCount = 8, Secondary = SecondaryKind.None, HasHeadTex = false, PrebuiltTemplate = true },
        new Character { Name = "StarLight",   TokenName = "Starlight",   SlotCount = 8, Secondary = SecondaryKind.Head, HasHeadTex = true, SlotOffset = -1, PerPartMaterials = true, HasHairTex = true, PrebuiltTemplate = true },
        new Character { Name = "Salem",       TokenName = "Salem",       SlotCount = 8, Secondary = SecondaryKind.Head, HasHeadTex = true, SlotOffset = -1, PerPartMaterials = true, HasHairTex = true, PrebuiltTemplate = true,
            Props = new[] { new PropDef("Broom_BaseColor", "Broom") } },
        new Character { Name = "SkullDuggery",TokenName = "SkullDuggery",SlotCount = 8, Secondary = SecondaryKind.Head, HasHeadTex = true, SlotOffset = -1, PerPartMaterials = true, HasHairTex = false, PrebuiltTemplate = true,
            Props = new[] { new PropDef("Cape_BaseColor","Cape"), new PropDef("Shovel_BaseColor","Shovel") } },
        new Character { Name = "Vidna",       TokenName = "Vidna",       SlotCount = 8, Secondary = SecondaryKind.Head, HasHeadTex = true, SlotOffset = -1, PerPartMaterials = true, HasHairTex = true, PrebuiltTemplate = true,
            Props = new[] { new PropDef("Wings_BaseColor","Wings") } },
        };

        /// <summary>
        /// Returns 0 for a null character or null Props, otherwise min(length, MaxProps);
        /// SkullDuggery's two props give 2.
        /// </summary>
        public static int PropCount(Character c) { return c == null || c.Props == null ? 0 : Math.Min(c.Props.Length, MaxProps); }

        /// <summary>
        /// For example, Salem (offset -1) UI slot 1 becomes asset slot 0, while Falcon (offset 0)
        /// keeps the number unchanged. A null character is treated as offset 0.
        /// </summary>
        public static int AssetSlot(Character c, int slot1Based) { return slot1Based + (c != null ? c.SlotOffset : 0); }
        /// <summary>
        /// Inverse of AssetSlot: Salem asset slot 0 becomes UI slot 1.
        /// </summary>
        public static int UiSlot(Character c, int assetSlot) { return assetSlot - (c != null ? c.SlotOffset : 0); }

        /// <summary>Skin asset basename for slot (char-specific naming).</summary>
        public static string BaseTarget(Character c, int slot1Based)
        {
            // The asset slot is formatted as two digits, so Salem UI slot 3 gives
            // SR_CH_Salem_Costume_01_Skin_02. c must not be null because TokenName is read
            // directly.
            return $"SR_CH_{c.TokenName}_Costume_01_Skin_{AssetSlot(c, slot1Based):00}";
        }

        /// <summary>Secondary part asset basename (null if no secondary).</summary>
        public static string SecondaryTarget(Character c, int slot1Based)
        {
            // Head and Face reuse the skin basename; only HairFire has its own name, for example
            // Hothead UI slot 2 gives SR_CH_Hothead_Costume_01_Hair_Fire_02.
            switch (c.Secondary)
            {
                case SecondaryKind.Head:     return BaseTarget(c, slot1Based);
                case SecondaryKind.Face:     return BaseTarget(c, slot1Based);
                case SecondaryKind.HairFire: return $"SR_CH_{c.TokenName}_Costume_01_Hair_Fire_{AssetSlot(c, slot1Based):00}";
                default:                     return null;
            }
        }

        /// <summary>
        /// Returns the texture hint for the character's Secondary kind, and null for None.
        /// </summary>
        public static string SecondaryTexHint(Character c)
        {
            switch (c.Secondary)
            {
                case SecondaryKind.Head:     return "Head_BaseColor";
                case SecondaryKind.Face:     return "Face_BaseColor";
                case SecondaryKind.HairFire: return "Hair_Fire";
                default:                     return null;
            }
        }

        public static string SecondaryLabel(Character c)
        {
            switch (c.Secondary)
            {
                case SecondaryKind.Head:     return "Head";
                case SecondaryKind.Face:     return "Face";
                case SecondaryKind.HairFire: return "Hair Fire";
                default:                     return null;
            }
        }

        /// <summary>
        /// Fixed per-character counts, matched case-insensitively through ToLowerInvariant; a null,
        /// empty or unknown name returns 0.
        /// </summary>
        public static int BaseBodyVertCount(string charName)
        {
            if (string.IsNullOrEmpty(charName)) return 0;
            switch (charName.ToLowerInvariant())
            {
                case "frogman":      return 10281;
                case "cosmonaut":    return 8122;
                case "falcon":       return 7631;
                case "hothead":      return 5994;
                case "manekineko":   return 12715;
                case "moonraker":    return 6096;
                case "speedrunner":  return 11260;
                case "unic":         return 7089;
                case "starlight":    return 17682;
                case "salem":        return 8032;
                case "skullduggery": return 7744;
                case "vidna":        return 9519;
                default:             return 0;
            }
        }

        /// <summary>
        /// Matches against Name rather than TokenName, ignoring case.
        /// </summary>
        public static Character FindByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            for (int i = 0; i < All.Length; i++)
                if (string.Equals(All[i].Name, name, StringComparison.OrdinalIgnoreCase)) return All[i];
            return null;
        }

        public static Character InferFromTarget(string target)
        {
            if (string.IsNullOrEmpty(target)) return null;
            for (int i = 0; i < All.Length; i++)
            {
                // Underscores on both sides make the token match only as a whole
                // underscore-delimited segment, so SR_CH_Salem_Costume_01_Skin_00 resolves to
                // Salem; the first match in All order wins.
                string pat = "_" + All[i].TokenName + "_";
                if (target.IndexOf(pat, StringComparison.OrdinalIgnoreCase) >= 0) return All[i];
            }
            return null;
        }

        /// <summary>
        /// Always returns 1..SlotCount in UI numbering, independent of SlotOffset; every current
        /// entry gives 1..8.
        /// </summary>
        public static List<int> SlotsForUI(Character c)
        {
            var list = new List<int>(c.SlotCount);
            for (int i = 1; i <= c.SlotCount; i++) list.Add(i);
            return list;
        }
    }
}
