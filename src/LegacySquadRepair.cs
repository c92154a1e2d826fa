/*
 * Turns a squad file from disk into a database version for the legacy database chain. The EA
 * database is cut out of the FBCHUNKS file at its "DB" marker, the "DbIl" table is dropped as
 * SquadAsDb does, and only tables the game's own database also has are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    internal static class LegacySquadRepair
    {
        static readonly byte[] Marker = { 0x44, 0x42, 0, 0x08, 0, 0, 0, 0 };

        /// <summary>The squad's database, limited to the game's tables when gameDb gives one.</summary>
        public static byte[] WithSquadFile(Func<byte[]> gameDb, byte[] squad)
        {
            int at = CareerSave.IndexOf(squad, Marker, 0);
            if (at < 0) throw new InvalidDataException("no EA database in the squad file");
            // The length at +8 covers the whole database; a bad one falls back to the file's end.
            int len = BitConverter.ToInt32(squad, at + 8);
            if (len <= 0 || at + (long)len > squad.Length) len = squad.Length - at;
            SquadDb db = SquadDb.Parse(CareerSave.Slice(squad, at, len));
            db.Tables.RemoveAll(t => t.Short == "DbIl");
            db.Order.RemoveAll(s => s == "DbIl");
            byte[] game = gameDb?.Invoke();
            if (game != null)
            {
                var keep = new HashSet<string>(SquadDb.Parse(game).Order);
                db.Tables.RemoveAll(t => !keep.Contains(t.Short));
                db.Order.RemoveAll(s => !keep.Contains(s));
            }
            return db.Build();
        }
    }
}
