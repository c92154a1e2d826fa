/*
 * Turns mod content into replacement data for the game's legacy files, and can export the stadium
 * registration assets of a set of mods into a folder. Each apply step works the same way: it reads
 * a file's current bytes, transforms them and hands the result to SetLegacyPayload. The current
 * bytes come from a payload a mod ships, from an earlier generated payload, or from the game's own
 * copy. The steps share the caller's dictionaries (modifiedLegacyFiles, modifiedChunks,
 * addedTocChunksBySb, modifiedBundles, generatedPayloads), so a later step sees what an earlier
 * one wrote. PrepareMenuFlow builds the table that ApplyMenuFlow consumes. Most failures are
 * logged and the step is skipped rather than thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Text;

namespace IxdeTor;

internal sealed partial class ModExecutor
{
	/// <summary>
	/// Loads the game profile, the cache and every mod, keeps only stadium registration entries,
	/// merges them and writes one .ebx file per merged asset into outDir.
	/// </summary>
	public static void DumpStadiumRegistrations(string gameDir, IReadOnlyList<string> fifamodPaths, string outDir, Action<string> log)
	{
		FrostbiteGameProfile frostbiteGameProfile = DetectGameProfile(gameDir, fifamodPaths);
		OodleCompression.EnsureInitialized(gameDir);
		FrostbiteFileSystem frostbiteFileSystem = new FrostbiteFileSystem(gameDir, frostbiteGameProfile);
		string path = Path.Combine(Backend.AppData, "cache", frostbiteGameProfile.GameCode.ToLowerInvariant() + ".cache");
		ModdingCache cache = ModdingCache.LoadOrCreate(frostbiteFileSystem, path, log);
		Dictionary<ulong, List<ModEbxEntry>> ebxEntriesByOriginalNameHash = new Dictionary<ulong, List<ModEbxEntry>>();
		Dictionary<ulong, ModEbxEntry> savedEntriesByOriginalNameHash = new Dictionary<ulong, ModEbxEntry>();
		List<string> sourcePaths = new List<string>();
		foreach (string fifamodPath in fifamodPaths)
		{
			// The count is passed before this mod's path and part files are appended, so the
			// number equals this mod's position in sourcePaths and therefore in sourceStreams.
			FifamodFile fifamodFile = FifamodFile.Read(fifamodPath, (ushort)sourcePaths.Count);
			sourcePaths.Add(fifamodPath);
			sourcePaths.AddRange(fifamodFile.PartFiles);
			foreach (ModEbxEntry ebxEntry in fifamodFile.EbxEntries)
			{
				// Entries that only assign bundles carry no asset data, and a KindOf result of
				// zero means the name is not a stadium registration.
				if (!ebxEntry.BundleAssignmentOnly && StadiumRegistration.KindOf(ebxEntry.Name) != 0)
				{
					// When several mods hold the same asset, the list collects all of them in mod
					// order while the saved entry is overwritten each time. For example, mods A
					// then B give the list [A, B] and the saved entry B.
					ulong nameHash = FrostbiteHashes.AssetNameHash(ebxEntry.Name);
					if (!ebxEntriesByOriginalNameHash.TryGetValue(nameHash, out var entries))
					{
						ebxEntriesByOriginalNameHash[nameHash] = (entries = new List<ModEbxEntry>());
					}
					entries.Add(ebxEntry);
					savedEntriesByOriginalNameHash[nameHash] = ebxEntry;
				}
			}
		}
		// The streams are opened in the same order as sourcePaths, so the stream indexes set
		// during Read resolve to the right files.
		FileStream[] sourceStreams = OpenAll(sourcePaths, 65536);
		try
		{
			// Fresh, empty bundle and generated-payload dictionaries are passed in and thrown away
			// afterwards, so the export changes nothing beyond the files written below.
			Dictionary<ulong, (string, byte[], List<string>)> merged = MergeStadiumRegistrations(frostbiteFileSystem, cache, ebxEntriesByOriginalNameHash, sourceStreams, savedEntriesByOriginalNameHash, new Dictionary<ulong, AddedBundleAssets>(), new Dictionary<byte[], byte[]>(ByteArrayHashComparer.Instance), log);
			Directory.CreateDirectory(outDir);
			foreach (var (name, data, _) in merged.Values)
			{
				// The asset name becomes a flat, lowercase file name. For example, "Stadiums/Foo"
				// becomes "stadiums_foo.ebx". Names that differ only in case overwrite each other.
				File.WriteAllBytes(Path.Combine(outDir, name.ToLowerInvariant().Replace('/', '_') + ".ebx"), data);
			}
		}
		finally
		{
			foreach (FileStream fileStream in sourceStreams)
			{
				fileStream.Dispose();
			}
		}
	}

	/// <summary>
	/// True only for a legacy chunk ending in .tsv (any case) whose name starts with
	/// BrinemexDbPatchFolder or "brinemex_patch/db/", or that IsEaUpdatePatch accepts. A .tsv under
	/// any other folder gives false.
	/// </summary>
	private static bool IsBrinemexDbPatch(ModChunkEntry chk)
	{
		if (chk.IsLegacy && chk.LegacyFileName != null && (chk.LegacyFileName.StartsWith(BrinemexDbPatchFolder, StringComparison.OrdinalIgnoreCase) || chk.LegacyFileName.StartsWith("brinemex_patch/db/", StringComparison.OrdinalIgnoreCase) || IsEaUpdatePatch(chk)))
		{
			return chk.LegacyFileName.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase);
		}
		return false;
	}

	/// <summary>
	/// Same test as IsBrinemexDbPatch, with the two update folders as the only accepted prefixes.
	/// </summary>
	private static bool IsEaUpdatePatch(ModChunkEntry chk)
	{
		if (chk.IsLegacy && chk.LegacyFileName != null && (chk.LegacyFileName.StartsWith("data/db/brinemex_ea_update/", StringComparison.OrdinalIgnoreCase) || chk.LegacyFileName.StartsWith("brinemex_patch/ea_update/", StringComparison.OrdinalIgnoreCase)))
		{
			return chk.LegacyFileName.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase);
		}
		return false;
	}

	/// <summary>
	/// Applies the tab-separated row patches to the database file that a mod supplies. It first
	/// tries all patches at once, then falls back to one at a time. Every failure ends in a log
	/// line, never an exception to the caller.
	/// </summary>
	private static void ApplyBrinemexDbPatches(FrostbiteFileSystem fs, ModdingCache cache, List<(FifamodFile Mod, ModChunkEntry Chunk)> patches, FileStream[] sourceStreams, Dictionary<ulong, ModChunkEntry> modifiedLegacyFiles, Dictionary<Guid, ModChunkEntry> modifiedChunks, Dictionary<uint, Dictionary<Guid, ModChunkEntry>> addedTocChunksBySb, Dictionary<ulong, AddedBundleAssets> modifiedBundles, Dictionary<string, (Guid, bool, uint)> collectors, Dictionary<byte[], byte[]> generatedPayloads, Dictionary<(uint Sb, bool Catalog), MutableSuperBundleToc> cachedTocs, Action<string> log)
	{
		string summary = string.Join(", ", patches.Select((p) => Path.GetFileName(p.Mod.Header.Path) + ": " + p.Chunk.LegacyFileName));
		ulong dbKey = FrostbiteHashes.Fnv1_64_Lower(DbLegacyPath);
		// The database must already be in modifiedLegacyFiles, meaning some mod ships it. The
		// game's own copy is never patched here.
		if (!modifiedLegacyFiles.TryGetValue(dbKey, out var dbEntry))
		{
			log?.Invoke(T.S("Let op: geen database in de mods, rijen niet toegepast (" + summary + "). Zet BRINEMEX27-data eronder.", "Warning: no database in the mods, rows not applied (" + summary + "). Put BRINEMEX27-data below it."));
			return;
		}
		try
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			byte[] db;
			// A negative FileOffset together with a known Sha1 marks bytes that an earlier step
			// generated in memory. These are decompressed from generatedPayloads instead of being
			// read from a source stream.
			if (dbEntry.Common.FileOffset < 0 && generatedPayloads.TryGetValue(dbEntry.Common.Sha1, out var generated))
			{
				db = OodleCompression.DecompressFrostbiteBytes(generated, (int)dbEntry.LogicalSize);
			}
			else
			{
				db = DecompressModPayload(sourceStreams, dbEntry);
			}
			ulong metaKey = FrostbiteHashes.Fnv1_64_Lower(DbMetaLegacyPath);
			byte[] meta;
			// The meta XML that describes the tables comes from a mod when one ships it, otherwise
			// from the game. If neither has it, the throw below lands in the outer catch and is
			// logged.
			if (modifiedLegacyFiles.TryGetValue(metaKey, out var metaEntry))
			{
				meta = (metaEntry.Common.FileOffset >= 0 || !generatedPayloads.TryGetValue(metaEntry.Common.Sha1, out var generatedMeta)) ? DecompressModPayload(sourceStreams, metaEntry) : OodleCompression.DecompressFrostbiteBytes(generatedMeta, (int)metaEntry.LogicalSize);
			}
			else
			{
				meta = ReadGameLegacyFile(fs, cache, collectors, cachedTocs, metaKey);
			}
			if (meta == null)
			{
				throw new InvalidDataException("data/db/fifa_ng_db-meta.xml niet gevonden in het spel");
			}
			List<string> patchTexts = patches.Select((p) => Encoding.UTF8.GetString(DecompressModPayload(sourceStreams, p.Chunk))).ToList();
			List<string> patchLog = new List<string>();
			string xml = Encoding.UTF8.GetString(meta);
			byte[] patched;
			try
			{
				patched = EaDbPatch.Apply(db, xml, patchTexts, patchLog);
			}
			catch (Exception ex)
			{
				patchLog.Clear();
				patched = db;
				List<string> applied = new List<string>();
				for (int i = 0; i < patches.Count; i++)
				{
					string label = Path.GetFileName(patches[i].Mod.Header.Path) + ": " + patches[i].Chunk.LegacyFileName;
					try
					{
						List<string> partLog = new List<string>();
						patched = EaDbPatch.Apply(patched, xml, new string[1] { patchTexts[i] }, partLog);
						patchLog.AddRange(partLog);
						applied.Add(label);
					}
					catch (Exception partEx)
					{
						log?.Invoke(T.S("Let op: eigen databaserijen van " + label + " niet toegepast: " + partEx.Message + "; die van de andere mods wel", "Warning: own database rows of " + label + " not applied: " + partEx.Message + "; those of the other mods are"));
					}
				}
				// If no single patch could be applied, the original combined failure is rethrown
				// and reported by the outer catch.
				if (applied.Count == 0)
				{
					throw ex;
				}
				// From here on, the success message names only the patches that actually went in.
				summary = string.Join(", ", applied);
			}
			// When this environment variable holds a path, the patched database is also written
			// there as raw bytes.
			string dumpPath = Environment.GetEnvironmentVariable("BRINEMEX_DBPATCH_DUMP");
			if (!string.IsNullOrEmpty(dumpPath))
			{
				File.WriteAllBytes(dumpPath, patched);
			}
			SetLegacyPayload(dbKey, patched, modifiedLegacyFiles, modifiedChunks, addedTocChunksBySb, modifiedBundles, generatedPayloads);
			log?.Invoke(T.S($"Database: eigen rijen toegepast ({summary}) in {stopwatch.ElapsedMilliseconds} ms", $"Database: own rows applied ({summary}) in {stopwatch.ElapsedMilliseconds} ms"));
			foreach (string line in patchLog)
			{
				log?.Invoke("  " + line);
			}
		}
		catch (Exception failure)
		{
			log?.Invoke(T.S("Let op: eigen databaserijen niet toegepast (" + summary + "): " + failure.Message, "Warning: own database rows not applied (" + summary + "): " + failure.Message));
		}
	}

	private static void ApplyBrinemexPatches(FrostbiteFileSystem fs, ModdingCache cache, List<(FifamodFile Mod, ModChunkEntry Chunk)> patches, FileStream[] sourceStreams, Dictionary<ulong, ModChunkEntry> modifiedLegacyFiles, Dictionary<Guid, ModChunkEntry> modifiedChunks, Dictionary<uint, Dictionary<Guid, ModChunkEntry>> addedTocChunksBySb, Dictionary<ulong, AddedBundleAssets> modifiedBundles, Dictionary<string, (Guid, bool, uint)> collectors, Dictionary<byte[], byte[]> generatedPayloads, Dictionary<(uint, bool), MutableSuperBundleToc> cachedTocs, Action<string> log)
	{
		// readOwn returns the mod-supplied version of a path, or null when no mod ships it. It
		// prefers generated bytes in the same way as the database step.
		Func<string, byte[]> readOwn = delegate(string path)
		{
			if (!modifiedLegacyFiles.TryGetValue(FrostbiteHashes.Fnv1_64_Lower(path), out var entry))
			{
				return null;
			}
			return (entry.Common.FileOffset >= 0 || !generatedPayloads.TryGetValue(entry.Common.Sha1, out var generated)) ? DecompressModPayload(sourceStreams, entry) : OodleCompression.DecompressFrostbiteBytes(generated, (int)entry.LogicalSize);
		};
		Action<string, byte[]> write = delegate(string path, byte[] raw)
		{
			SetLegacyPayload(FrostbiteHashes.Fnv1_64_Lower(path), raw, modifiedLegacyFiles, modifiedChunks, addedTocChunksBySb, modifiedBundles, generatedPayloads);
		};
		Func<string, byte[]> readGame = (string path) => ReadGameLegacyFile(fs, cache, collectors, cachedTocs, FrostbiteHashes.Fnv1_64_Lower(path));
		// Each request is (mod file name, target legacy path, patch text). The payload is
		// decompressed and decoded as UTF-8 right away for every patch.
		List<(string, string, string)> requests = patches.Select((p) => (Path.GetFileName(p.Mod.Header.Path), p.Chunk.LegacyFileName, Encoding.UTF8.GetString(DecompressModPayload(sourceStreams, p.Chunk)))).ToList();
		// Lists the mod-supplied files whose names start with data/loc/ and end in .db, in any
		// case.
		List<string> dbPaths = modifiedLegacyFiles.Values.Select((ModChunkEntry c) => c.LegacyFileName).Where((string n) => n != null && n.StartsWith("data/loc/", StringComparison.OrdinalIgnoreCase) && n.EndsWith(".db", StringComparison.OrdinalIgnoreCase)).ToList();
		BrinemexPatch.Apply(requests, readOwn, write, readGame, dbPaths, log);
	}

	/// <summary>
	/// Applies font requests. A write goes to modifiedLegacyFiles when the path is already there,
	/// and otherwise to addedLegacyFiles. The existence check looks in both dictionaries.
	/// </summary>
	private static void ApplyBrinemexFonts(List<(FifamodFile Mod, ModChunkEntry Chunk)> requests, FileStream[] sourceStreams, Dictionary<ulong, ModChunkEntry> modifiedLegacyFiles, Dictionary<ulong, ModChunkEntry> addedLegacyFiles, Dictionary<Guid, ModChunkEntry> modifiedChunks, Dictionary<uint, Dictionary<Guid, ModChunkEntry>> addedTocChunksBySb, Dictionary<ulong, AddedBundleAssets> modifiedBundles, Dictionary<byte[], byte[]> generatedPayloads, Action<string> log)
	{
		Action<string, byte[]> write = delegate(string path, byte[] raw)
		{
			ulong key = FrostbiteHashes.Fnv1_64_Lower(path);
			SetLegacyPayload(key, raw, modifiedLegacyFiles.ContainsKey(key) ? modifiedLegacyFiles : addedLegacyFiles, modifiedChunks, addedTocChunksBySb, modifiedBundles, generatedPayloads);
		};
		try
		{
			BrinemexFont.Apply(requests.Select((p) => (Path.GetFileName(p.Mod.Header.Path) + ": " + p.Chunk.LegacyFileName, Encoding.UTF8.GetString(DecompressModPayload(sourceStreams, p.Chunk)))).ToList(), delegate(string path)
			{
				ulong key = FrostbiteHashes.Fnv1_64_Lower(path);
				return modifiedLegacyFiles.ContainsKey(key) || addedLegacyFiles.ContainsKey(key);
			}, write, log, null);
		}
		catch (Exception ex)
		{
			log?.Invoke(T.S("Let op: eigen lettertypen niet toegepast: " + ex.Message, "Warning: own fonts not applied: " + ex.Message));
		}
	}

	/// <summary>
	/// Runs the menu transforms on the game's own files ahead of time and returns them keyed by
	/// path hash, together with the path and transform. Returns null when no built-in menu mod is
	/// in the list.
	/// </summary>
	private static Dictionary<ulong, (string, Func<string, string>, byte[])> PrepareMenuFlow(FrostbiteFileSystem fs, ModdingCache cache, List<FifamodFile> mods, Action<string> log)
	{
		FifamodFile mod = mods.FirstOrDefault((FifamodFile m) => MenuFlow.IsBuiltIn(m.Header.Path));
		if (mod == null)
		{
			return null;
		}
		try
		{
			// The built-in mod's collector manifests are copied into a case-insensitive
			// dictionary, so the lookups in ReadGameLegacyFile can use them.
			Dictionary<string, (Guid, bool, uint)> collectors = new Dictionary<string, (Guid, bool, uint)>(StringComparer.OrdinalIgnoreCase);
			foreach (KeyValuePair<string, (Guid, bool, uint)> manifest in mod.ChunkFileManifestsByCollector)
			{
				collectors[manifest.Key] = manifest.Value;
			}
			Dictionary<(uint, bool), MutableSuperBundleToc> cachedTocs = new Dictionary<(uint, bool), MutableSuperBundleToc>();
			Dictionary<ulong, (string, Func<string, string>, byte[])> result = new Dictionary<ulong, (string, Func<string, string>, byte[])>();
			foreach (var (path, transform) in MenuFlow.Files)
			{
				ulong key = FrostbiteHashes.Fnv1_64_Lower(path);
				byte[] patched = MenuFlow.Apply(transform, ReadGameLegacyFile(fs, cache, collectors, cachedTocs, key));
				if (patched == null)
				{
					// A file the transform cannot handle aborts the whole preparation, so every
					// listed file is patched or none is.
					throw new InvalidDataException(path);
				}
				result[key] = (path, transform, patched);
			}
			return result;
		}
		catch (Exception ex)
		{
			// Removes the built-in mod from the caller's list, so the later steps no longer
			// include it.
			mods.Remove(mod);
			log?.Invoke(T.S("Let op: het verbinden met EA in de menu's wordt deze keer niet overgeslagen (het spel is veranderd: " + ex.Message + "). Een nieuwe launcher lost dat op.", "Warning: connecting to EA in the menus is not skipped this time (the game has changed: " + ex.Message + "). A new launcher will fix that."));
			return null;
		}
	}

	/// <summary>
	/// Writes the prepared menu files, but only for paths already present in modifiedLegacyFiles. A
	/// path no mod supplies is skipped.
	/// </summary>
	private static void ApplyMenuFlow(Dictionary<ulong, (string, Func<string, string>, byte[])> files, FileStream[] sourceStreams, Dictionary<ulong, ModChunkEntry> modifiedLegacyFiles, Dictionary<ulong, FifamodFile> modifiedLegacySourceMod, Dictionary<Guid, ModChunkEntry> modifiedChunks, Dictionary<uint, Dictionary<Guid, ModChunkEntry>> addedTocChunksBySb, Dictionary<ulong, AddedBundleAssets> modifiedBundles, Dictionary<byte[], byte[]> generatedPayloads, Action<string> log)
	{
		int count = 0;
		foreach (KeyValuePair<ulong, (string, Func<string, string>, byte[])> file in files)
		{
			ulong key = file.Key;
			(string name, Func<string, string> transform, byte[] prepared) = file.Value;
			if (!modifiedLegacyFiles.TryGetValue(key, out var entry))
			{
				continue;
			}
			byte[] data = prepared;
			// When a different mod supplied the file, the transform is applied again to that mod's
			// version instead of the game-based result. If that fails, the mod's file stays as it
			// is.
			if (modifiedLegacySourceMod.TryGetValue(key, out var sourceMod) && !MenuFlow.IsBuiltIn(sourceMod.Header.Path))
			{
				try
				{
					byte[] generated;
					byte[] current = ((entry.Common.FileOffset >= 0 || !generatedPayloads.TryGetValue(entry.Common.Sha1, out generated)) ? DecompressModPayload(sourceStreams, entry) : OodleCompression.DecompressFrostbiteBytes(generated, (int)entry.LogicalSize));
					data = MenuFlow.Apply(transform, current);
				}
				catch
				{
					data = null;
				}
				if (data == null)
				{
					log?.Invoke(T.S(Path.GetFileName(sourceMod.Header.Path) + " heeft een eigen " + Path.GetFileName(name) + ": daar blijft het verbinden met EA zoals die mod het heeft.", Path.GetFileName(sourceMod.Header.Path) + " has its own " + Path.GetFileName(name) + ": connecting to EA stays there as that mod has it."));
					continue;
				}
			}
			SetLegacyPayload(key, data, modifiedLegacyFiles, modifiedChunks, addedTocChunksBySb, modifiedBundles, generatedPayloads);
			count++;
		}
		// Logs a single message, and only when at least one file was written.
		if (count > 0)
		{
			log?.Invoke(T.S("De menu's wachten niet op de servers van EA (Instellingen).", "The menus do not wait for EA's servers (Settings)."));
		}
	}

	/// <summary>
	/// Parses a squad file and removes every table whose Short is "DbIl" from both the table list
	/// and the order list, so the two lists stay consistent for Build.
	/// </summary>
	private static byte[] SquadAsDb(string path)
	{
		SquadDb eaDb = SquadDb.Parse(File.ReadAllBytes(path));
		eaDb.Tables.RemoveAll((SquadTable t) => t.Short == "DbIl");
		eaDb.Order.RemoveAll((string s) => s == "DbIl");
		return eaDb.Build();
	}

	/// <summary>
	/// When the test variable is set, its '|'-separated value gives the squad file path first and
	/// the mod GUIDs after it, in a single "test" slot. Otherwise the list comes from ModPackages,
	/// and any failure gives an empty list.
	/// </summary>
	private static List<(string Slot, string FifamodPath, List<string> ModGuids)> PackageSquads(IEnumerable<FifamodFile> mods)
	{
		string environmentVariable = Environment.GetEnvironmentVariable("BRINEMEX_TEST_SQUAD");
		if (!string.IsNullOrEmpty(environmentVariable))
		{
			string[] parts = environmentVariable.Split('|');
			return new List<(string, string, List<string>)>
			{
				("test", parts[0], parts.Skip(1).ToList())
			};
		}
		try
		{
			return ModPackages.SquadsFor(mods.Select((FifamodFile m) => m.Header.Path));
		}
		catch (Exception)
		{
			return new List<(string, string, List<string>)>();
		}
	}

	/// <summary>
	/// Returns the mod or generated version of a legacy file when one exists, otherwise the game's
	/// copy. Any read failure gives null.
	/// </summary>
	private static byte[] CurrentLegacyFile(FrostbiteFileSystem fs, ModdingCache cache, string path, FileStream[] sourceStreams, Dictionary<ulong, ModChunkEntry> modifiedLegacyFiles, Dictionary<string, (Guid, bool, uint)> collectors, Dictionary<byte[], byte[]> generatedPayloads, Dictionary<(uint, bool), MutableSuperBundleToc> cachedTocs)
	{
		ulong key = FrostbiteHashes.Fnv1_64_Lower(path);
		try
		{
			if (modifiedLegacyFiles.TryGetValue(key, out var entry))
			{
				return (entry.Common.FileOffset >= 0 || !generatedPayloads.TryGetValue(entry.Common.Sha1, out var generated)) ? DecompressModPayload(sourceStreams, entry) : OodleCompression.DecompressFrostbiteBytes(generated, (int)entry.LogicalSize);
			}
			return ReadGameLegacyFile(fs, cache, collectors, cachedTocs, key);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// For each Lua file that some mod edits (names compared case-insensitively), inserts the edit
	/// lines of every mod right after the placeholder marker in the mod-supplied file.
	/// </summary>
	private static void ApplyLuaModifications(List<FifamodFile> mods, FileStream[] sourceStreams, Dictionary<ulong, ModChunkEntry> modifiedLegacyFiles, Dictionary<Guid, ModChunkEntry> modifiedChunks, Dictionary<uint, Dictionary<Guid, ModChunkEntry>> addedTocChunksBySb, Dictionary<ulong, AddedBundleAssets> modifiedBundles, Dictionary<byte[], byte[]> generatedPayloads, Action<string> log)
	{
		foreach (string @file in mods.SelectMany((FifamodFile m) => m.LuaModifications.Select(((string File, List<(string Prefix, List<string> Values)> Statements) l) => l.File)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
		{
			ulong key = FrostbiteHashes.Fnv1_64_Lower(@file);
			// Only files a mod already ships can be edited. The game's own Lua is not read here.
			if (!modifiedLegacyFiles.TryGetValue(key, out var entry))
			{
				log?.Invoke(T.S("Lua-aanpassingen voor " + @file + " overgeslagen: geen mod heeft dat bestand zelf.", "Lua edits for " + @file + " skipped: no mod has that file itself."));
				continue;
			}
			string text;
			try
			{
				byte[] generated;
				byte[] current = ((entry.Common.FileOffset >= 0 || !generatedPayloads.TryGetValue(entry.Common.Sha1, out generated)) ? DecompressModPayload(sourceStreams, entry) : OodleCompression.DecompressFrostbiteBytes(generated, (int)entry.LogicalSize));
				text = Encoding.UTF8.GetString(current);
			}
			catch (Exception ex)
			{
				log?.Invoke(T.S("Lua-aanpassingen voor " + @file + " overgeslagen: " + ex.Message, "Lua edits for " + @file + " skipped: " + ex.Message));
				continue;
			}
			int insertAt = text.IndexOf(FifamodFile.LuaPlaceholder, StringComparison.Ordinal);
			if (insertAt < 0)
			{
				log?.Invoke(T.S("Lua-aanpassingen voor " + @file + " overgeslagen: de regel -- {PLACEHOLDER FOR INSERT} -- staat er niet in.", "Lua edits for " + @file + " skipped: the line -- {PLACEHOLDER FOR INSERT} -- is not in it."));
				continue;
			}
			insertAt += FifamodFile.LuaPlaceholder.Length;
			// The builder is seeded with the text up to and including the marker. The rest of the
			// text is appended after the inserted blocks, so the original line break that followed
			// the marker comes after the new lines.
			StringBuilder stringBuilder = new StringBuilder(text, 0, insertAt, text.Length + 4096);
			stringBuilder.Append("\r\n");
			int editCount = 0;
			foreach (FifamodFile mod in mods)
			{
				// Mods keep their list order, and a mod with no statements for this file gets no
				// Start/End block.
				List<(string Prefix, List<string> Values)> statements = mod.LuaModifications.Where(((string File, List<(string Prefix, List<string> Values)> Statements) l) => string.Equals(l.File, @file, StringComparison.OrdinalIgnoreCase)).SelectMany(((string File, List<(string Prefix, List<string> Values)> Statements) l) => l.Statements).ToList();
				if (statements.Count == 0)
				{
					continue;
				}
				string modName = Path.GetFileNameWithoutExtension(mod.Header.Path);
				stringBuilder.Append("-- Start of mod \"").Append(modName)
					.Append("\" --\r\n");
				foreach (var statement in statements)
				{
					string prefix = statement.Prefix;
					// Each value becomes one call line. For example, prefix "AddX" with values
					// ["1","2"] adds "AddX(1)" and "AddX(2)", each ending in CRLF, and raises
					// editCount by 2.
					foreach (string argument in statement.Values)
					{
						stringBuilder.Append(prefix).Append('(').Append(argument)
							.Append(")\r\n");
						editCount++;
					}
				}
				stringBuilder.Append("-- End of mod \"").Append(modName)
					.Append("\" --\r\n");
			}
			stringBuilder.Append(text, insertAt, text.Length - insertAt);
			SetLegacyPayload(key, Encoding.UTF8.GetBytes(stringBuilder.ToString()), modifiedLegacyFiles, modifiedChunks, addedTocChunksBySb, modifiedBundles, generatedPayloads);
			log?.Invoke(T.S($"Lua: {editCount} aanpassing(en) in {@file}", $"Lua: {editCount} edit(s) in {@file}"));
		}
	}

	/// <summary>
	/// A built-in patch carrier is never outdated. A zero Head or ExeChangelist in the header skips
	/// that comparison. Otherwise, a value lower than the game's counts as outdated.
	/// </summary>
	private static bool IsOutdated(FrostbiteFileSystem fs, FifamodFile mod)
	{
		if (PatchCarrier.IsBuiltIn(mod.Header.Path))
		{
			return false;
		}
		if (mod.Header.Head != 0 && mod.Header.Head < fs.HeadVersion)
		{
			return true;
		}
		if (mod.Header.ExeChangelist != 0 && mod.Header.ExeChangelist < fs.ExeChangelist)
		{
			return true;
		}
		return false;
	}
}
