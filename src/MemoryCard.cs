/*
 * Manages the game's memory card file in the game folder and its timestamped backups in a saves
 * folder under the work directory. IsCard checks a candidate's size and header text. Backup copies
 * the current card to a new name. Replace validates the source, backs up the existing card and
 * then overwrites it. Backups lists the copies newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SpyroLauncher {

    // The game keeps its memory card in a file named after the game.
    // Replacing that file swaps the saves wholesale.
    internal static class MemoryCard {

        /// <summary>
        /// Compared as ASCII with the first bytes of the file.
        /// </summary>
        private const string Magic = "Sony PS2 Memory Card Format ";

        public static string CardPath(GameState state) {
            return Path.Combine(state.GameDir, state.Info.Name + ".ps2");
        }

        public static string BackupDir(GameState state) {
            return Path.Combine(state.Work, "saves");
        }

        // The header is checked, so other files of this size do not get through.
        public static bool IsCard(string path) {
            try {
                using (FileStream stream = File.OpenRead(path)) {
                    // Files smaller than 1 MiB are rejected before anything is read.
                    if (stream.Length < 1024L * 1024) return false;
                    byte[] head = new byte[Magic.Length];
                    // A short read also counts as not a card, and any I/O error returns false
                    // instead of throwing.
                    return stream.Read(head, 0, head.Length) == head.Length
                        && System.Text.Encoding.ASCII.GetString(head) == Magic;
                }
            } catch (Exception) { return false; }
        }

        // Copies the current card to a timestamped file in the backup folder.
        public static string Backup(GameState state) {
            string path = CardPath(state);
            // Returns null when no card exists yet, since there is nothing to back up.
            if (!File.Exists(path)) return null;
            Directory.CreateDirectory(BackupDir(state));
            // The year-first timestamp makes names sort lexically in time order, which Backups
            // relies on; another copy within the same second takes the next number, after it.
            string stamp = Path.Combine(BackupDir(state), state.Info.Name + "-"
                + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
            string copy = stamp + ".ps2";
            for (int n = 2; File.Exists(copy); n++) copy = stamp + "_" + n + ".ps2";
            File.Copy(path, copy, false);
            return copy;
        }

        // Whatever is there is copied first, so replacing is always
        // undoable by hand.
        public static string Replace(GameState state, string source) {
            // Validation comes before any copy, so an invalid source leaves the current card
            // untouched.
            if (!IsCard(source)) throw new InvalidDataException(T.Get("notACard"));
            string backup = Backup(state);
            Directory.CreateDirectory(state.GameDir);
            File.Copy(source, CardPath(state), true);
            // The returned backup path is null when there was no earlier card.
            return backup;
        }

        public static List<string> Backups(GameState state) {
            List<string> result = new List<string>();
            if (Directory.Exists(BackupDir(state)))
                result.AddRange(Directory.GetFiles(BackupDir(state), "*.ps2"));
            // Sorting and then reversing puts the newest timestamped names first.
            result.Sort();
            result.Reverse();
            return result;
        }
    }
}
