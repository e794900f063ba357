/*
 * Drives the patched game in its own process through the Click and Screen helpers imported from
 * OnlineGameTests, with a Bot that logs every line it sends and receives. Each test asserts on two
 * things: the screen dump, and the game and bot logs. Start links the player on the bot and waits
 * for the acknowledgement before opening the panel, so later bot commands reach a connected game.
 * Where a result needs a bot round trip, the test polls with FramesUntil. Before some steps a test
 * records the log's length and checks only the text after it, so earlier output cannot satisfy the
 * assertion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using Xunit;
using static Game.Tests.OnlineGameTests;

namespace Game.Tests
{
    /// <summary>Online matches in the stand-in game, driven as a user does: a rated room, map pick and its
    /// chat, a match's end and its result screens, a set's prompts, the overlays, presence and rollback.</summary>
    [Collection("game")]
    public sealed class MatchTests
    {
        /// <summary>
        /// The collection's shared patched install; every game in these tests runs on its own Copy
        /// of it.
        /// </summary>
        private readonly PatchedGame _game;

        public MatchTests(PatchedGame game) { _game = game; }

        // Alice linked on the bot stand-in, her game's panel open.
        private GameProcess Start(Bot bot, bool local = false)
        {
            // The ID and name linked here are the ones passed to the game process below. Waiting
            // for LINK_ACK in the bot's log means the game is connected before any test command is
            // sent.
            bot.Command("link 76561198000000001 Alice");
            var game = new GameProcess(_game.Copy(), bot.TcpPort, "76561198000000001", "Alice", local);
            game.FramesUntil(() => bot.Log.Contains("<< LINK_ACK Alice"));
            // The panel opens with F2 after the game has run a while; Page and Click need it
            // drawn.
            game.Run("frames 60", "press F2");
            return game;
        }

        /// <summary>
        /// Page tabs are drawn as labels with colour markup around the name, so the click matches
        /// that whole text; a tab drawn any other way is not found and Last throws.
        /// </summary>
        private static void Page(GameProcess game, string page) { Click(game, "Label <color=#FFFFFFA8>" + page + "</color>"); }

        [Fact]
        public void A_rated_room_sends_the_ratings_to_the_bot_and_its_chat_shows_on_map_pick_and_scrolls()
        {
            using var bot = new Bot();
            using GameProcess game = Start(bot);
            // The room command types a room into the game's own servers; two frames let the
            // browser list it before Join is clicked.
            game.Run("online eu", "frames 60", "room rk eu Carl/4 lt=5 on=Carl", "frames 2");
            Click(game, "Button Join");
            // The next check shows how the three numbers of the rating command reach the bot: 1600
            // as rating, 3 as league, 1700 as peak.
            game.Run("frames 60", "player join Dana rating=1500 platformUserID=76561198000000005", "rating 1600 3 1700");
            game.FramesUntil(() => bot.Log.Contains(">> RANKED peer pid=76561198000000005 rating=1500 name=Dana")
                && bot.Log.Contains(">> RANKED self rating=1600 league=3 peak=1700"));

            // One Run call: F2 closes the panel, nine chat lines c1 to c9 arrive, then ten frames
            // pass. Only the newest lines fit, so c9 is drawn and c1 is not.
            game.Run(Enumerable.Range(1, 9).Select(i => "player chat Dana c" + i).Prepend("press F2").Append("frames 10").ToArray());
            Assert.Contains(">c9</color>", Screen(game));
            Assert.DoesNotContain(">c1</color>", Screen(game));
            // After Return and one wheel step back, the oldest line c1 is drawn again.
            game.Run("press Return", "wheel -1", "frames 2");
            Assert.Contains(">c1</color>", Screen(game));
        }

        [Fact]
        public void A_match_end_counts_in_the_set_score_overlay_and_auto_skip_xp_cuts_the_result_countdowns_short()
        {
            using var bot = new Bot();
            using GameProcess game = Start(bot);
            // The set overlay needs the SET_INFO names and target; the game's own log line shows
            // it has them.
            bot.Command("send Alice SET_INFO self=Alice opp=Bob target=3");
            game.FramesUntil(() => game.Log.Contains("[DartNet] SET_INFO"));
            Page(game, "Overlays");
            // rowOf picks the OFF button on the same row as the label, turning the set score
            // overlay on.
            Click(game, "Button OFF", rowOf: "Label Set score mirror");
            game.Run("press F2", "scene Metro", "frames 150");

            // Only log text after this length counts, so output from the boot or the previous
            // match cannot pass these checks.
            int from = game.Log.Length;
            // Auto Skip XP is still off here. After 300 frames the score reads 1 to 0, and neither
            // the level-up screen nor the end of the result screens is logged yet. Only within the
            // next 1000 frames does "done" appear.
            game.Run("end me", "frames 300");
            Assert.Contains("<color=#FFE680>1</color> <color=#999>—</color> <color=#dddddd>0</color>", Screen(game));
            Assert.DoesNotContain("[ResultScreen] level-up screen", game.Log.Substring(from));
            game.Run("frames 1000");
            Assert.Contains("[ResultScreen] done", game.Log.Substring(from));
            game.FramesUntil(() => bot.Log.Contains(">> MAP_END won=true self=1 opp=0 selfName=Alice oppName=Bob map=MetroStageData/A"));

            game.Run("press F2");
            Page(game, "Quality of Life");
            // With Auto Skip XP on, the rival's win reaches "done" within 60 frames and the score
            // becomes 1 to 1.
            Click(game, "Button OFF", rowOf: "Label Auto Skip XP");
            game.Run("press F2");
            from = game.Log.Length;
            game.Run("end rival", "frames 60");
            Assert.Contains("[ResultScreen] done", game.Log.Substring(from));
            Assert.Contains("<color=#FFE680>1</color> <color=#999>—</color> <color=#dddddd>1</color>", Screen(game));
        }

        [Fact]
        public void A_sets_prompts_answers_and_its_submit_and_forfeit_go_to_the_bot()
        {
            using var bot = new Bot();
            using GameProcess game = Start(bot);
            // A QSTATUS match line and a locked region bring up the set's Submit Result and
            // Forfeit buttons.
            bot.Command("send Alice QSTATUS match 1|Bob|76561198000000002");
            bot.Command("send Alice SET_REGIONS state=locked region=eu");
            game.FramesUntil(() => Screen(game).Contains("Button Submit Result"));
            Click(game, "Button Submit Result");
            Click(game, "Button Forfeit");
            // Each expected line ends in a newline, so a longer action name that begins the same
            // way cannot match.
            game.FramesUntil(() => bot.Log.Contains(">> SET_ACTION action=submit_result\n") && bot.Log.Contains(">> SET_ACTION action=forfeit\n"));

            game.Run("press F2");
            // The prompt opens with its fields filled from valueA and valueB. Submit sends them
            // unchanged, a=3 and b=1.
            bot.Command("send Alice SCORE_PROMPT id=sp1 mode=submit title=Submit valueA=3 valueB=1");
            game.FramesUntil(() => Screen(game).Contains("TextField 1"));
            Click(game, "Button Submit");
            game.FramesUntil(() => bot.Log.Contains(">> SCORE_RESULT id=sp1 mode=submit action=submit a=3 b=1"));

            bot.Command("send Alice SCORE_PROMPT id=sp2 mode=forfeit valueA=0 valueB=3");
            game.FramesUntil(() => Screen(game).Contains("Button Submit Forfeit"));
            // Return submits the forfeit prompt as its button would, carrying 0 and 3 back.
            game.Run("press Return");
            game.FramesUntil(() => bot.Log.Contains(">> SCORE_RESULT id=sp2 mode=forfeit action=submit a=0 b=3"));

            // Buttons are split on "|". Dispute, the second, is reported as choice=1, so choices
            // count from zero.
            bot.Command("send Alice PROMPT id=pp1 kind=confirm_result text=Bob_reports_3-1 btns=Confirm|Dispute");
            game.FramesUntil(() => Screen(game).Contains("Button Dispute"));
            Click(game, "Button Dispute");
            game.FramesUntil(() => bot.Log.Contains(">> PROMPT_RESPONSE id=pp1 choice=1"));

            // The two buttons take their labels from btnA and btnB; clicking the one labelled Bob
            // reports choice=B.
            bot.Command("send Alice AUTOPOINT id=ap1 kind=race text=Who_won? btnA=Alice btnB=Bob");
            game.FramesUntil(() => Screen(game).Contains("Button Bob"));
            Click(game, "Button Bob");
            game.FramesUntil(() => bot.Log.Contains(">> AUTOPOINT_RESPONSE id=ap1 choice=B"));
        }

        [Fact]
        public void The_queue_and_lobby_roster_overlays_draw_their_figures_and_a_custom_lobby_on_a_stage_is_posted_to_presence()
        {
            // This bot also listens for HTTP on port 8080, which the game started with -local
            // reads, and the presence check below fetches.
            using var bot = new Bot(8080);
            using GameProcess game = Start(bot, local: true);
            Page(game, "Overlays");
            Click(game, "Button OFF", rowOf: "Label In-queue timer");
            Click(game, "Button OFF", rowOf: "Label Lobby roster");
            Page(game, "Dart Circuit");
            Click(game, "Button Join queue");
            // The bot answers the queue join with position 1 of 1, which the in-queue timer
            // overlay draws as pos 1/1.
            game.FramesUntil(() => bot.Log.Contains("<< QSTATUS queue 1 1"));
            game.Run("press F2", "frames 30");
            Assert.Contains("Label pos 1/1", Screen(game));

            game.Run("press F2", "online eu", "frames 60");
            Click(game, "Button Create Lobby");
            // The roster counts the host and the joined player, two in all.
            game.Run("frames 90", "player join Bob", "press F2", "frames 40");
            string screen = Screen(game);
            Assert.Contains("Label LOBBY (2)", screen);
            Assert.Contains("</color> Bob", screen);

            // The room name comes from the bot's ROOM_CREATED line. Presence is polled until that
            // name appears quoted once the lobby is on a stage, and again until it is gone after
            // Disconnect.
            string room = System.Text.RegularExpressions.Regex.Match(bot.Log, @">> ROOM_CREATED (\w+) eu").Groups[1].Value;
            using var http = new HttpClient();
            Func<string> presence = () => http.GetStringAsync("http://127.0.0.1:8080/presence").Result;
            game.Run("scene Metro");
            game.FramesUntil(() => presence().Contains("\"" + room + "\""));
            game.Run("press F2");
            Click(game, "Button Disconnect");
            game.FramesUntil(() => !presence().Contains("\"" + room + "\""));
        }

        [Fact]
        public void Rollback_mode_pins_the_sessions_input_delay_and_its_bind_unpins_it_as_the_overlay_shows()
        {
            // No bot here: the default port 9 is passed. Clicking at 5,5 after 200 frames closes
            // the link card.
            using var game = new GameProcess(_game.Copy());
            game.Run("frames 200", "click 5 5", "press F2", "online eu", "frames 60");
            Click(game, "Button Create Lobby");
            game.Run("frames 90");
            Page(game, "Rollback");
            Click(game, "Button OFF", rowOf: "Label Rollback overlay");
            // The first J press pins the input delay: at a 200 ms ping the overlay shows 0 frames
            // of delay and 12 predicted. The second press unpins it, giving 6 and 6. In both
            // states the two figures add up to 12.
            Click(game, "Button None", rowOf: "Label Rollback");
            game.Run("press J", "press F2", "net 200 0 0", "frames 30");
            Assert.Contains("net 200ms · off 0f · pred 12 · resim 12", Screen(game));
            game.Run("press J", "net 200 0 0", "frames 30");
            Assert.Contains("net 200ms · off 6f · pred 6 · resim 6", Screen(game));
        }
    }
}
