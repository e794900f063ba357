/*
 * Writes the set score and the head-to-head totals as plain text files for OBS text sources,
 * next to the name and score files DartObsBridge keeps in the OBS folder under DartPaths.Root.
 * DartNet calls OnSetScore for every SET_SCORE and OnHeadToHead when that line carried the
 * head-to-head totals; every write replaces the whole file and goes through DartObsBridge, so an
 * IO failure is logged and never thrown.
 */
namespace Dart.Runtime
{
    internal static class DartScoreFiles
    {
        /// <summary>
        /// Writes the one-line score: "Blue Fox 2 - 1 Red Cat". Names keep their spaces; a null
        /// name is written as empty.
        /// </summary>
        public static void OnSetScore(string name1, int score1, string name2, int score2)
        {
            DartObsBridge.WriteRoot("score.txt", (name1 ?? "") + " " + score1 + " - " + score2 + " " + (name2 ?? ""));
        }

        /// <summary>
        /// Writes the head-to-head totals between the two players: sets won ("4 - 2") and maps won
        /// ("9 - 7"), player 1 first.
        /// </summary>
        public static void OnHeadToHead(int sets1, int sets2, int maps1, int maps2)
        {
            DartObsBridge.WriteRoot("h2h_sets.txt", sets1 + " - " + sets2);
            DartObsBridge.WriteRoot("h2h_maps.txt", maps1 + " - " + maps2);
        }
    }
}
