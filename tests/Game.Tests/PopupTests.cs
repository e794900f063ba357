using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Game.Tests
{
    // The panel's popups take the keys and clicks meant for them, not the panel or the run beneath;
    // the challenge popup's buttons reach the bot; a spectated set leaves no spectator behind.
    [Collection("game")]
    public sealed class PopupTests
    {
        private readonly PatchedGame _game;

        public PopupTests(PatchedGame game) { _game = game; }

        [Fact]
        public void Under_the_preset_name_popup_arrows_Enter_and_Escape_act_on_the_popup_only()
        {
            using var log = new ConsoleLog();
            Player player = GameTests.Start(_game.Copy());
            PanelTests.Do(player, "frames 30", "press F2");
            PanelTests.ClickOn(player, "Label <color=#FFFFFFA8>Optimizations</color>");
            // Keyboard focus goes to the page's first button, the DART preset.
            PanelTests.Do(player, "press RightArrow");
            PanelTests.ClickOn(player, "Button + Save as own preset");
            // The popup's Name field lies over the "Disable shadows" bind button of the page.
            PanelTests.ClickInRow(player, "Disable shadows", "None");
            PanelTests.Do(player, "type abc", "press DownArrow", "press LeftArrow", "press Return");

            Assert.Contains("[DartPresets] saved custom 'abc'", log.Text);
            Assert.DoesNotContain(player.Screen(), l => l.EndsWith("Button Return"));
            // Left then Enter picked no sidebar page.
            PanelTests.ClickOn(player, "Button + Save as own preset");
            PanelTests.Do(player, "press Escape");
            Assert.DoesNotContain(player.Screen(), l => l.EndsWith("Button Cancel"));
            Assert.Contains(player.Screen(), l => l.EndsWith("Button + Save as own preset"));
            // Enter now presses the button the arrows left focused: the DART preset.
            PanelTests.Do(player, "press Return");
            Assert.Equal(2, log.Text.Split('\n').Count(l => l.Contains("[DartPresets] applied 'DART'")));
        }

        [Fact]
        public void The_challenge_popups_buttons_reach_the_bot_and_its_keys_and_clicks_stay_off_the_panel_and_run_beneath()
        {
            using var bot = new Bot(8080);
            // The maintainer's account, an admin on the bot, publishes a challenge and runs it to a finish.
            using GameProcess game = new OnlineGameTests(_game).Published(bot, "76561190000000000");
            bot.Command("admin 76561190000000000");
            string id = Regex.Match(bot.Log, @">> USER_CHAL_PUBLISH id=(\w+)").Groups[1].Value;
            OnlineGameTests.PlayedToAFinish(game);
            game.Run("press F2", "frames 10");

            OnlineGameTests.Click(game, "Button ★");
            // The popup's title row lies over the Oldest sort pill.
            OnlineGameTests.Click(game, "Button Oldest");
            OnlineGameTests.Click(game, "Button Rename");
            OnlineGameTests.Click(game, "TextField UntitledRoof");
            int from = game.Log.Length;
            game.Run("type 2", "press Return", "frames 30");
            // Enter stays in the field: the focused Restart Run reset beneath keeps T, no map loads.
            Assert.Contains("TextField UntitledRoof2", OnlineGameTests.Screen(game));
            Assert.Contains(game.Screen(), l => l.EndsWith(" Button T"));
            Assert.DoesNotContain("[DartMapLoader] LoadLevel", game.Log.Substring(from));
            OnlineGameTests.Click(game, "Button OK");
            game.FramesUntil(() => bot.Log.Contains(">> USER_CHAL_RENAME id=" + id + " name=UntitledRoof2"));
            // The list's next fetch brings the bot's name, and the popup shows it too.
            OnlineGameTests.Click(game, "Button Close");
            OnlineGameTests.Click(game, "Button User Created");
            game.FramesUntil(() => OnlineGameTests.Screen(game).Contains("Button UntitledRoof2"));
            OnlineGameTests.Click(game, "Button ★");
            Assert.Contains("Label UntitledRoof2", OnlineGameTests.Screen(game));

            OnlineGameTests.Click(game, "Button Promote to Curated");
            game.FramesUntil(() => OnlineGameTests.Screen(game).Contains("Promoted to Curated."));
            OnlineGameTests.Click(game, "Button Curated");
            game.FramesUntil(() => OnlineGameTests.Screen(game).Contains("Button UntitledRoof2"));
            OnlineGameTests.Click(game, "Button ★");
            game.FramesUntil(() => OnlineGameTests.Screen(game).Contains("Label Alice"));
            OnlineGameTests.Click(game, "Button Remove Times");
            OnlineGameTests.Click(game, "Label Alice");
            game.FramesUntil(() => bot.Log.Contains("CHAL_RUN_REMOVE_ACK id=" + id + " status=ok"));
            OnlineGameTests.Click(game, "Button Unpromote");
            game.FramesUntil(() => bot.Log.Contains("CHAL_UNPROMOTE_ACK id=" + id + " status=ok"));
            OnlineGameTests.Click(game, "Button User Created");
            game.FramesUntil(() => OnlineGameTests.Screen(game).Contains("Button UntitledRoof2"));
            OnlineGameTests.Click(game, "Button ★");
            OnlineGameTests.Click(game, "Button Un-share");
            game.FramesUntil(() => OnlineGameTests.Screen(game).Contains("Label Public: 0 / 30"));

            // Enter with the panel open over the finished run votes nothing.
            game.Run("press Return", "frames 10");
            Assert.DoesNotContain("sort=oldest", bot.Log);
            Assert.DoesNotContain(">> CHALLENGE_VOTE", bot.Log);
        }

        [Fact]
        public void A_spectated_set_lists_the_player_as_spectator_and_after_Disconnect_a_created_lobby_as_its_host()
        {
            using var bot = new Bot();
            bot.Command("link 76561198000000001 Tester");
            using var game = new GameProcess(_game.Copy(), bot.TcpPort);
            game.FramesUntil(() => bot.Log.Contains("<< LINK_ACK Tester"));
            game.Run("frames 200", "press F2", "online eu", "frames 60", "room sr1 eu Carl,Dana/8 lt=1 on=Carl");
            // The bot lists the set's room to spectate.
            bot.Command("send Tester SET_ROOMS sr1|eu|Carl|Dana|1|0|3|ranked");
            game.FramesUntil(() => OnlineGameTests.Screen(game).Contains("Button Spectate"));
            OnlineGameTests.Click(game, "Button Spectate");
            game.Run("frames 90");
            string spectating = OnlineGameTests.Screen(game);
            Assert.Contains("Label Your lobby  (2)", spectating);
            Assert.DoesNotContain("(you)", spectating);

            OnlineGameTests.Click(game, "Button Disconnect");
            game.Run("frames 30");
            OnlineGameTests.Click(game, "Button Create Lobby");
            game.Run("frames 90", "player join Bob");
            game.FramesUntil(() => OnlineGameTests.Screen(game).Contains("Label Your lobby  (2)"));
            string hosting = OnlineGameTests.Screen(game);
            Assert.Contains("Label • Tester (you) (host)", hosting);
        }
    }
}
