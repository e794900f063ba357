/*
 * Apply walks from GameManager.Instance down to OnlineRankedData, returning quietly at any missing
 * link, and Update calls it at most once per second. On its first run that reaches the data, it
 * records each search list's CheckOtherRegions flags by position. After that, it either forces
 * every flag to false or writes the recorded flags back, depending on the setting read fresh on
 * each call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Pins CheckOtherRegions to false on the ranked, quickplay and playground
    /// rating search data, so matchmaking does not search other regions.
    /// The original values are captured once; when the setting is turned off
    /// they are restored. Re-applied once per second.
    /// </summary>
    internal sealed class DartMatchmakingRegionPin : MonoBehaviour
    {
        public const string K_Enabled = "mm_region_pin";

        private float _next;
        private bool _cached;
        private List<bool> _origRanked;
        private List<bool> _origQuick;
        private List<bool> _origPlay;

        public static bool Enabled
        {
            get
            {
                // A missing or unreadable setting counts as on.
                try { return DartSettings.GetBool(K_Enabled, true); }
                catch { return true; }
            }
        }

        private void Update()
        {
            // Unscaled time keeps the one-second cadence independent of Time.timeScale.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            // Exceptions are swallowed, and the next attempt comes a second later.
            try { Apply(); } catch { }
        }

        private void Apply()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null) return;
            OnlineManager online = gm.OnlineManager;
            if (online == null) return;
            OnlineRatingManager rating = online.OnlineRatingManager;
            if (rating == null) return;
            OnlineRankedData data = rating.OnlineRankedData;
            if (data == null) return;

            // Capture happens once, on the first Apply that reaches the data, whether or not the
            // pin is enabled at that moment.
            if (!_cached)
            {
                _origRanked = Snapshot(data.RankedSearchData);
                _origQuick = Snapshot(data.QuickplaySearchData);
                _origPlay = Snapshot(data.PlaygroundSearchData);
                _cached = true;
            }

            if (Enabled)
            {
                Force(data.RankedSearchData);
                Force(data.QuickplaySearchData);
                Force(data.PlaygroundSearchData);
                return;
            }
            Restore(data.RankedSearchData, _origRanked);
            Restore(data.QuickplaySearchData, _origQuick);
            Restore(data.PlaygroundSearchData, _origPlay);
        }

        private static List<bool> Snapshot(List<RatingSearchData> list)
        {
            // A null list snapshots as empty, so Restore later leaves that list alone.
            List<bool> result = new List<bool>();
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                    result.Add(list[i].CheckOtherRegions);
            }
            return result;
        }

        private static void Force(List<RatingSearchData> list)
        {
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                RatingSearchData d = list[i];
                // Only entries still set to true are changed and stored back into the list.
                if (d.CheckOtherRegions)
                {
                    d.CheckOtherRegions = false;
                    list[i] = d;
                }
            }
        }

        private static void Restore(List<RatingSearchData> list, List<bool> orig)
        {
            if (list == null || orig == null) return;
            // Only positions present in both lists are restored, and later entries keep their
            // current value. Example: 3 captured flags and 5 entries restore indexes 0 to 2 only.
            for (int i = 0; i < list.Count && i < orig.Count; i++)
            {
                RatingSearchData d = list[i];
                if (d.CheckOtherRegions != orig[i])
                {
                    d.CheckOtherRegions = orig[i];
                    list[i] = d;
                }
            }
        }
    }
}
