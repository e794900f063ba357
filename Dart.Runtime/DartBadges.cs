/*
 * Profile badges: which badge the player shows, and the badge images. SyncFromProfile takes the
 * badge list of each newly fetched profile, remembering every badge's image URL and adopting the
 * selection the bot reports; the profile card calls it on every draw, so a profile it has already
 * seen changes nothing and a local pick stands until the next fetch. Select changes the selection
 * locally at once and tells the bot. Images are fetched once per session over HTTP on DartNet's
 * coroutine host and cached by badge key, a failed fetch included (cached as null). An image is
 * decoded as the map images are (DartMapImages.Decode): int32 width, int32 height, then
 * width*height*4 RGBA bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Dart.Runtime
{
    internal static class DartBadges
    {
        /// <summary>
        /// Key of the selected badge, or null when none is selected.
        /// </summary>
        public static string SelectedKey { get; private set; }

        /// <summary>
        /// The profile last synced, compared by reference: DartProfile replaces its Data object
        /// on every successful fetch.
        /// </summary>
        private static DartProfile.Data s_lastSynced;
        private static readonly Dictionary<string, string> s_urls = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// A key present here has been fetched or is being fetched; its value stays null until the
        /// image has loaded, and for good when the fetch failed.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> s_tex = new Dictionary<string, Texture2D>(StringComparer.Ordinal);

        public static void SyncFromProfile(DartProfile.Data data)
        {
            if (data == null || ReferenceEquals(data, s_lastSynced)) return;
            s_lastSynced = data;
            string selected = null;
            if (data.badges != null)
            {
                foreach (var b in data.badges)
                {
                    if (b == null || string.IsNullOrEmpty(b.key)) continue;
                    if (!string.IsNullOrEmpty(b.url)) s_urls[b.key] = b.url;
                    // Only an owned badge can be the selected one.
                    if (b.selected && b.owned) selected = b.key;
                }
            }
            SelectedKey = selected;
            // The selected badge is shown first, so its image is fetched right away.
            if (selected != null) PrefetchUrl(selected, s_urls.TryGetValue(selected, out string u) ? u : null);
        }

        /// <summary>
        /// Starts the image download for a badge unless it was already fetched or is in flight this
        /// session. Without a key, a URL or a DartNet host nothing is marked, so a later call can
        /// still fetch.
        /// </summary>
        public static void PrefetchUrl(string key, string url)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(url)) return;
            s_urls[key] = url;
            if (s_tex.ContainsKey(key)) return;
            MonoBehaviour host = DartNet.Instance;
            if (host == null) return;
            s_tex[key] = null;
            try { host.StartCoroutine(Fetch(key, url)); }
            catch (Exception e)
            {
                s_tex.Remove(key);
                Debug.LogWarning("[DartBadges] fetch start failed: " + e.Message);
            }
        }

        /// <summary>The badge's image once it has loaded, otherwise null.</summary>
        public static Texture2D TextureFor(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            return s_tex.TryGetValue(key, out Texture2D t) ? t : null;
        }

        /// <summary>
        /// Selects a badge, or clears the selection when key is empty, and sends the choice to the
        /// bot as "BADGE_SELECT key=&lt;key | __none__&gt;", the way REGION_PICK sends an empty
        /// choice.
        /// </summary>
        public static void Select(string key, string url)
        {
            SelectedKey = string.IsNullOrEmpty(key) ? null : key;
            if (SelectedKey != null) PrefetchUrl(SelectedKey, url);
            DartNet.Notify("BADGE_SELECT key=" + (SelectedKey ?? "__none__"));
        }

        private static IEnumerator Fetch(string key, string url)
        {
            byte[] body = null;
            using (var req = UnityWebRequest.Get(url))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) body = req.downloadHandler.data;
                else Debug.LogWarning("[DartBadges] fetch " + key + " failed: " + req.error);
            }
            if (body == null) yield break;
            Texture2D tex = DartMapImages.Decode(body, "DART.badge." + key);
            if (tex != null) s_tex[key] = tex;
        }
    }
}
