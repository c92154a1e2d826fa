/*
 * Copies commentary voice lines that a mod adds into the game's commentary bank and registers
 * their audio chunks in the game's ebx asset. OwnLines reads a mod bank and collects each chunk
 * whose id is in the caller's set and not already in the game bank, along with the timing and team
 * values it reaches by following chunk, variation, segment and selection rows. AddLines appends
 * those lines to the game's datasets under fresh indices and returns the chunk list that AddChunks
 * then writes into the ebx chunk array. Merge runs both steps for each mod, feeding each result
 * into the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdeTor
{
    /// <summary>
    /// Voegt eigen commentaarlijnen uit mods toe aan de commentaarbanken van het spel.
    /// </summary>
    internal static class CommentaryMerge
    {
        public const string Prefix = "sound/speech/commentary/";

        /// <summary>
        /// Dataset ids are compared by the hashed name, not the text, so these must hash exactly as
        /// the bank stores them.
        /// </summary>
        private static readonly uint Selection = NewWaveBank.Djb2("Selection");
        private static readonly uint Variations = NewWaveBank.Djb2("Variations");
        private static readonly uint Segments = NewWaveBank.Djb2("Segments");
        private static readonly uint Chunks = NewWaveBank.Djb2("Chunks");

        /// <summary>
        /// Returns false for null; the prefix match ignores case.
        /// </summary>
        public static bool IsBank(string name) =>
            name != null && name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

        private static uint C(string name) => NewWaveBank.Djb2(name);

        /// <summary>
        /// Holds the values copied from one mod line; Team comes from the mod's selection column
        /// named by its second order entry.
        /// </summary>
        private sealed class Line
        {
            public Guid Chunk;
            public long ChunkSize;
            public long Duration;
            public long SeekTableOffset;
            public long SamplesOffset;
            public long Team;
        }

        private static List<Line> OwnLines(NewWaveBank mod, int[] modIds, NewWaveBank game, ICollection<Guid> own)
        {
            // Chunk ids already in the game bank are skipped, so a line a previous mod already
            // added is not added twice.
            var existing = new HashSet<Guid>(
                game.DataSets.First(d => d.Id == Chunks).Get("ChunkId").Guids);
            var chunksDs = mod.DataSets.First(d => d.Id == Chunks);
            var varDs = mod.DataSets.First(d => d.Id == Variations);
            var segDs = mod.DataSets.First(d => d.Id == Segments);
            var selDs = mod.DataSets.First(d => d.Id == Selection);
            // The column id is taken from the mod's own order array, which AddLines passes in as
            // modOrder.
            uint team = (uint)modIds[1];
            var idx = chunksDs.Get("ChunkIndex").Values;
            var cid = chunksDs.Get("ChunkId").Guids;
            var csz = chunksDs.Get("ChunkSize").Values;
            var vIndex = varDs.Get("VariationIndex").Values;
            var vStream = varDs.Get("StreamChunkIndex").Values;
            var vFirst = varDs.Get("FirstSegmentIndex").Values;
            var sIndex = segDs.Get("SegmentIndex").Values;
            var dur = segDs.Get("Duration").Values;
            var sto = segDs.Get("SeekTableOffset").Values;
            var so = segDs.Get("SamplesOffset").Values;
            var selVar = selDs.Get("VariationIndex").Values;
            var teams = selDs.Get(team).Values;
            var picked = new List<(long Index, Line Line)>();
            for (int i = 0; i < chunksDs.Rows; i++)
            {
                if (existing.Contains(cid[i]) || !own.Contains(cid[i])) continue;
                long ix = idx[i];
                // StreamChunkIndex packs the chunk index shifted left with a low flag bit; chunk 5
                // is stored as 11. FirstOrDefault yields row 0 when nothing matches, hence the
                // recheck below.
                int v = Enumerable.Range(0, varDs.Rows)
                    .FirstOrDefault(x => vStream[x] >> 1 == ix && (vStream[x] & 1L) == 1L);
                if (varDs.Rows == 0 || vStream[v] >> 1 != ix)
                    throw new InvalidOperationException($"geen variatie bij chunk {ix}");
                // Segment and selection rows are found the same way, with row 0 as the fallback
                // that the next check rejects.
                int s = Enumerable.Range(0, segDs.Rows).FirstOrDefault(x => sIndex[x] == vFirst[v]);
                int sel = Enumerable.Range(0, selDs.Rows)
                    .FirstOrDefault(x => selVar[x] == vIndex[v]);
                if (sIndex[s] != vFirst[v] || selVar[sel] != vIndex[v])
                    throw new InvalidOperationException($"segment of selectie van chunk {ix} ontbreekt");
                picked.Add((ix, new Line
                {
                    Chunk = cid[i], ChunkSize = csz[i], Duration = dur[s],
                    SeekTableOffset = sto[s], SamplesOffset = so[s], Team = teams[sel],
                }));
            }
            // Sorting by the mod's chunk index keeps the mod's order when new indices are handed
            // out.
            return picked.OrderBy(l => l.Index).Select(l => l.Line).ToList();
        }

        /// <summary>
        /// Voegt de eigen lijnen van één mod toe aan het .res/.meta-paar van het spel.
        /// De chunkvermeldingen gaan met <see cref="AddChunks"/> in de ebx.
        /// </summary>
        public static (byte[] Res, byte[] Meta) AddLines(byte[] gameRes, byte[] gameMeta,
            byte[] modRes, byte[] modMeta, ICollection<Guid> own,
            out List<(Guid Chunk, uint Size)> chunks)
        {
            var (gr, order, trail) = NewWaveBank.SplitRes(gameRes, gameMeta);
            var (mr, modOrder, _) = NewWaveBank.SplitRes(modRes, modMeta);
            var game = NewWaveBank.Read(gr);
            var lines = OwnLines(NewWaveBank.Read(mr), modOrder, game, own);
            chunks = new List<(Guid, uint)>();
            // With nothing to add, the game bytes come back unchanged and chunks stays an empty
            // list, so AddChunks leaves the ebx alone.
            if (lines.Count == 0) return (gameRes, gameMeta);

            var selection = game.DataSets.First(d => d.Id == Selection);
            var variations = game.DataSets.First(d => d.Id == Variations);
            var segments = game.DataSets.First(d => d.Id == Segments);
            var chunkList = game.DataSets.First(d => d.Id == Chunks);
            // The first two order entries name the selection columns that are written per line;
            // the rest are copied as is.
            uint vCol = (uint)order[0], sCol = (uint)order[1];

            // Each new line gets one selection row per distinct value in the game's first column;
            // with values {0,1} and three lines, six rows are added.
            var teams = selection.Get(vCol).Values.Distinct().OrderBy(x => x).ToList();
            if (teams.Count == 0) teams.Add(0);
            var extra = new Dictionary<uint, long>();
            foreach (var old in order.Skip(2))
            {
                var col = selection.Get((uint)old);
                // Extra columns take their value from the game's first selection row.
                if (col != null && col.Values.Count > 0) extra[(uint)old] = col.Values[0];
            }
            // New indices start just past the current maximum; Max throws if a column is empty, so
            // each dataset needs at least one row.
            long nextChunk = chunkList.Get("ChunkIndex").Values.Max() + 1;
            long nextVar = variations.Get("VariationIndex").Values.Max() + 1;
            long nextVarId = variations.Get("VariationId").Values.Max() + 1;
            long nextSeg = segments.Get("SegmentIndex").Values.Max() + 1;

            foreach (var line in lines)
            {
                chunkList.AddRow(new Dictionary<uint, object>
                {
                    [C("ChunkIndex")] = nextChunk,
                    [C("ChunkId")] = line.Chunk,
                    [C("ChunkSize")] = line.ChunkSize,
                });
                segments.AddRow(new Dictionary<uint, object>
                {
                    [C("SegmentIndex")] = nextSeg,
                    [C("Duration")] = line.Duration,
                    [C("SeekTableOffset")] = line.SeekTableOffset,
                    [C("SamplesOffset")] = line.SamplesOffset,
                });
                variations.AddRow(new Dictionary<uint, object>
                {
                    [C("VariationIndex")] = nextVar,
                    [C("VariationId")] = nextVarId,
                    [C("StreamChunkIndex")] = (nextChunk << 1) | 1L,
                    [C("FirstSegmentIndex")] = nextSeg,
                    [C("SegmentCount")] = 1L,
                });
                foreach (long t in teams)
                {
                    var row = new Dictionary<uint, object>
                    {
                        [C("VariationIndex")] = nextVar,
                        [C("VariationId")] = nextVarId,
                        [vCol] = t,
                        [sCol] = line.Team,
                    };
                    foreach (var kv in extra) row[kv.Key] = kv.Value;
                    selection.AddRow(row);
                }
                // Size is narrowed to uint because each ebx chunk entry holds it in 4 bytes.
                chunks.Add((line.Chunk, (uint)line.ChunkSize));
                nextChunk++; nextVar++; nextVarId++; nextSeg++;
            }
            return NewWaveBank.JoinRes(game.Write(), order, trail);
        }

        /// <summary>
        /// Zet chunkvermeldingen vlak na de chunk-array en verschuift de stringtabel mee.
        /// </summary>
        public static byte[] AddChunks(byte[] ebx, List<(Guid Chunk, uint Size)> entries)
        {
            if (entries.Count == 0) return ebx;
            var g = new RiffEbx(ebx);
            // The relative offset at byte 48 locates the chunk array, whose entry count sits in
            // the 4 bytes just before it.
            int p = 48 + (int)BitConverter.ToInt64(g.Payload, 48);
            int n = (int)BitConverter.ToUInt32(g.Payload, p - 4);
            // Each entry is a 16-byte Guid followed by a 4-byte size, which gives 20 bytes.
            int e = p + 20 * n;
            // Everything between the array's end and the string table must be zero padding; it is
            // dropped and rebuilt.
            int w = g.StringOffset - e;
            if (w < 0 || g.Payload.Skip(e).Take(Math.Max(w, 0)).Any(b => b != 0))
                throw new InvalidOperationException("de chunk-array staat niet vlak voor de stringtabel");

            var extra = new List<byte>();
            foreach (var (id, size) in entries)
            {
                extra.AddRange(id.ToByteArray());
                extra.AddRange(BitConverter.GetBytes(size));
            }
            // Padding is added only when the old layout had a gap. For example, with e at 1000 and
            // the strings at 1008, one entry gives 20 bytes, padded to 24 so the end falls at
            // 1024, and shift is 16.
            if (w > 0) while ((e + extra.Count) % 16 != 0) extra.Add(0);
            int shift = extra.Count - w;

            var existing = new HashSet<int>(g.Strings().Keys);
            var patch = new Dictionary<int, int>();
            // Every 8-aligned slot before the strings is read as a relative offset and counts as a
            // string pointer only if it lands exactly on a known string start.
            for (int i = 0; i < g.StringOffset - 7; i += 8)
            {
                long r = BitConverter.ToInt64(g.Payload, i);
                if (r > 0 && i + r <= int.MaxValue && existing.Contains(i + (int)r)) patch[i] = i + (int)r;
            }
            // Only pointers that lie before the insert point and aim at or past it cross the
            // inserted bytes, so only they grow by shift.
            foreach (var kv in patch)
                if (kv.Key < e && e <= kv.Value)
                    Buffer.BlockCopy(BitConverter.GetBytes((long)(kv.Value - kv.Key + shift)), 0, g.Payload, kv.Key, 8);

            var nw = new List<byte>(g.Payload.Take(e));
            nw.AddRange(extra);
            nw.AddRange(g.Payload.Skip(g.StringOffset));
            g.Payload = nw.ToArray();
            // The count is patched after the rebuild; p is unchanged because all inserted bytes
            // come after it.
            Buffer.BlockCopy(BitConverter.GetBytes((uint)(n + entries.Count)), 0, g.Payload, p - 4, 4);
            g.StringOffset += shift;
            g.BoxedOffset += shift;

            // The table is cloned so the parsed object keeps its old bytes until the patched copy
            // is assigned.
            var table = (byte[])g.Ebxx.Clone();
            int nT = (int)BitConverter.ToUInt32(table, 0);
            for (int i = 0; i < nT; i++)
            {
                // Each 16-byte record after the 8-byte header holds an offset and a count; the
                // record that describes this chunk array gets the new count.
                int off = (int)BitConverter.ToUInt32(table, 8 + 16 * i);
                int count = (int)BitConverter.ToUInt32(table, 12 + 16 * i);
                if (off == p && count == n)
                    Buffer.BlockCopy(BitConverter.GetBytes((uint)(n + entries.Count)), 0, table, 12 + 16 * i, 4);
            }
            g.Ebxx = table;
            return g.Build();
        }

        /// <summary>
        /// Past de lijnen van meerdere mods achtereenvolgens toe op .res/.meta en ebx.
        /// </summary>
        public static (byte[] Res, byte[] Meta, byte[] Ebx) Merge(byte[] gameRes, byte[] gameMeta,
            byte[] gameEbx, IEnumerable<(byte[] Res, byte[] Meta)> mods, ICollection<Guid> own, out int added)
        {
            byte[] r = gameRes, m = gameMeta, e = gameEbx;
            added = 0;
            // Each mod is applied on top of the previous result, so its chunk-id filter already
            // sees the chunks that earlier mods added.
            foreach (var mod in mods)
            {
                var (nr, nm) = AddLines(r, m, mod.Res, mod.Meta, own, out var ch);
                // The total added counts chunk entries, which is one per new line.
                r = nr; m = nm; e = AddChunks(e, ch); added += ch.Count;
            }
            return (r, m, e);
        }
    }
}
