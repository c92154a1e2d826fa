/*
 * Raises the maxinsert and maxdelete limits in the database meta XML so each limited table has
 * room for its rows, and stores the seed rows of career copy tables so they can later be added to
 * career saves. Apply passes the database and meta to Raise. Raise reads the meta tags, the
 * database's valid row counts and the largest slot counts found in existing saves. The result is
 * kept in the shared pending text until Commit writes it to a tab-separated file. Sync later reads
 * that file back with Read and, through Bytes, adds missing rows to each career save, keeping a
 * timestamped backup. Cli runs both steps from the command line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Win32;
namespace IxdeTor;

internal static class DbLimits
{

	/// <summary>
	/// Pairs a career-mode table with the table whose rows seed it; Raise sizes the career table
	/// from the source's row count and stores the source rows, and Bytes adds them to saves.
	/// </summary>
	private static readonly (string Career, string Source)[] Copies = new (string, string)[]
	{
		("cm_default_mentalities", "default_mentalities")
	};
	public const string DbPath = "data/db/fifa_ng_db.db";

	public const string MetaPath = "data/db/fifa_ng_db-meta.xml";

	/// <summary>
	/// Slots added on top of the source table's valid row count when sizing its career copy, so the
	/// copy can hold a few more rows than the source has.
	/// </summary>
	private const int CopyHeadroom = 30;

	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	/// <summary>
	/// Captures the long name, the short name and the remaining attributes of each table tag;
	/// Tables and WithMaxInsert both rely on this same match.
	/// </summary>
	private static readonly Regex TableTag = new Regex("<table name=\"([^\"]+)\" shortname=\"([^\"]+)\"([^>]*)>");

	private static readonly Regex MaxInsert = new Regex("maxinsert=\"(-?\\d+)\"");

	private static readonly Regex MaxDelete = new Regex("maxdelete=\"(-?\\d+)\"");

	private static readonly Regex SaveGroups = new Regex("savegroups=\"([^\"]*)\"");

	/// <summary>
	/// Rows text built by Apply or Cli through Make and written by Commit; Apply resets it first,
	/// so a failed run leaves it empty and Commit then writes an empty file.
	/// </summary>
	private static string pending = "";

	public static string FilePath => Path.Combine(Backend.AppData, "db_limits.txt");

	/// <summary>
	/// Reads every table tag of the meta XML into a MetaTable; a tag without maxinsert keeps
	/// MaxInsert at -1, which Raise treats as a table it does not size.
	/// </summary>
	private static List<MetaTable> Tables(string meta)
	{
		List<MetaTable> list = new List<MetaTable>();
		foreach (Match item in TableTag.Matches(meta))
		{
			MetaTable metaTable = new MetaTable
			{
				Name = item.Groups[1].Value,
				Short = item.Groups[2].Value,
				Tag = item.Value
			};
			Match match = MaxInsert.Match(item.Groups[3].Value);
			if (match.Success)
			{
				metaTable.MaxInsert = int.Parse(match.Groups[1].Value, Inv);
			}
			Match match2 = SaveGroups.Match(item.Groups[3].Value);
			metaTable.CareerMode = match2.Success && match2.Groups[1].Value.Split(',').Contains("careermode");
			list.Add(metaTable);
		}
		return list;
	}

	/// <summary>
	/// Rewrites only the tags of tables named in want, setting maxinsert and maxdelete to the same
	/// new value; a tag lacking either attribute does not gain it, since Replace only changes text
	/// that is already there.
	/// </summary>
	private static string WithMaxInsert(string meta, Dictionary<string, int> want)
	{
		return TableTag.Replace(meta, delegate(Match m)
		{
			if (!want.TryGetValue(m.Groups[1].Value, out var value))
			{
				return m.Value;
			}
			string input = MaxInsert.Replace(m.Value, $"maxinsert=\"{value}\"");
			return MaxDelete.Replace(input, $"maxdelete=\"{value}\"");
		});
	}

	/// <summary>
	/// Collects, per table short name, the largest slot count found in any database of any career
	/// save in the folder, so Raise can give each table at least as much room as a save already
	/// uses; an empty or missing folder gives an empty result.
	/// </summary>
	public static Dictionary<string, int> SaveSlots(string folder, List<string> notes = null)
	{
		Dictionary<string, int> dictionary = new Dictionary<string, int>(StringComparer.Ordinal);
		if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
		{
			return dictionary;
		}
		foreach (string item in SaveLimits.CareerFiles(folder))
		{
			try
			{
				foreach (SquadDb item2 in new CareerSave(File.ReadAllBytes(item)).Databases())
				{
					foreach (SquadTable table in item2.Tables)
					{
						if (!dictionary.TryGetValue(table.Short, out var value) || table.Slots > value)
						{
							dictionary[table.Short] = table.Slots;
						}
					}
				}
			}
			catch (Exception ex)
			{
				notes?.Add(Path.GetFileName(item) + " not read: " + ex.Message);
			}
		}
		return dictionary;
	}

	/// <summary>
	/// Works out, for each table that has a maxinsert, how much room it needs, and builds the new
	/// meta text and the rows to carry over; the new maxinsert is the needed total minus the rows
	/// the database already uses, never lower than today's value.
	/// </summary>
	public static Plan Raise(byte[] db, string meta, Dictionary<string, int> saveSlots)
	{
		Plan plan = new Plan();
		List<MetaTable> list = Tables(meta);
		Dictionary<string, MetaTable> byName = list.ToDictionary((MetaTable t) => t.Name, StringComparer.Ordinal);
		EaDb eaDb = EaDb.Parse(db);
		Dictionary<string, int> used = eaDb.Tables.ToDictionary((EaTable t) => t.Short, (EaTable t) => (int)t.Valid, StringComparer.Ordinal);
		Dictionary<string, EaMetaTable> meta2 = EaMeta.Parse(meta);
		Dictionary<string, int> raised = new Dictionary<string, int>(StringComparer.Ordinal);
		foreach (MetaTable item in list)
		{
			if (item.MaxInsert < 0)
			{
				continue;
			}
			// Rows the database already uses in this table, taken from the parsed table's Valid
			// count; 0 when the table is not in the database.
			int usedRows = (used.TryGetValue(item.Short, out var value) ? value : 0);
			int needed = 0;
			string reason = null;
			var (Career, Source) = Copies.FirstOrDefault(((string Career, string Source) c) => c.Career == item.Name);
			// For a career copy the need starts at the source's used rows plus CopyHeadroom; a
			// larger slot count from a save replaces it below, along with the reason text.
			if (Career != null && byName.TryGetValue(Source, out var value2) && used.TryGetValue(value2.Short, out var value3) && value3 + CopyHeadroom > needed)
			{
				needed = value3 + CopyHeadroom;
				reason = $"{value3} {Source}";
			}
			if (saveSlots != null && saveSlots.TryGetValue(item.Short, out var value4) && value4 > needed)
			{
				needed = value4;
				reason = $"a save has {value4} slots";
			}
			// Example: default_mentalities uses 500 rows, so cm_default_mentalities needs 530;
			// with 10 rows used and maxinsert 100 it gets max(100, 530 - 10) = 520, and the line
			// reads room 110 -> 530.
			int maxInsert = Math.Max(item.MaxInsert, needed - usedRows);
			if (maxInsert > item.MaxInsert)
			{
				raised[item.Name] = maxInsert;
				plan.Lines.Add($"{item.Name}: room {usedRows + item.MaxInsert} -> {usedRows + maxInsert} ({reason})");
			}
		}
		// Meta stays null when no table needs more room, which tells Apply and Cli there is
		// nothing to write back.
		if (raised.Count > 0)
		{
			plan.Meta = WithMaxInsert(meta, raised);
		}
		(string, string)[] copies = Copies;
		// Copy rows are gathered whether or not any limit changed, so rows are stored even when
		// the meta is untouched.
		for (int i = 0; i < copies.Length; i++)
		{
			var (Career, Source) = copies[i];
			if (!byName.TryGetValue(Career, out var value5) || !byName.TryGetValue(Source, out var value6) || !meta2.TryGetValue(Source, out var eaMetaTable))
			{
				continue;
			}
			EaTable eaTable = eaDb.Tables.FirstOrDefault((EaTable x) => x.Short == value6.Short);
			if (eaTable == null)
			{
				continue;
			}
			EaRows eaRows = new EaRows(eaTable, eaMetaTable);
			List<string> names = eaRows.Fields.Select(((EaField field, string Name, Dictionary<string, string> Lang) f) => f.Name).ToList();
			// Each source row becomes an array of text cells in the order of names, with a missing
			// cell as an empty string.
			List<string[]> rows = eaRows.Rows.Select((Dictionary<string, object> row) => names.Select(delegate(string n)
			{
				object cell;
				return Text(row.TryGetValue(n, out cell) ? cell : null);
			}).ToArray()).ToList();
			// Room is the total slot count the career table can reach: its new maxinsert, or
			// today's when unchanged, plus the rows it already uses.
			int room = (raised.TryGetValue(Career, out var value7) ? value7 : value5.MaxInsert) + (used.TryGetValue(value5.Short, out var value8) ? value8 : 0);
			plan.Copies.Add((Career, Source, room, names, rows));
		}
		return plan;
	}

	/// <summary>
	/// Turns a cell into one field of the rows file: floats and doubles use the round-trip format
	/// so Bytes gets the same value back, and tabs and newlines become spaces because they separate
	/// fields and lines in that file.
	/// </summary>
	private static string Text(object v)
	{
		if (v == null)
		{
			return "";
		}
		if (v is float num)
		{
			return num.ToString("R", Inv);
		}
		if (v is double num2)
		{
			return num2.ToString("R", Inv);
		}
		return Convert.ToString(v, Inv).Replace('\t', ' ').Replace('\n', ' ');
	}

	/// <summary>
	/// Runs Raise on the database and meta the build will use and stores the rows text in pending
	/// for a later Commit; the raised meta is written through set only when inBuild reports the
	/// meta as part of the build.
	/// </summary>
	public static void Apply(Func<ulong, byte[]> mergedOrMods, Func<ulong, byte[]> game, Func<ulong, bool> inBuild, Action<ulong, byte[]> set, Action<string> log)
	{
		pending = "";
		try
		{
			// Resources are looked up by a lowercase 64-bit FNV-1 hash of their path, and data
			// from mergedOrMods is preferred over the game's own copy.
			ulong dbHash = FrostbiteHashes.Fnv1_64_Lower(DbPath);
			ulong metaHash = FrostbiteHashes.Fnv1_64_Lower(MetaPath);
			byte[] dbBytes = mergedOrMods(dbHash) ?? game(dbHash);
			byte[] metaBytes = mergedOrMods(metaHash) ?? game(metaHash);
			// Only a plain database is parsed; otherwise nothing is sized and pending stays empty.
			if (dbBytes == null || metaBytes == null || !LegacyMerge.IsPlainDb(dbBytes))
			{
				return;
			}
			string meta = Encoding.UTF8.GetString(metaBytes);
			List<string> notes = new List<string>();
			Plan plan = Raise(dbBytes, meta, SaveSlots(SaveLimits.SavesFolder, notes));
			foreach (string item in notes)
			{
				log?.Invoke("  " + item);
			}
			if (plan.Meta != null)
			{
				if (inBuild(metaHash))
				{
					set(metaHash, Encoding.UTF8.GetBytes(plan.Meta));
					log?.Invoke(T.S("Databasegrenzen verhoogd voor je mods en saves:", "Database limits raised for your mods and saves:"));
					foreach (string line in plan.Lines)
					{
						log?.Invoke("  " + line);
					}
				}
				else
				{
					log?.Invoke(T.S("Let op: databasegrenzen niet verhoogd (de meta zit niet in de bouw; oude patch-drager?):", "Warning: database limits not raised (the meta is not in the build; old patch carrier?):"));
					foreach (string line2 in plan.Lines)
					{
						log?.Invoke("  " + line2);
					}
					// Without the raised meta the career table keeps its old limit, so no rows are
					// kept for saves either.
					plan.Copies.Clear();
				}
			}
			pending = Make(plan);
		}
		catch (Exception ex)
		{
			log?.Invoke(T.S("Let op: databasegrenzen niet berekend: " + ex.Message, "Warning: database limits not worked out: " + ex.Message));
		}
	}

	/// <summary>
	/// Writes each copy as a "table" line with career, source and room, one "names" line and one
	/// "row" line per source row, all tab-separated; Read parses the same layout.
	/// </summary>
	private static string Make(Plan plan)
	{
		StringBuilder stringBuilder = new StringBuilder();
		foreach (var copy in plan.Copies)
		{
			stringBuilder.Append("table\t").Append(copy.Career).Append('\t')
				.Append(copy.Source)
				.Append('\t')
				.Append(copy.Room.ToString(Inv))
				.Append('\n');
			stringBuilder.Append("names\t").Append(string.Join("\t", copy.Names)).Append('\n');
			foreach (string[] item in copy.Rows)
			{
				stringBuilder.Append("row\t").Append(string.Join("\t", item)).Append('\n');
			}
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Writes pending to the given file or to FilePath, ignoring write failures; only the default
	/// path clears pending, so an explicitly named file leaves it as it was.
	/// </summary>
	public static void Commit(string file = null)
	{
		try
		{
			string path = file ?? FilePath;
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, pending ?? "", new UTF8Encoding(false));
		}
		catch (Exception)
		{
		}
		if (file == null)
		{
			pending = "";
		}
	}

	/// <summary>
	/// Parses the rows file back into Copy objects, returning null when there is no file; "names"
	/// and "row" lines attach to the last table entry seen, lines before the first are dropped, and
	/// unknown first fields are ignored.
	/// </summary>
	public static List<Copy> Read(string file = null)
	{
		string text = file ?? FilePath;
		if (!File.Exists(text))
		{
			return null;
		}
		List<Copy> list = new List<Copy>();
		Copy copy = null;
		string[] array = File.ReadAllLines(text, Encoding.UTF8);
		for (int i = 0; i < array.Length; i++)
		{
			string[] array2 = array[i].Split('\t');
			switch (array2[0])
			{
			case "table":
				if (array2.Length >= 4)
				{
					copy = new Copy
					{
						Career = array2[1],
						Source = array2[2],
						Room = int.Parse(array2[3], Inv)
					};
					list.Add(copy);
				}
				break;
			case "names":
				if (copy != null)
				{
					copy.Names = array2.Skip(1).ToList();
				}
				break;
			case "row":
				if (copy != null)
				{
					copy.Rows.Add(array2.Skip(1).ToArray());
				}
				break;
			}
		}
		return list;
	}

	/// <summary>
	/// Returns the rebuilt save with copy rows added for clubs that are in the save's teams table
	/// but have no row in the career table, or null when nothing was added; notes go to done.
	/// Throws when a row would leave a field without a value, so no partly changed save is
	/// returned.
	/// </summary>
	internal static byte[] Bytes(byte[] data, List<Copy> copies, List<string> done)
	{
		CareerSave careerSave = new CareerSave(data);
		List<SquadDb> list = careerSave.Databases();
		// The teams table is read from the second database, so a save with fewer than two has
		// nothing to check against.
		if (list.Count < 2)
		{
			return null;
		}
		Dictionary<string, EaMetaTable> meta = SaveAddLeague.BuiltInMeta();
		SaveAddLeague.Tab tab = new SaveAddLeague.Tab(list[1], meta, "teams");
		HashSet<long> hashSet = new HashSet<long>(tab.Live.Select((byte[] r) => tab.Int(r, "teamid")));
		bool result = false;
		foreach (Copy copy in copies)
		{
			// The career table is taken from the first database that holds its short name from the
			// built-in meta.
			SquadDb squadDb = list.FirstOrDefault((SquadDb d) => meta.TryGetValue(copy.Career, out var value) && d.Table(value.Short) != null);
			if (squadDb == null)
			{
				continue;
			}
			SaveAddLeague.Tab tab2 = new SaveAddLeague.Tab(squadDb, meta, copy.Career);
			if (!tab2.Has("teamid") || !tab2.Has("mentalityid"))
			{
				continue;
			}
			HashSet<long> hashSet2 = new HashSet<long>(tab2.Live.Select((byte[] r) => tab2.Int(r, "teamid")));
			HashSet<long> hashSet3 = new HashSet<long>(tab2.Live.Select((byte[] r) => tab2.Int(r, "mentalityid")));
			int num = copy.Names.IndexOf("teamid");
			int num2 = copy.Names.IndexOf("mentalityid");
			if (num < 0 || num2 < 0)
			{
				continue;
			}
			List<byte[]> list2 = new List<byte[]>();
			List<string> list3 = new List<string>();
			HashSet<string> hashSet4 = new HashSet<string>();
			foreach (string[] row in copy.Rows)
			{
				// Rows whose ids do not parse, whose club is not in this save, or whose club
				// already has a row are skipped without a note.
				if (!long.TryParse(row[num], NumberStyles.Integer, Inv, out var result2) || !long.TryParse(row[num2], NumberStyles.Integer, Inv, out var result3) || !hashSet.Contains(result2) || hashSet2.Contains(result2))
				{
					continue;
				}
				if (hashSet3.Contains(result3))
				{
					done.Add($"{copy.Career}: club {result2} not added, mentalityid {result3} is taken in this save");
					continue;
				}
				Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
				for (int j = 0; j < copy.Names.Count && j < row.Length; j++)
				{
					map[copy.Names[j]] = row[j];
				}
				// An empty cell is passed as null, and hashSet4 gathers what Encode reports as
				// fields without a value; each added club and mentality id joins the sets, so a
				// second stored row for either is not added again.
				list2.Add(tab2.Encode((string name) => (map.TryGetValue(name, out var value2) && value2.Length > 0) ? value2 : null, hashSet4));
				list3.Add(result2.ToString(Inv));
				hashSet2.Add(result2);
				hashSet3.Add(result3);
			}
			if (list2.Count == 0)
			{
				continue;
			}
			if (hashSet4.Count > 0)
			{
				throw new InvalidDataException(copy.Career + ": fields without a value in today's " + copy.Source + ": " + string.Join(", ", hashSet4));
			}
			// Grows the table with blank records until records plus unused reach the stored room
			// or enough for the new rows. Example: Room 530, 20 records, 15 new rows and 100
			// unused slots give 410 blank records and 530 slots.
			int val = Math.Max(copy.Room, tab2.T.Records.Count + list2.Count);
			int num3 = 0;
			while (tab2.T.Records.Count + tab2.T.Unused.Count < val)
			{
				tab2.T.Unused.Add(new byte[tab2.T.RecSize]);
				num3++;
			}
			tab2.T.Slots = tab2.T.Records.Count + tab2.T.Unused.Count;
			string text = tab2.Add(list2, "mentalityid");
			// The note lists at most 12 club ids and mentions the room change only when blank
			// records were added.
			done.Add(string.Format("{0}: {1} rows added ({2}) for clubs {3}{4}", copy.Career, list2.Count, text, string.Join(", ", list3.Take(12)), (list3.Count > 12) ? ", ..." : "") + ((num3 > 0) ? $"; room {tab2.T.Slots - num3} -> {tab2.T.Slots}" : ""));
			result = true;
		}
		if (!result)
		{
			return null;
		}
		// Rebuilds the save and parses it back, refusing the result if the database count changed.
		careerSave.SetDatabases(list);
		byte[] array = careerSave.Build();
		if (new CareerSave(array).Databases().Count != list.Count)
		{
			throw new InvalidDataException("read back: another number of databases");
		}
		return array;
	}

	/// <summary>
	/// For each career save, adds the stored copy rows through Bytes and replaces the file,
	/// reporting per save; a failure in one save is reported and the next one is still tried.
	/// </summary>
	public static void Sync(Action<Level, string> report)
	{
		try
		{
			List<Copy> list = Read();
			if (list == null || list.Count == 0 || !Directory.Exists(SaveLimits.SavesFolder))
			{
				return;
			}
			int num = 0;
			int num2 = 0;
			foreach (string item in SaveLimits.CareerFiles(SaveLimits.SavesFolder))
			{
				string fileName = Path.GetFileName(item);
				string text = fileName;
				try
				{
					byte[] array = File.ReadAllBytes(item);
					DateTime lastWriteTime = File.GetLastWriteTime(item);
					text = new CareerSave(array).Title;
					List<string> list2 = new List<string>();
					byte[] bytes = Bytes(array, list, list2);
					if (bytes == null)
					{
						num2++;
						foreach (string item2 in list2)
						{
							report(Level.Info, "Save \"" + text + "\": " + item2);
						}
						continue;
					}
					num++;
					Directory.CreateDirectory(SaveLimits.BackupFolder);
					// The backup name carries a timestamp and File.Copy is told not to overwrite,
					// so an existing backup is never replaced.
					string text2 = Path.Combine(SaveLimits.BackupFolder, $"{fileName}_tactieken_{DateTime.Now:yyyyMMdd-HHmmss}");
					File.Copy(item, text2, overwrite: false);
					// The new bytes go to a temporary file first, are then copied over the save,
					// and the save's old write time is restored afterwards.
					string text3 = item + ".zendetia-tmp";
					File.WriteAllBytes(text3, bytes);
					File.Copy(text3, item, overwrite: true);
					File.Delete(text3);
					SaveLimits.KeepTime(item, lastWriteTime);
					SaveLimits.FilledCrcChanged(fileName, new CareerSave(array).Crc, new CareerSave(bytes).Crc);
					report(Level.Ok, T.S("Save \"" + text + "\": tactieken aangevuld voor clubs die er bij de start van de carrière geen kregen. Het origineel staat in " + text2 + ".", "Save \"" + text + "\": tactics added for clubs that got none when the career started. The original is in " + text2 + "."));
					foreach (string item3 in list2)
					{
						report(Level.Info, "  " + item3);
					}
				}
				catch (Exception ex)
				{
					report(Level.Info, T.S("Save \"" + text + "\": tactieken niet aangevuld (" + ex.Message + ")", "Save \"" + text + "\": tactics not added (" + ex.Message + ")"));
				}
			}
			// The summary is reported only when at least one save changed.
			if (num > 0)
			{
				report(Level.Info, T.S($"Tactieken in lopende carrières: {num} save(s) aangevuld, {num2} al goed.", $"Tactics in running careers: {num} save(s) completed, {num2} already right."));
			}
		}
		catch (Exception ex2)
		{
			report(Level.Info, T.S("Tactieken in de saves niet nagekeken: " + ex2.Message, "Tactics in the saves not checked: " + ex2.Message));
		}
	}

	/// <summary>
	/// Two modes: "--db-limits-save" adds stored rows to one save and writes it only with --out;
	/// otherwise args[1] and args[2] are the database and meta passed to Raise. Returns 2 when
	/// required arguments are missing.
	/// </summary>
	public static int Cli(string[] args, Action<string> log)
	{
		// Returns the argument after flag n, or null when the flag is absent or comes last.
		string Arg(string n)
		{
			int index = Array.IndexOf(args, n);
			if (index < 0 || index + 1 >= args.Length)
			{
				return null;
			}
			return args[index + 1];
		}
		if (args[0] == "--db-limits-save")
		{
			string save = (args.Length > 1) ? args[1] : null;
			string rowsFile = Arg("--rows");
			if (save == null || rowsFile == null)
			{
				log("--db-limits-save <save> --rows <db_limits.txt> [--out file]");
				return 2;
			}
			List<string> done = new List<string>();
			byte[] bytes = Bytes(File.ReadAllBytes(save), Read(rowsFile), done);
			foreach (string note in done)
			{
				log(note);
			}
			if (bytes == null)
			{
				log("nothing to do");
				return 0;
			}
			if (Arg("--out") != null)
			{
				File.WriteAllBytes(Arg("--out"), bytes);
				log("-> " + Arg("--out"));
			}
			return 0;
		}
		if (args.Length < 3)
		{
			log("--db-limits <fifa_ng_db.db> <fifa_ng_db-meta.xml> [--saves folder] [--out-meta file] [--out-rows file]");
			return 2;
		}
		List<string> list = new List<string>();
		Plan plan = Raise(File.ReadAllBytes(args[1]), File.ReadAllText(args[2], Encoding.UTF8), SaveSlots(Arg("--saves"), list));
		foreach (string item in list)
		{
			log("note: " + item);
		}
		foreach (string line in plan.Lines)
		{
			log(line);
		}
		if (plan.Meta == null)
		{
			log("no table needs more room");
		}
		if (Arg("--out-meta") != null && plan.Meta != null)
		{
			File.WriteAllText(Arg("--out-meta"), plan.Meta, new UTF8Encoding(false));
		}
		foreach (var copy in plan.Copies)
		{
			log($"{copy.Career}: room {copy.Room}, {copy.Rows.Count} {copy.Source} rows for new careers");
		}
		if (Arg("--out-rows") != null)
		{
			// Builds pending and writes it to the named file; because a file is named, Commit
			// leaves pending as it is.
			pending = Make(plan);
			Commit(Arg("--out-rows"));
		}
		return 0;
	}

	/// <summary>
	/// MaxInsert -1 means the tag has no maxinsert attribute.
	/// </summary>
	private sealed class MetaTable
	{
		public string Name;

		public string Short;

		public string Tag;

		public bool CareerMode;

		public int MaxInsert = -1;
	}

	/// <summary>
	/// Result of Raise: Meta is null when nothing was raised, and Lines holds one readable change
	/// per raised table.
	/// </summary>
	internal sealed class Plan
	{
		public string Meta;

		public readonly List<string> Lines = new List<string>();

		public readonly List<(string Career, string Source, int Room, List<string> Names, List<string[]> Rows)> Copies = new List<(string Career, string Source, int Room, List<string> Names, List<string[]> Rows)>();
	}

	/// <summary>
	/// One table entry of the rows file as Read parses it; Names gives the column order of each row
	/// array.
	/// </summary>
	internal sealed class Copy
	{
		public string Career;

		public string Source;

		public int Room;

		public List<string> Names = new List<string>();

		public List<string[]> Rows = new List<string[]>();
	}
}
