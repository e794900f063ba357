/*
 * Tests DartBadges: how a fetched profile's selected badge is weighed against a local pick, and
 * how a pick is reported to the bot and has its image loaded. Each test runs in the settings
 * collection on a folder from SettingsEnv.Start. Dispose clears the selection before stopping that
 * folder, so no pick carries into the next test.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Dart.Runtime;
using UnityEngine;
using Xunit;

namespace Runtime.Tests
{
    [Collection("settings")]
    public sealed class BadgesTests : IDisposable
    {
        /// <summary>
        /// Taken by the field initialiser before each test body and handed back to SettingsEnv.Stop
        /// in Dispose.
        /// </summary>
        readonly string _dir = SettingsEnv.Start();
        // Badge images are cached per key for the session, so each test uses keys of its own.
        readonly string _gold = "gold-" + Guid.NewGuid().ToString("N"), _silver = "silver-" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            DartBadges.Select("", "");
            SettingsEnv.Stop(_dir);
        }

        /// <summary>
        /// Builds a profile with two owned badges and one unowned badge and marks only the badge
        /// whose key equals selected. The gold and silver urls are never served, so this profile
        /// alone triggers no successful image fetch.
        /// </summary>
        DartProfile.Data Profile(string selected) => new DartProfile.Data
        {
            badges = new[]
            {
                new DartProfile.BadgeInfo { key = _gold, url = "http://127.0.0.1:1/g", owned = true, selected = selected == _gold },
                new DartProfile.BadgeInfo { key = _silver, url = "http://127.0.0.1:1/s", owned = true, selected = selected == _silver },
                new DartProfile.BadgeInfo { key = "bronze", owned = false, selected = selected == "bronze" },
            },
        };

        [Fact]
        public void The_profile_selection_is_adopted_once_per_fetch_and_a_local_pick_stands_until_the_next()
        {
            // The same Data instance is kept so that a later sync passes an identical fetch.
            var fetched = Profile(_gold);
            DartBadges.SyncFromProfile(fetched);
            Assert.Equal(_gold, DartBadges.SelectedKey);

            DartBadges.Select(_silver, "http://127.0.0.1:1/s");
            // The profile card syncs the same fetched profile on every draw.
            DartBadges.SyncFromProfile(fetched);
            Assert.Equal(_silver, DartBadges.SelectedKey);

            // A new Data object counts as a new fetch, so its selection replaces the local silver
            // pick.
            DartBadges.SyncFromProfile(Profile(_gold));
            Assert.Equal(_gold, DartBadges.SelectedKey);
            // An empty key clears the selection, and SelectedKey then reads as null, not as an
            // empty string.
            DartBadges.Select("", "");
            Assert.Null(DartBadges.SelectedKey);
            // A badge the player does not own is never taken as selected.
            DartBadges.SyncFromProfile(Profile("bronze"));
            Assert.Null(DartBadges.SelectedKey);
        }

        [Fact]
        public void Selecting_a_badge_tells_the_bot_and_fetches_its_image_once()
        {
            int port = SettingsEnv.FreePort();
            int requests = 0;
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            // A 2x1 image in the layout the runtime reads: int32 width, int32 height, RGBA bytes.
            byte[] image = new byte[8 + 2 * 1 * 4];
            BitConverter.GetBytes(2).CopyTo(image, 0);
            BitConverter.GetBytes(1).CopyTo(image, 4);
            // Answers every request with the same image and counts the requests. Once finally
            // calls Stop, GetContext throws and the loop ends.
            Task.Run(() =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = http.GetContext(); } catch { return; }
                    requests++;
                    ctx.Response.OutputStream.Write(image, 0, image.Length);
                    ctx.Response.Close();
                }
            });
            try
            {
                using (var bot = new LoopbackBot())
                {
                    bot.Connect();
                    string url = "http://127.0.0.1:" + port + "/badges/" + _gold + ".bin";
                    DartBadges.Select(_gold, url);
                    // The bot's read is expected to show the key only, not the url.
                    Assert.Equal("BADGE_SELECT key=" + _gold, bot.Read("BADGE_SELECT"));

                    // Waits until the image has been fetched and turned into a texture of the
                    // header's 2 by 1 size.
                    SkinTestEnv.RunUntil(() => DartBadges.TextureFor(_gold) != null);
                    Assert.Equal((2, 1), (DartBadges.TextureFor(_gold).width, DartBadges.TextureFor(_gold).height));
                    // Prefetching a key that is already loaded and running five frames must not
                    // send a second request, so the count stays at 1.
                    DartBadges.PrefetchUrl(_gold, url);
                    for (int i = 0; i < 5; i++) StubHost.RunFrame();
                    Assert.Equal(1, requests);

                    DartBadges.Select("", "");
                    // Clearing the selection is reported with the key __none__.
                    Assert.Equal("BADGE_SELECT key=__none__", bot.Read("BADGE_SELECT"));
                }
            }
            finally { http.Stop(); }
        }
    }
}
