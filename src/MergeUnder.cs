/*
 * Puts a mod's database version under a squad file in the database chain: the mod keeps only the
 * tables it changed from the game, so the squad file placed after it does not lose what the mod
 * adds. Provenance records where the version came from and which tables the chain knows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxdeTor
{
    internal static class MergeUnder
    {
        /// <summary>Where a version came from: its bytes, source stream and offset, name, path and tables.</summary>
        public sealed class Source
        {
            public byte[] Data; public Stream Stream; public long Offset;
            public string Name, Path; public ISet<string> Tables;
        }
        public sealed class Result { public byte[] What; }

        public static Source Provenance(byte[] data, Stream stream, long offset, string name, string path, ISet<string> tables) =>
            new Source { Data = data, Stream = stream, Offset = offset, Name = name, Path = path, Tables = tables };

        /// <summary>
        /// The mod's database with every table that equals the game's copy taken back to the
        /// game's version; tables outside the chain's set are left as the mod has them. Without a
        /// game database the mod's bytes come back unchanged.
        /// </summary>
        public static Result Merge(byte[] mod, byte[] game, Func<string, int> rank, Action<string> log, Source from)
        {
            if (mod == null || game == null) return new Result { What = mod };
            SquadDb m = SquadDb.Parse(mod), g = SquadDb.Parse(game);
            int same = 0;
            for (int i = 0; i < m.Tables.Count; i++)
            {
                var gt = g.Table(m.Tables[i].Short);
                if (gt == null || (from?.Tables != null && !from.Tables.Contains(gt.Short))) continue;
                if (rank != null && rank(gt.Short) >= 0) continue;
                if (CareerSave.Same(gt.Build(), m.Tables[i].Build())) { m.Tables[i] = gt; same++; }
            }
            log?.Invoke((from?.Name ?? "") + ": " + same + " tables as in the game");
            return new Result { What = m.Build() };
        }
    }
}
