/*
 * Loads, saves and inspects user skin folders for a MonoBehaviour partial class. LoadSkinFolder
 * turns one folder into a Skin. It parses meta.txt into fields and applies defaults. It then
 * decodes the required body texture and the optional head, hair and two prop textures. Each
 * becomes a hidden Texture2D, and the raw pixel bytes are kept alongside it. SaveMeta writes the
 * same keys back for a later load, BuildEquippedMatNames fills the shared _equippedMatNames list
 * that SkinSlotEquipped then searches, and RestoreSkinOutline undoes changes recorded in a skin's
 * stash lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Dart.Runtime
{
    // User skin folders. Each skin folder under SkinsRoot holds:
    //     meta.txt  -> key=value lines (name, character, author, target, target_extra, target_tex, head_target,
    //                  head_tex_hint, hair_tex_hint, prop*_tex_hint, outline, outline_enabled, brightness,
    //                  outline_pct, outline_width, scope, raw11, tex)
    //     tex.bin / head.bin / hair.bin / prop0.bin / prop1.bin
    //               -> raw textures: i32 width, i32 height, then raw RGBA32 pixels
    // A folder containing ".deleted" is removed instead of loaded.
    internal sealed partial class DartUserSkin : MonoBehaviour
    {
        /// <summary>
        /// Returns a status string for display rather than throwing. On success it is the root path
        /// plus the letter of the opener that worked; otherwise it explains what went wrong. The
        /// whole body is wrapped, so any filesystem error becomes an "(error: ...)" string.
        /// </summary>
        public string OpenSkinsFolder()
        {
            try
            {
                // An empty root would leave every opener with nothing to show, so it stops here
                // and returns a fixed marker instead of a path.
                if (string.IsNullOrEmpty(SkinsRoot))
                {
                    try { UnityEngine.Debug.LogWarning("[DART.UserSkin] open folder: SkinsRoot is empty"); } catch { }
                    return "(SkinsRoot empty)";
                }
                bool createdNow = false;
                // Creates the root on first use so the openers always get a real directory;
                // createdNow only feeds the log line.
                if (!Directory.Exists(SkinsRoot))
                {
                    Directory.CreateDirectory(SkinsRoot);
                    createdNow = true;
                }
                // Runs on every call, after the root is known to exist and before any opener is
                // tried.
                TryNukeInbox(InboxPath);
                try { UnityEngine.Debug.Log("[DART.UserSkin] OpenSkinsFolder. SkinsRoot='" + SkinsRoot + "' createdNow=" + createdNow + " persistentDataPath='" + Application.persistentDataPath + "'"); } catch { }

                string path = SkinsRoot;
                string quoted = "\"" + SkinsRoot + "\"";

                string forward = SkinsRoot.Replace('\\', '/');
                string fileUri = "file:///" + forward.TrimStart('/');

                // Openers are tried in list order. Each pairs a log label with an action that
                // throws on failure. The label's first character is reported to the caller, so
                // every label must start with a distinct letter.
                var attempts = new List<KeyValuePair<string, Action>>();
                attempts.Add(new KeyValuePair<string, Action>("A: Application.OpenURL(\"" + fileUri + "\")", delegate
                {
                    Application.OpenURL(fileUri);
                }));
                // The empty quoted string after start is taken as the window title, so the quoted
                // path that follows is treated as the target and not as a title.
                attempts.Add(new KeyValuePair<string, Action>("B: cmd /c start \"\" \"" + path + "\"", delegate
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = "/c start \"\" \"" + path + "\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }));
                attempts.Add(new KeyValuePair<string, Action>("C: PSI explorer.exe Arguments=quoted (USE=false)", delegate
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = quoted,
                        UseShellExecute = false
                    });
                }));
                attempts.Add(new KeyValuePair<string, Action>("D: PSI FileName=path UseShellExecute=true", delegate
                {
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                }));
                // Passes the path unquoted, unlike C, and is reached only after every earlier
                // opener threw.
                attempts.Add(new KeyValuePair<string, Action>("Z: Process.Start(\"explorer.exe\", path) [BUGGED on paths with spaces]", delegate
                {
                    Process.Start("explorer.exe", path);
                }));

                Exception lastEx = null;
                string succeededLabel = null;
                // The first opener that returns without throwing wins and the loop stops, so at
                // most one window is requested. An action that returns normally counts as success
                // even if nothing visibly opened.
                for (int i = 0; i < attempts.Count; i++)
                {
                    KeyValuePair<string, Action> a = attempts[i];
                    try
                    {
                        try { UnityEngine.Debug.Log("[DART.UserSkin] open-attempt " + a.Key); } catch { }
                        a.Value();
                        try { UnityEngine.Debug.Log("[DART.UserSkin] open-attempt " + a.Key + " -> SUCCESS"); } catch { }
                        succeededLabel = a.Key;
                        break;
                    }
                    catch (Exception innerEx)
                    {
                        lastEx = innerEx;
                        try { UnityEngine.Debug.LogWarning("[DART.UserSkin] open-attempt " + a.Key + " -> " + innerEx.GetType().Name + ": " + innerEx.Message); } catch { }
                    }
                }

                // succeededLabel stays null only when every opener threw; lastEx then holds the
                // exception from the final attempt.
                if (succeededLabel == null)
                {
                    try { UnityEngine.Debug.LogError("[DART.UserSkin] OpenSkinsFolder: all " + attempts.Count + " methods threw. Last: " + (lastEx != null ? lastEx.Message : "(none)")); } catch { }
                    return SkinsRoot + "  (all openers threw — use 'Copy folder path')";
                }
                // Report the prefix of the method that worked ("A"/"B"/"C"/"D"/"Z").
                string methodLetter = succeededLabel.Substring(0, 1);
                return SkinsRoot + "  (via " + methodLetter + ")";
            }
            catch (Exception ex)
            {
                try { UnityEngine.Debug.LogWarning("[DART.UserSkin] open folder outer: " + ex.Message); } catch { }
                return SkinsRoot + "  (error: " + ex.Message + ")";
            }
        }

        /// <summary>
        /// Returns null only for a folder carrying a .deleted marker, which is removed instead of
        /// loaded. Any other problem still returns the Skin with LoadError set, so broken folders
        /// stay visible to callers. Meta is parsed first because its tex key picks the body file
        /// and its hint keys decide the prop hints.
        /// </summary>
        private Skin LoadSkinFolder(string folder)
        {
            try
            {
                // The marker check and the deletion sit inside a catch that swallows errors, so a
                // failed check falls through to a normal load. The deletion's failure text is
                // discarded.
                if (File.Exists(Path.Combine(folder, ".deleted")))
                {
                    string deleteFailure;
                    TryDeleteFolderHard(folder, out deleteFailure);
                    return null;
                }
            }
            catch { }
            // Id and Name both start as the folder's own name. A name key later overrides Name but
            // never Id, and Id is also used in the texture names.
            var s = new Skin { Id = Path.GetFileName(folder), Name = Path.GetFileName(folder), Folder = folder, OutlineHex = "" };
            try { s.IsModel = File.Exists(Path.Combine(folder, "char.txt")); } catch { }
            // Records whether meta set outline_enabled explicitly, so the fallback after parsing
            // cannot override an explicit 0.
            bool outlineEnabledWasSpecified = false;
            string meta = Path.Combine(folder, "meta.txt");
            // Default body file name; a tex key can name another file in the same folder.
            string texFile = "tex.bin";
            try
            {
                if (File.Exists(meta))
                {
                    string[] lines = ReadAllLinesSafe(meta).ToArray();
                    for (int li = 0; li < lines.Length; li++)
                    {
                        // Lines are trimmed first, so blank lines, indented # comments and spaces
                        // around = are tolerated. A line with no = or starting with = is skipped.
                        // The value is everything after the first =, so values may contain =
                        // themselves.
                        string line = lines[li].Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        int i = line.IndexOf('=');
                        if (i <= 0) continue;
                        // Keys are case-insensitive, and unknown keys fall through the switch
                        // unused. For repeated keys the last one wins, except target_extra, which
                        // clears the list and rebuilds it.
                        string k = line.Substring(0, i).Trim().ToLowerInvariant();
                        string v = line.Substring(i + 1).Trim();
                        switch (k)
                        {
                            case "name": s.Name = v; break;
                            case "character": s.Character = v; break;
                            case "author": s.Author = v; break;
                            // target and target_token are aliases for the same field.
                            case "target":
                            case "target_token": s.TargetToken = v; break;
                            case "target_extra":
                                // ";"-separated extra body targets; the main target and duplicates are skipped.
                                s.ExtraTargets.Clear();
                                if (!string.IsNullOrEmpty(v))
                                {
                                    string[] parts = v.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int pi = 0; pi < parts.Length; pi++)
                                    {
                                        string t = parts[pi].Trim();
                                        if (t.Length == 0) continue;
                                        // Compared against the TargetToken set so far, so target
                                        // must come before target_extra for the main token to be
                                        // filtered out. For example, target=A then
                                        // target_extra=a;B;b gives ExtraTargets [B]: a matches A,
                                        // and b duplicates B case-insensitively.
                                        if (string.Equals(t, s.TargetToken, StringComparison.OrdinalIgnoreCase)) continue;
                                        bool dup = false;
                                        for (int di = 0; di < s.ExtraTargets.Count; di++) if (string.Equals(s.ExtraTargets[di], t, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                                        if (!dup) s.ExtraTargets.Add(t);
                                    }
                                }
                                break;
                            case "target_tex": s.TargetTexName = v; break;
                            // Out-of-range brightness is clamped to 0..4; an unparsable value
                            // leaves the earlier brightness unchanged.
                            case "brightness":
                                float bb;
                                // InvariantCulture so "1.2" parses identically on every locale.
                                if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out bb)) s.Brightness = Mathf.Clamp(bb, 0f, 4f);
                                break;
                            case "head_target": s.HeadTargetToken = v; break;
                            // Filename-substring hints for the piece textures.
                            case "head_tex_hint": s.HeadTexHint = v; break;
                            case "hair_tex_hint": s.HairTexHint = v; break;
                            // prop_tex_hint and prop0_tex_hint both write the slot-0 hint through
                            // EnsureProp, so a hint can be stored before any prop texture is
                            // decoded.
                            case "prop_tex_hint": EnsureProp(s, 0).Hint = v; break;
                            case "prop0_tex_hint": EnsureProp(s, 0).Hint = v; break;
                            case "prop1_tex_hint": EnsureProp(s, 1).Hint = v; break;
                            case "outline":
                                s.OutlineHex = NormalizeHex(v);
                                break;
                            case "outline_enabled":
                                // Only 1 or true (in any case) enables the outline; any other
                                // value disables it.
                                s.OutlineEnabled = (v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase));
                                outlineEnabledWasSpecified = true;
                                break;
                            case "outline_width": // legacy width, converted to the percentage scale (0..3)
                                float mw;
                                // For example, outline_width=0.015 becomes 0.5 (50 percent), and
                                // any value of 0.09 or more clamps to 3.
                                if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out mw)) s.OutlineWidth = Mathf.Clamp(mw / 0.03f, 0f, 3f);
                                break;
                            case "outline_pct":   // percent, 0..300; whichever of outline_width / outline_pct comes last wins
                                int op;
                                // Only whole numbers parse here: 150 becomes 1.5, and 500 clamps
                                // to 3.0. A decimal such as 1.5 fails to parse and leaves the
                                // width as it was.
                                if (int.TryParse(v, out op)) s.OutlineWidth = Mathf.Clamp(op, 0, 300) / 100f;
                                break;
                            case "scope":
                                // Scope codes: self is 1, others is 2, and any other text,
                                // including all, is 0.
                                s.Scope = string.Equals(v, "self", StringComparison.OrdinalIgnoreCase) ? 1
                                       : string.Equals(v, "others", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
                                break;
                            case "raw11":
                                // Read like outline_enabled, so raw11=0 turns the flag off.
                                s.Raw11 = (v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase));
                                break;
                            case "tex":
                                texFile = v;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A read or parse exception keeps the fields set before it and records the error,
                // but loading continues on to the textures.
                s.LoadError = "meta parse: " + ex.Message;
                UnityEngine.Debug.LogWarning("[DART.UserSkin] " + s.Id + " " + s.LoadError);
            }
            // Without an explicit outline_enabled, the outline is on exactly when an outline
            // colour was given.
            if (!outlineEnabledWasSpecified) s.OutlineEnabled = !string.IsNullOrEmpty(s.OutlineHex);
            // A missing target falls back to a fixed default token, so matching and character
            // inference always have a token to work with.
            if (string.IsNullOrEmpty(s.TargetToken)) s.TargetToken = "SR_CH_Frogman_Costume_01_Skin_01";

            string texPath = Path.Combine(folder, texFile);
            // The body texture is required. When it is missing, the skin is returned with
            // LoadError set and no textures, so head, hair and props are never read for it.
            if (!File.Exists(texPath)) { s.LoadError = "tex.bin missing"; return s; }
            try
            {
                byte[] raw = File.ReadAllBytes(texPath);
                if (raw.Length < 8) { s.LoadError = "tex.bin truncated"; return s; }
                int w = BitConverter.ToInt32(raw, 0), h = BitConverter.ToInt32(raw, 4);
                // The file must be exactly an 8-byte header plus 4 bytes per pixel. A 2x2 texture
                // needs 8 + 16 = 24 bytes, and any other length is rejected rather than padded or
                // cut. Width and height are read in the machine's byte order.
                int need = 8 + w * h * 4;
                if (w <= 0 || h <= 0 || need != raw.Length) { s.LoadError = "tex header mismatch w=" + w + " h=" + h + " bytes=" + raw.Length; return s; }
                // No mip chain, and linear=false, so the texture is sampled as sRGB.
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                tex.name = "DART.Skin." + s.Id;
                // HideAndDontSave keeps the texture out of the hierarchy and out of saves, and
                // Unity won't unload it as an unused asset, so it lives until it is destroyed
                // explicitly.
                tex.hideFlags = HideFlags.HideAndDontSave;
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Bilinear;
                tex.anisoLevel = 4;
                // The pixels are copied out of the header-prefixed buffer because
                // LoadRawTextureData needs exactly the pixel bytes. The same copy is kept in
                // RawRGBA.
                var pix = new byte[w * h * 4];
                Buffer.BlockCopy(raw, 8, pix, 0, pix.Length);
                tex.LoadRawTextureData(pix);
                // Apply(false, true) uploads without mipmaps and marks the texture non-readable,
                // so later CPU-side pixel work must use the kept raw bytes and not read them back
                // from the texture.
                tex.Apply(false, true);
                s.Tex = tex;
                s.RawRGBA = pix;
                s.RawW = w;
                s.RawH = h;
            }
            catch (Exception ex) { s.LoadError = "tex decode: " + ex.Message; }

            // The head is optional and decoded the same way as the body. A malformed file is
            // skipped silently and only a thrown exception is logged; LoadError is never set here.
            string headFile = Path.Combine(folder, "head.bin");
            if (File.Exists(headFile))
            {
                try
                {
                    byte[] raw = File.ReadAllBytes(headFile);
                    if (raw.Length >= 8)
                    {
                        int w = BitConverter.ToInt32(raw, 0), h = BitConverter.ToInt32(raw, 4);
                        int need = 8 + w * h * 4;
                        if (w > 0 && h > 0 && need == raw.Length)
                        {
                            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                            tex.name = "DART.Skin." + s.Id + ".head";
                            tex.hideFlags = HideFlags.HideAndDontSave;
                            tex.wrapMode = TextureWrapMode.Repeat;
                            tex.filterMode = FilterMode.Bilinear;
                            tex.anisoLevel = 4;
                            var pix = new byte[w * h * 4];
                            Buffer.BlockCopy(raw, 8, pix, 0, pix.Length);
                            tex.LoadRawTextureData(pix);
                            tex.Apply(false, true);
                            s.HeadTex = tex;
                            s.HeadRawRGBA = pix;
                            s.HeadRawW = w;
                            s.HeadRawH = h;
                        }
                    }
                }
                catch (Exception ex) { UnityEngine.Debug.LogWarning("[DART.UserSkin] " + s.Id + " head decode: " + ex.Message); }
            }

            // Hair follows the same rules as the head. A successful decode also supplies a default
            // filename hint when meta gave none.
            string hairFile = Path.Combine(folder, "hair.bin");
            if (File.Exists(hairFile))
            {
                try
                {
                    byte[] raw = File.ReadAllBytes(hairFile);
                    if (raw.Length >= 8)
                    {
                        int w = BitConverter.ToInt32(raw, 0), h = BitConverter.ToInt32(raw, 4);
                        int need = 8 + w * h * 4;
                        if (w > 0 && h > 0 && need == raw.Length)
                        {
                            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                            tex.name = "DART.Skin." + s.Id + ".hair";
                            tex.hideFlags = HideFlags.HideAndDontSave;
                            tex.wrapMode = TextureWrapMode.Repeat;
                            tex.filterMode = FilterMode.Bilinear;
                            tex.anisoLevel = 4;
                            var pix = new byte[w * h * 4];
                            Buffer.BlockCopy(raw, 8, pix, 0, pix.Length);
                            tex.LoadRawTextureData(pix);
                            tex.Apply(false, true);
                            s.HairTex = tex;
                            s.HairRawRGBA = pix;
                            s.HairRawW = w;
                            s.HairRawH = h;
                            if (string.IsNullOrEmpty(s.HairTexHint)) s.HairTexHint = "Hair_BaseColor";
                        }
                    }
                }
                catch (Exception ex) { UnityEngine.Debug.LogWarning("[DART.UserSkin] " + s.Id + " hair decode: " + ex.Message); }
            }

            // There are two prop slots, and slot 0 falls back to prop.bin when prop0.bin is
            // absent, mirroring the prop_tex_hint alias. Missing or malformed files skip the slot
            // with continue and write no log.
            for (int pi = 0; pi < 2; pi++)
            {
                string propFile = Path.Combine(folder, "prop" + pi + ".bin");
                if (!File.Exists(propFile) && pi == 0) propFile = Path.Combine(folder, "prop.bin");
                if (!File.Exists(propFile)) continue;
                try
                {
                    byte[] raw = File.ReadAllBytes(propFile);
                    if (raw.Length < 8) continue;
                    int w = BitConverter.ToInt32(raw, 0), h = BitConverter.ToInt32(raw, 4);
                    int need = 8 + w * h * 4;
                    if (w <= 0 || h <= 0 || need != raw.Length) continue;
                    var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                    tex.name = "DART.Skin." + s.Id + ".prop" + pi;
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    tex.wrapMode = TextureWrapMode.Repeat;
                    tex.filterMode = FilterMode.Bilinear;
                    tex.anisoLevel = 4;
                    var pix = new byte[w * h * 4];
                    Buffer.BlockCopy(raw, 8, pix, 0, pix.Length);
                    tex.LoadRawTextureData(pix);
                    tex.Apply(false, true);
                    Skin.PropTexture pt = EnsureProp(s, pi);
                    pt.Tex = tex;
                    pt.Raw = pix;
                    pt.W = w;
                    pt.H = h;
                    // When meta gave no hint for this slot, the hint is taken from the catalog
                    // entry for the skin's Character at the same prop index, if that entry and
                    // slot exist. Only a Character set in meta counts here, because inference from
                    // the target runs later.
                    if (string.IsNullOrEmpty(pt.Hint))
                    {
                        DartSkinCatalog.Character ch0 = DartSkinCatalog.FindByName(s.Character);
                        if (ch0 != null && ch0.Props != null && pi < ch0.Props.Length && ch0.Props[pi] != null) pt.Hint = ch0.Props[pi].TexHint;
                    }
                }
                catch (Exception ex) { UnityEngine.Debug.LogWarning("[DART.UserSkin] " + s.Id + " prop" + pi + " decode: " + ex.Message); }
            }

            // A head texture without an explicit head target falls back to the body target.
            if (s.HeadTex != null && string.IsNullOrEmpty(s.HeadTargetToken))
            {
                s.HeadTargetToken = s.TargetToken;
                UnityEngine.Debug.Log("[DART.UserSkin] " + s.Id + " derived head_target from body target ('" + s.TargetToken + "') — head.bin present but meta had no head_target.");
            }

            // Inference runs last, after the default target has been applied, and only when meta
            // named no character.
            if (string.IsNullOrEmpty(s.Character))
            {
                DartSkinCatalog.Character inf = DartSkinCatalog.InferFromTarget(s.TargetToken);
                if (inf != null) s.Character = inf.Name;
            }
            return s;
        }

        /// <summary>
        /// Writes meta.txt in the key=value form that LoadSkinFolder reads, one \n-terminated line
        /// per key. Name, target and outline are always written, even when empty; optional keys are
        /// left out when empty. Outline width is always saved as outline_pct. Errors are logged
        /// rather than thrown, and nothing happens when Folder is empty.
        /// </summary>
        private static void SaveMeta(Skin s)
        {
            try
            {
                if (string.IsNullOrEmpty(s.Folder)) return;
                Directory.CreateDirectory(s.Folder);
                var sb = new StringBuilder();
                sb.Append("name=").Append(s.Name ?? "").Append('\n');
                if (!string.IsNullOrEmpty(s.Character)) sb.Append("character=").Append(s.Character).Append('\n');
                // Only the author passes through SanitizeMetaValue; every other value is written
                // as stored.
                if (!string.IsNullOrEmpty(s.Author)) sb.Append("author=").Append(SanitizeMetaValue(s.Author)).Append('\n');
                sb.Append("target=").Append(s.TargetToken ?? "").Append('\n');
                // Extra targets are joined with ;, the separator the loader splits on.
                if (s.ExtraTargets != null && s.ExtraTargets.Count > 0) sb.Append("target_extra=").Append(string.Join(";", s.ExtraTargets.ToArray())).Append('\n');
                if (!string.IsNullOrEmpty(s.TargetTexName)) sb.Append("target_tex=").Append(s.TargetTexName).Append('\n');
                if (!string.IsNullOrEmpty(s.HeadTargetToken)) sb.Append("head_target=").Append(s.HeadTargetToken).Append('\n');
                if (!string.IsNullOrEmpty(s.HeadTexHint)) sb.Append("head_tex_hint=").Append(s.HeadTexHint).Append('\n');
                if (!string.IsNullOrEmpty(s.HairTexHint)) sb.Append("hair_tex_hint=").Append(s.HairTexHint).Append('\n');
                for (int p = 0; p < s.Props.Length; p++)
                {
                    if (s.Props[p] != null && !string.IsNullOrEmpty(s.Props[p].Hint)) sb.Append("prop").Append(p).Append("_tex_hint=").Append(s.Props[p].Hint).Append('\n');
                }
                sb.Append("outline=").Append(s.OutlineHex ?? "").Append('\n');
                sb.Append("outline_enabled=").Append(s.OutlineEnabled ? "1" : "0").Append('\n');
                // InvariantCulture so the value reads back identically on every locale.
                sb.Append("brightness=").Append(s.Brightness.ToString(CultureInfo.InvariantCulture)).Append('\n');
                // For example, a width of 1.5 is written as 150, and loading divides by 100 to get
                // 1.5 back.
                sb.Append("outline_pct=").Append(Mathf.RoundToInt(s.OutlineWidth * 100f)).Append('\n');   // percent (0..300)
                // Scope 0 is written as all, which the loader maps back to 0 as it does any
                // unrecognised text.
                sb.Append("scope=").Append(s.Scope == 1 ? "self" : s.Scope == 2 ? "others" : "all").Append('\n');
                sb.Append("raw11=").Append(s.Raw11 ? "1" : "0").Append('\n');
                // The body file name lives only in meta.txt, so any tex key already there is kept.
                string metaPath = Path.Combine(s.Folder, "meta.txt");
                if (File.Exists(metaPath))
                {
                    string[] old = File.ReadAllLines(metaPath);
                    for (int li = 0; li < old.Length; li++)
                    {
                        string line = old[li].Trim();
                        int i = line.IndexOf('=');
                        if (i > 0 && line.Substring(0, i).Trim().ToLowerInvariant() == "tex") sb.Append("tex=").Append(line.Substring(i + 1).Trim()).Append('\n');
                    }
                }
                WriteAllTextSafe(metaPath, sb.ToString());
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[DART.UserSkin] save meta: " + ex.Message); }
        }
        /// <summary>
        /// Rebuilds _equippedMatNames from enabled renderers. It adds each non-empty material name,
        /// plus the name of that material's first named texture found under s_baseColorTexProps.
        /// The list is cleared first, so a null array leaves it empty and SkinSlotEquipped then
        /// reports nothing worn. Duplicate names are kept.
        /// </summary>
        private void BuildEquippedMatNames(SkinnedMeshRenderer[] smrs)
        {
            _equippedMatNames.Clear();
            if (smrs == null) return;
            try
            {
                for (int r = 0; r < smrs.Length; r++)
                {
                    SkinnedMeshRenderer sr = smrs[r];
                    // Disabled renderers are skipped, so hidden pieces don't count as worn.
                    if (sr == null || !sr.enabled) continue;
                    Material[] mats;
                    // sharedMaterials is read rather than materials, so no per-renderer material
                    // copies are created. A renderer that throws is skipped instead of aborting
                    // the scan.
                    try { mats = sr.sharedMaterials; } catch { continue; }
                    if (mats == null) continue;
                    for (int m = 0; m < mats.Length; m++)
                    {
                        Material mat = mats[m];
                        if (mat == null || string.IsNullOrEmpty(mat.name)) continue;
                        _equippedMatNames.Add(mat.name);
                        try
                        {
                            for (int p = 0; p < s_baseColorTexProps.Length; p++)
                            {
                                if (mat.HasProperty(s_baseColorTexProps[p]))
                                {
                                    Texture t = mat.GetTexture(s_baseColorTexProps[p]);
                                    if (t != null && !string.IsNullOrEmpty(t.name))
                                    {
                                        _equippedMatNames.Add(t.name);
                                        break;   // the first named base-color texture is enough
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// True when any collected name contains the body target or one of the extra targets as a
        /// case-insensitive substring. For example, a material named Foo_Skin_01 (Instance) matches
        /// the target foo_skin_01. Empty tokens are ignored so they can't match everything.
        /// BuildEquippedMatNames must have run for the current renderers first.
        /// </summary>
        private bool SkinSlotEquipped(Skin s)
        {
            for (int i = 0; i < _equippedMatNames.Count; i++)
            {
                string n = _equippedMatNames[i];
                if (!string.IsNullOrEmpty(s.TargetToken) && n.IndexOf(s.TargetToken, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (s.ExtraTargets != null) for (int e = 0; e < s.ExtraTargets.Count; e++) if (!string.IsNullOrEmpty(s.ExtraTargets[e]) && n.IndexOf(s.ExtraTargets[e], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Puts back every colour and texture recorded in the skin's stash lists, then clears both
        /// lists and marks the outline as not applied. A second call finds empty lists and only
        /// resets the flag. Entries whose material is gone or lacks the property are skipped, and a
        /// failure on one entry doesn't stop the rest.
        /// </summary>
        private static void RestoreSkinOutline(Skin s)
        {
            for (int i = 0; i < s.OutlineStash.Count; i++)
            {
                ColorStash st = s.OutlineStash[i];
                try { if (st.Mat != null && st.Mat.HasProperty(st.Prop)) st.Mat.SetColor(st.Prop, st.Original); } catch { }
            }
            s.OutlineStash.Clear();
            for (int i = 0; i < s.OutlineTexStash.Count; i++)
            {
                TextureStash st = s.OutlineTexStash[i];
                try { if (st.Mat != null && st.Mat.HasProperty(st.Prop)) st.Mat.SetTexture(st.Prop, st.Original); } catch { }
            }
            s.OutlineTexStash.Clear();
            s.OutlineAppliedNow = false;
        }

    }
}
