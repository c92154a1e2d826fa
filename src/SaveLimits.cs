/*
 * Finds career saves whose competition-table limits differ from those wanted, or that have
 * STAGEADVANCE competitions without a COMPAVGS row, and repairs them. Limits come from a built-in
 * table with optional text overrides, and Mismatched scans the saves folder to build a Candidate
 * per save, working out whether installed mods could fill it or uninstalled ones be stripped from
 * it. Convert rewrites a save in place through ConvertBytes, while Fill and Strip write a new save
 * under a fresh name; each keeps a backup copy of the original. Saves made by Fill and Strip are
 * logged in a tab-separated record keyed by the source save's name and CRC, which Mismatched reads
 * and Convert keeps current. Zstd binds the native compressor at runtime, and Cli inspects one
 * save from the command line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace IxdeTor {

	public static class SaveLimits {

		//read any save's FCE: its limits, what sits in COMPAVGS, and fix COMPAVGS when it lacks a competition the
		//save itself references in STAGEADVANCE. Everything is read back before anything is written, so a bug
		//leaves the original untouched.
		public sealed class Info {
			/// <summary>
			/// Filled by InfoOf: CompAvgs and StageAdvance are the save's own table limits, not row
			/// counts; Competitions counts STAGEADVANCE rows and MissingAvgs lists, in ascending
			/// order, the ids those rows name that have no COMPAVGS row.
			/// </summary>
			public int CompAvgs, StageAdvance;
			public List<int> MissingAvgs = new List<int>();
			public int Competitions;
			/// <summary>
			/// Every built-in marker with the save's own limit, as set by InfoOf; an Info built any
			/// other way leaves it empty.
			/// </summary>
			public Limits Limits = new Limits();
			public override string ToString() {
				// With limits known this prints the three-part form of Limits, e.g. 118/127/1021;
				// otherwise only COMPAVGS/STAGEADVANCE.
				return Limits.Max.Count > 0? Limits.ToString() : CompAvgs + "/" + StageAdvance;
			}
		}

		public sealed class Limits {
			/// <summary>
			/// Keys are table markers and values the row limits; the three properties below throw
			/// KeyNotFoundException if their marker was never set.
			/// </summary>
			public readonly Dictionary<int, int> Max = new Dictionary<int, int>();	//marker → count
			public int CompAvgs { get { return Max[4]; } }
			public int StageAdvance { get { return Max[512]; } }
			public int ScriptFuncs { get { return Max[128]; } }

			/// <summary>
			/// Starts from LegacyMergeLimits.BuiltIn, taking each entry's first item as the marker
			/// and its third as the count.
			/// </summary>
			public static Limits BuiltIn() {
				Limits l = new Limits();
				foreach (var x in LegacyMergeLimits.BuiltIn) l.Max[x.Item1] = x.Item3;
				return l;
			}

			//the built-in table with MARKER=COUNT overrides (marker in hex) from each file that exists
			public static Limits Read(params string[] files) {
				Limits l = BuiltIn();
				// Files are applied in order, so a marker set in a later file wins; files that
				// don't exist are skipped.
				foreach (string f in files)
					if (File.Exists(f))
						foreach (string line in File.ReadAllLines(f)) {
							// Spaces, tabs and '=' all separate, so "200=130" and "200 130" both
							// parse as marker 0x200, i.e. 512 (STAGEADVANCE), with count 130 in
							// decimal.
							string[] p = line.Split(new char[]{' ', '\t', '='}, StringSplitOptions.RemoveEmptyEntries);
							int marker, count;
							// Lines that don't parse, and markers absent from the built-in table,
							// are ignored, so a file can change limits but never add a table.
							if (p.Length >= 2 && int.TryParse(p[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out marker) && int.TryParse(p[1], out count) && l.Max.ContainsKey(marker)) l.Max[marker] = count;
						}
				return l;
			}

			//names of the tables whose limits differ between the two
			public List<string> Differ(Limits other) {
				// Walks Fce.Tables in their order and keeps a table only when both sides have its
				// Id and the counts differ; an Id known to one side only counts as equal.
				return Fce.Tables.Where(s => {int a, b; return Max.TryGetValue(s.Id, out a) && other.Max.TryGetValue(s.Id, out b) && a != b;}).Select(s => s.Name).ToList();
			}
			public override string ToString() {return CompAvgs + "/" + StageAdvance + "/" + ScriptFuncs;}
		}

		/// <summary>
		/// Binds the native Zstandard library at runtime through LoadLibrary and GetProcAddress, so
		/// the DLL can be unpacked from the assembly's resources before it is bound.
		/// </summary>
		internal static class Zstd {
			/// <summary>
			/// Delegates filled by Load; decompress is bound last and doubles as the loaded flag.
			/// </summary>
			static DecompressF decompress;
			static IsErrorF isError;
			static GetErrorNameF errorName;
			static CreateCCtxF createCCtx;
			static FreeCCtxF freeCCtx;
			static SetParameterF setParameter;
			static Compress2F compress2;
			static BoundF bound;

			[StructLayout(LayoutKind.Auto)]
			internal struct Module {
				public IntPtr Handle;
			}

			/// <summary>
			/// nuint mirrors size_t, so these signatures match the native ones on either bitness.
			/// </summary>
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate nuint BoundF(nuint size);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate nuint Compress2F(IntPtr c, byte[] dst, nuint cap, byte[] src, nuint size);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr CreateCCtxF();
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate nuint DecompressF(byte[] dst, nuint cap, IntPtr src, nuint size);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate nuint FreeCCtxF(IntPtr c);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate IntPtr GetErrorNameF(nuint code);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate uint IsErrorF(nuint code);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate nuint SetParameterF(IntPtr c, int param, int value);

			// Through the runtime's loader, which calls LoadLibrary and GetProcAddress on Windows
			// and the platform's own on others (the tests run on Linux).
			static IntPtr LoadLibrary(string f) {return NativeLibrary.TryLoad(f, out IntPtr h) ? h : IntPtr.Zero;}
			static IntPtr GetProcAddress(IntPtr m, string n) {return NativeLibrary.TryGetExport(m, n, out IntPtr p) ? p : IntPtr.Zero;}

			/// <summary>
			/// A failure part-way leaves decompress null, so the next call retries the whole load.
			/// </summary>
			static void Load() {
				if (decompress != null) return;
				Module m;
				string bin = Path.Combine(Backend.AppData, "bin");
				string path = Path.Combine(bin, "libzstd-1.5.6.dll");
				// On first use the DLL embedded as a manifest resource is copied to the app's bin
				// folder; once that file exists it is loaded as it is.
				if (!File.Exists(path)) {
					Directory.CreateDirectory(bin);
					string part = path + ".part";
					using (Stream s = typeof(SaveLimits).Assembly.GetManifestResourceStream("zstd/libzstd.dll"))
					using (FileStream o = File.Create(part)) {
						if (s == null) throw new FileNotFoundException("libzstd.dll is not in the launcher");
						s.CopyTo(o);
					}
					File.Move(part, path, true);
				}
				m.Handle = LoadLibrary(path);
				if (m.Handle == IntPtr.Zero) throw new InvalidOperationException("libzstd could not be loaded");
				isError = Function<IsErrorF>("ZSTD_isError", ref m);
				errorName = Function<GetErrorNameF>("ZSTD_getErrorName", ref m);
				createCCtx = Function<CreateCCtxF>("ZSTD_createCCtx", ref m);
				freeCCtx = Function<FreeCCtxF>("ZSTD_freeCCtx", ref m);
				setParameter = Function<SetParameterF>("ZSTD_CCtx_setParameter", ref m);
				compress2 = Function<Compress2F>("ZSTD_compress2", ref m);
				bound = Function<BoundF>("ZSTD_compressBound", ref m);
				decompress = Function<DecompressF>("ZSTD_decompress", ref m);
			}

			/// <summary>
			/// Zstd reports errors inside the returned size; isError tells them apart and
			/// getErrorName gives the text for the exception.
			/// </summary>
			static void Check(nuint r) {if (isError(r) != 0) throw new InvalidDataException("zstd: " + Marshal.PtrToStringAnsi(errorName(r)));}

			/// <summary>
			/// Decompresses len bytes starting at offset at of src; rawSize must be the exact
			/// decompressed size, as any other result throws.
			/// </summary>
			public static byte[] Decompress(byte[] src, int at, int len, int rawSize) {
				Load();
				byte[] dst = new byte[rawSize];
				// Pinned so the pointer plus offset stays valid for the whole native call.
				GCHandle h = GCHandle.Alloc(src, GCHandleType.Pinned);
				try {
					nuint r = decompress(dst, (nuint)rawSize, h.AddrOfPinnedObject() + at, (nuint)len);
					Check(r);
					if ((long)r != rawSize) throw new InvalidDataException("zstd: size");
				} finally {
					h.Free();
				}
				return dst;
			}

			/// <summary>
			/// Produces a single frame at level 3 with a 2^19-byte window, the content size
			/// recorded and no checksum.
			/// </summary>
			public static byte[] Compress(byte[] src) {
				Load();
				IntPtr c = createCCtx();
				try {
					Check(setParameter(c, 100, 3));		//compressionLevel
					Check(setParameter(c, 101, 19));	//windowLog
					Check(setParameter(c, 200, 1));		//contentSizeFlag
					Check(setParameter(c, 201, 0));		//checksumFlag
					// compressBound is the worst-case output size, so one compress2 call fits; the
					// buffer is trimmed to the real length afterwards.
					byte[] dst = new byte[(long)(ulong)bound((nuint)src.Length)];
					nuint n = compress2(c, dst, (nuint)dst.Length, src, (nuint)src.Length);
					Check(n);
					Array.Resize(ref dst, (int)n);
					return dst;
				} finally {
					freeCCtx(c);
				}
			}

			/// <summary>
			/// Looks up an export by name and wraps it as a delegate of type T; a missing export
			/// throws naming it.
			/// </summary>
			internal static T Function<T>(string n, ref Module m) where T : Delegate {
				IntPtr p = GetProcAddress(m.Handle, n);
				if (p == IntPtr.Zero) throw new InvalidOperationException("libzstd: no " + n);
				return Marshal.GetDelegateForFunctionPointer<T>(p);
			}
		}

		//the built-in limits with the app's compdata_limits files applied
		public static Limits Current() {
			// The test file is read second, so its entries override the main file's.
			return Limits.Read(Path.Combine(Backend.AppData, "compdata_limits.txt"), Path.Combine(Backend.AppData, "compdata_limits_test.txt"));
		}

		public static string SavesFolder {
			// An environment variable, when set, replaces the default folder under local
			// application data.
			get {return Environment.GetEnvironmentVariable("BRINEMEX_SAVES_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EA SPORTS FC 27", "settings");}
		}

		public static string BackupFolder {	//outside the saves folder, so the game's save list never sees them
			get {return Path.Combine(Backend.AppData, "save_backups");}
		}

		//manager and player career saves, without our own temporary files
		public static IEnumerable<string> CareerFiles(string folder) {return Directory.GetFiles(folder, "CmMgrC*").Concat(Directory.GetFiles(folder, "CmPlr*")).Where(p => !p.EndsWith(".zendetia-tmp", StringComparison.OrdinalIgnoreCase));}

		//whatever letters the save's own name starts with (CmPlr saves give a continuation the same letters), default CmMgrC
		internal static string KindPrefix(string name) {return name != null && name.StartsWith("CmPlr", StringComparison.OrdinalIgnoreCase)? "CmPlr" : "CmMgrC";}
		/// <summary>
		/// Tab-separated record of new saves made from old ones: old name, old CRC as 8 hex digits,
		/// new file name, new title, time.
		/// </summary>
		static string FilledPath {get {return Path.Combine(Backend.AppData, "save_filled.tsv");}}

		internal static Info InfoOf(Fce fce) {
			// Competition ids are the first column of each STAGEADVANCE row; COMPAVGS ids go into
			// a set so each lookup is constant time.
			var comps = fce.Rows("STAGEADVANCE").Select(r => (int)Fce.L(r[0])).ToList();
			var avgs = new HashSet<int>(fce.Rows("COMPAVGS").Select(r => (int)Fce.L(r[0])));
			var info = new Info {CompAvgs = fce.Limit("COMPAVGS"), StageAdvance = fce.Limit("STAGEADVANCE"), Competitions = comps.Count, MissingAvgs = comps.Where(i => !avgs.Contains(i)).OrderBy(x => x).ToList()};
			//every built-in limit as the save has it
			foreach (var lim in LegacyMergeLimits.BuiltIn) info.Limits.Max[lim.Item1] = fce.Limit(lim.Item2);
			return info;
		}

		//Career saves whose limits differ from what is wanted or that lack COMPAVGS records, newest first, each with what
		//filling in installed mods or stripping uninstalled ones could do for it
		internal static List<Candidate> Mismatched(Limits want, Action<Level, string> report, Func<List<SaveAddLeague.Mod>> leagueMods = null, Func<List<SaveAddLeague.Mod>> leagueModsOff = null) {
			// Each career file is read, parsed and compared on its own; a failure on one is
			// reported at Info and the scan goes on, while a failure listing the folder ends with
			// a Warn and what was found so far.
			var found = new List<Candidate>();
			// Today's competition ids and codes; either may be null, in which case the comparison
			// below falls back to ids or becomes unknown.
			List<int> todayIds = LegacyMergeLimits.Ids();
			List<string> todayCodes = LegacyMergeLimits.Codes();
			// Installed and uninstalled mods and the metadata are fetched lazily, at most once per
			// scan, and only when some save needs them.
			List<SaveAddLeague.Mod> installed = null, uninstalled = null;
			Dictionary<string, EaMetaTable> meta = null;
			// Read once up front; used to skip saves already turned into a new save.
			var filled = Filled();
			try {
				if (!Directory.Exists(SavesFolder)) return found;
				foreach (string file in CareerFiles(SavesFolder)) {
					string name = Path.GetFileName(file);
					try {
						byte[] data = File.ReadAllBytes(file);
						CareerSave save = new CareerSave(data);
						Fce fce = save.Fce();
						Info info = InfoOf(fce);
						// A save with the wanted limits and a COMPAVGS row for each competition is
						// not a candidate.
						if (info.Limits.Differ(want).Count == 0 && info.MissingAvgs.Count == 0) continue;
						HashSet<int> own = SaveAddLeague.OwnObjects(fce);
						var objects = fce.Objects();
						// Only competitions whose objects the save owns count as played; each id
						// becomes its object's code, or "?" when unknown.
						List<int> played = fce.Rows("STAGEADVANCE").Select(r => (int)Fce.L(r[0])).Where(own.Contains).ToList();
						List<string> codes = played.Select(i => objects.TryGetValue(i, out var o)? o.Item3 : "?").ToList();
						// With codes, equal means the same number of codes and the same set;
						// without codes the ids must match in order; with no ids at all it is
						// unknown.
						bool? same = todayIds != null? (todayCodes != null? codes.Count == todayCodes.Count && new HashSet<string>(codes).SetEquals(todayCodes) : played.SequenceEqual(todayIds)) : (bool?)null;
						// Fits needs an exact match and a competition count within both wanted
						// limits; Extra and Missing are only filled when today's codes are known.
						Candidate c = new Candidate {Path = file, Name = name, Title = save.Title, Saved = File.GetLastWriteTime(file), Info = info, SameCompetitions = same,
							Fits = same.GetValueOrDefault() && info.Competitions <= want.CompAvgs && info.Competitions <= want.StageAdvance,
							Team = SaveCrests.TeamOf(fce), Summary = SaveSummary.Of(save, fce),
							Extra = todayCodes?.Count > 0? codes.Except(todayCodes).Distinct().ToList() : null,
							Missing = todayCodes?.Count > 0? todayCodes.Except(codes).Distinct().ToList() : null};
						// Filling or stripping is only looked at for saves that play a different
						// set, and only when a mod source was given.
						if (same == false && (leagueMods != null || leagueModsOff != null)) {
							//already filled or stripped into a new save that is still there
							if (filled.Any(f => f.Item1 == name && f.Item2 == save.Crc && File.Exists(Path.Combine(SavesFolder, f.Item3)))) continue;
							try {
								if (installed == null) installed = (leagueMods != null? leagueMods() : null) ?? new List<SaveAddLeague.Mod>();
								var have = new HashSet<string>(fce.Paths().Values);
								// For each installed mod, the competitions it would bring that the
								// save's paths don't already have; mods bringing none drop out.
								var adding = installed.Select(m => (Mod: m, Codes: SaveAddLeague.NewCompetitions(m, have))).Where(x => x.Codes.Count > 0).ToList();
								//mods with the most database files first; one that brings nothing new after those is left out
								var brought = new HashSet<string>();
								// Example: one mod brings C and D, another only C; if the first
								// has more database files it keeps C and D, and the second, adding
								// nothing new, is dropped.
								adding = adding.OrderByDescending(x => x.Mod.Files.Keys.Count(k => k.StartsWith("brinemex_patch/db/", StringComparison.OrdinalIgnoreCase)))
									.Where(x => {bool more = x.Codes.Any(k => !brought.Contains(k)); brought.UnionWith(x.Codes); return more;}).ToList();
								var withAdded = new HashSet<string>(codes.Concat(adding.SelectMany(x => x.Codes)));
								// The result must be a subset of today's codes with no overlap:
								// save A,B plus brought C,D gives 4 = 2 + 2, so the save is
								// fillable; without codes only the counts must add up to today's
								// ids.
								if (adding.Count > 0 && (todayCodes != null? withAdded.IsSubsetOf(todayCodes) && withAdded.Count == codes.Count + brought.Count : played.Count + brought.Count == todayIds.Count)) {
									c.AddMods = adding.Select(x => x.Mod).ToList();
									c.Adds = c.AddMods.Select(m => SaveAddLeague.LeagueName(m)).ToArray();
									// Today's competitions still missing after the fill become
									// Lacks; when none are missing Lacks stays null.
									string[] lacks = todayCodes?.Where(x => !withAdded.Contains(x)).ToArray();
									if (lacks != null && lacks.Length > 0) c.Lacks = lacks;
								}
								// Stripping is only tried when filling is not possible.
								if (c.Adds == null && leagueModsOff != null) {
									if (uninstalled == null) uninstalled = leagueModsOff() ?? new List<SaveAddLeague.Mod>();
									// A removable mod's competitions must all be in the save and
									// none in today's set.
									var removing = uninstalled.Select(m => (Mod: m, Codes: SaveAddLeague.CompetitionsOf(m)))
										.Where(x => x.Codes.Count > 0 && x.Codes.All(codes.Contains) && (todayCodes == null || !x.Codes.Any(todayCodes.Contains))).ToList();
									var covered = new HashSet<string>();
									removing = removing.OrderByDescending(x => x.Mod.Files.Keys.Count(k => k.StartsWith("brinemex_patch/db/", StringComparison.OrdinalIgnoreCase)))
										.Where(x => {bool more = x.Codes.Any(k => !covered.Contains(k)); covered.UnionWith(x.Codes); return more;}).ToList();
									// After taking out the covered codes, the rest must be a
									// duplicate-free subset of today's; e.g. codes A,B,X with X
									// covered leaves 2 = 3 - 1.
									var left = new HashSet<string>(codes.Except(covered));
									if (removing.Count > 0 && (todayCodes != null? left.IsSubsetOf(todayCodes) && left.Count == codes.Count - covered.Count : played.Count - covered.Count == todayIds.Count)) {
										c.RemoveMods = removing.Select(x => x.Mod).ToList();
										c.Removes = c.RemoveMods.Select(m => SaveAddLeague.LeagueName(m)).ToArray();
										try {
											if (meta == null) meta = SaveAddLeague.BuiltInMeta();
											// A trial removal with no title whose result is
											// discarded; it is run to learn whether the removal
											// would be refused, and a refusal's reason becomes
											// RemoveRefused.
											SaveAddLeague.Remove(data, c.RemoveMods, meta, want, null, false, new List<string>());
										} catch (SaveAddLeague.Refused refused) {
											c.RemoveRefused = RefusedText(refused, c.Removes[0]);
										}
									}
								}
							} catch (Exception ex) {
								// Any other error here only costs the fill and strip options; the
								// candidate is still listed.
								report(Level.Info, T.S("Carrièresave " + name + ": niet te zien of hij aangevuld kan worden (" + ex.Message + ")", "Career save " + name + ": cannot tell whether it can be completed (" + ex.Message + ")"));
							}
						}
						// Even when no mod helps, a save that only lacks some of today's
						// competitions may become loadable by an in-place conversion.
						if (same == false && todayCodes != null) {
							var mine = new HashSet<string>(codes);
							// mine.Count == codes.Count rules out duplicate codes.
							c.OnlyLacks = mine.Count == codes.Count && mine.IsSubsetOf(todayCodes) && info.Competitions <= want.CompAvgs && info.Competitions <= want.StageAdvance;
							if (c.OnlyLacks && !c.CanFill && c.Removes == null) {
								try {
									// A trial conversion in memory; only if its read-back matches
									// the wanted limits is the save marked as fitting, and any
									// error just leaves it as it was.
									Info after = InfoOf(new CareerSave(ConvertBytes(data, want)).Fce());
									if (after.Limits.Differ(want).Count == 0 && after.MissingAvgs.Count == 0) {
										c.Lacks = todayCodes.Where(x => !mine.Contains(x)).ToArray();
										c.Fits = true;
									}
								} catch (Exception) {}
							}
						}
						found.Add(c);
					} catch (Exception ex) {
						report(Level.Info, T.S("Carrièresave " + name + " niet nagekeken: " + ex.Message, "Career save " + name + " not checked: " + ex.Message));
					}
				}
			} catch (Exception ex) {
				report(Level.Warn, T.S("Carrièresaves niet nagekeken: " + ex.Message, "Career saves not checked: " + ex.Message));
			}
			// Newest save first by file time.
			return found.OrderByDescending(c => c.Saved).ToList();
		}

		//A save whose limits differ from what the app ships now, or that lacks COMPAVGS records
		public sealed class Candidate {
			public string Path, Name, Title;
			public DateTime Saved;
			public Info Info;
			/// <summary>
			/// Set by Mismatched: the exact same competitions within the limits, or an in-place
			/// conversion that reads back matching.
			/// </summary>
			public bool Fits;
			public string[] Lacks;			//today's competitions the save does not play; null when none
			internal bool OnlyLacks;		//the save plays only today's competitions, within the limits
			public bool? SameCompetitions;	//true when the save plays exactly today's competitions, false when not, null when unknown
			public List<string> Extra, Missing;	//competitions the save plays beyond / lacks of today's
			internal SaveSummary Summary;			//from the same load
			internal System.Windows.Media.Imaging.BitmapSource Crest;
			public string[] Adds, Removes;		//leagues of installed mods this save can be completed with / of uninstalled mods it plays
			public string RemoveRefused;		//why the leagues cannot be taken out; null when they can
			internal List<SaveAddLeague.Mod> AddMods, RemoveMods;
			public bool CanFill {get {return Adds != null && Adds.Length > 0;}}
			/// <summary>
			/// Stripping also requires that the trial removal was not refused.
			/// </summary>
			public bool CanStrip {get {return Removes != null && Removes.Length > 0 && RemoveRefused == null;}}
			//the title of the new save after filling or stripping; null when neither is possible
			public string NewTitle {
				// Fill wins over strip; each title is made from the first league of its list.
				get {return CanFill? SaveAddLeague.NewTitle(Title, Adds[0]) : CanStrip? SaveAddLeague.RemovedTitle(Title, Removes[0]) : null;}
			}
			//the save's own team; -1 when unknown
			public long Team = -1;
		}

		//Adjust each save, backing up the original, and say what happened; rethrows nothing
		public static void Convert(IEnumerable<Candidate> chosen, Limits want, Action<Level, string> report) {
			// Per save: read, back up, convert in memory, read back, then replace; an error at any
			// step is reported as a Warn and the next save is tried.
			foreach (Candidate c in chosen)
				try {
					byte[] before = File.ReadAllBytes(c.Path);
					// Captured before writing so KeepTime can put it back.
					DateTime saved = File.GetLastWriteTime(c.Path);
					Info was = InfoOf(new CareerSave(before).Fce());
					Directory.CreateDirectory(BackupFolder);
					// Backup name: save name, old COMPAVGS and STAGEADVANCE limits and a
					// yyyyMMdd-HHmmss time; Copy with overwrite false throws if that name exists,
					// which stops this save before anything is written.
					string backup = Path.Combine(BackupFolder, c.Name + "_" + was.CompAvgs + "_" + was.StageAdvance + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
					File.Copy(c.Path, backup, false);
					byte[] after = ConvertBytes(before, want);
					Info now = InfoOf(new CareerSave(after).Fce());
					if (now.Limits.Differ(want).Count > 0 || now.MissingAvgs.Count > 0)	//read the new bytes back before writing them
						throw new InvalidDataException("read back " + now);
					// The new bytes go to a temporary file first and are then copied over the
					// original; CareerFiles skips this suffix.
					string tmp = c.Path + ".zendetia-tmp";
					File.WriteAllBytes(tmp, after);
					File.Copy(tmp, c.Path, true);
					File.Delete(tmp);
					KeepTime(c.Path, saved);
					//the record of saves made from this one keeps pointing at it
					FilledCrcChanged(c.Name, new CareerSave(before).Crc, new CareerSave(after).Crc);
					report(Level.Ok, T.S("Save \"" + c.Title + "\" aangepast aan de competitielimieten van nu (" + was + " → " + want + ")" +
						(was.MissingAvgs.Count > 0? ", " + was.MissingAvgs.Count + " ontbrekende competitie(s) erbij" : "") + ". Het origineel staat in " + backup + ".",
						"Save \"" + c.Title + "\" adjusted to today's competition limits (" + was + " → " + want + "). The original is in " + backup + "."));
				} catch (Exception ex) {
					report(Level.Warn, T.S("Save \"" + c.Title + "\" niet aangepast: " + ex.Message, "Save \"" + c.Title + "\" not adjusted: " + ex.Message));
				}
		}

		/// <summary>
		/// Two steps: add COMPAVGS rows for competitions that lack one, then bring every table's
		/// limit to the wanted one with FitLimits, and rebuild the fcem section and the save.
		/// </summary>
		internal static byte[] ConvertBytes(byte[] data, Limits want) {
			CareerSave s = new CareerSave(data);
			Fce fce = s.Fce();
			var have = new HashSet<int>(fce.Rows("COMPAVGS").Select(r => (int)Fce.L(r[0])));
			// Missing means STAGEADVANCE ids without a COMPAVGS row, as in InfoOf.
			List<int> missing = fce.Rows("STAGEADVANCE").Select(r => (int)Fce.L(r[0])).Where(i => !have.Contains(i)).ToList();
			if (missing.Count > 0) {
				//new rows for the missing competitions, the used rows kept sorted by id and the table's size unchanged
				List<byte[]> t = fce.T["COMPAVGS"];
				// Each new row holds the id, five zero bytes and 255; rows are ordered by the
				// 16-bit little-endian value in bytes 1 and 2.
				List<byte[]> rows = fce.Used("COMPAVGS").Select(i => t[i]).Concat(missing.Select(m => fce.Pack("COMPAVGS", (long)m, new byte[5], 255L))).OrderBy(r => r[1] | r[2] << 8).ToList();
				while (rows.Count < t.Count) rows.Add(fce.Empty("COMPAVGS"));
				// Empty rows pad the list up to the old row count before it replaces the table.
				fce.T["COMPAVGS"] = rows;
			}
			//bring the tables' limits to what is wanted
			try {SaveAddLeague.FitLimits(fce, want, null);}
			catch (Exception ex) when (!(ex is InvalidDataException)) {throw new InvalidDataException(ex.Message);}
			// Only the fcem section is replaced before the save is rebuilt.
			s.Sections["fcem"] = fce.Build();
			return s.Build(null);
		}

		//a rewritten save keeps its entries in the record of filled saves
		internal static void FilledCrcChanged(string name, uint oldCrc, uint newCrc) {
			// Nothing to do when the CRC didn't change or there is no record; any IO error is
			// swallowed, since the save itself is already written.
			try {
				if (oldCrc == newCrc || !File.Exists(FilledPath)) return;
				string o = oldCrc.ToString("X8"), n = newCrc.ToString("X8");
				string[] lines = File.ReadAllLines(FilledPath, Encoding.UTF8);
				bool changed = false;
				for (int i = 0; i < lines.Length; i++) {
					string[] p = lines[i].Split('\t');
					// Matches the name exactly and the old CRC ignoring case; every matching line
					// is updated and the rest kept as written.
					if (p.Length >= 2 && p[0] == name && string.Equals(p[1], o, StringComparison.OrdinalIgnoreCase)) {p[1] = n; lines[i] = string.Join("\t", p); changed = true;}
				}
				// Rewritten only when something changed, as UTF-8 without a BOM, like the appends
				// in Fill and Strip.
				if (changed) File.WriteAllLines(FilledPath, lines, new UTF8Encoding(false));
			} catch (Exception) {}
		}

		//put a rewritten save's modification time back, so the game's load list keeps its order
		internal static void KeepTime(string path, DateTime saved) {
			// Failures are ignored; the save is already written.
			try {File.SetLastWriteTime(path, saved);} catch (Exception) {}
		}

		//what a refusal means, in words a coach who clicked the button can act on
		static string RefusedText(SaveAddLeague.Refused ex, string league) {
			// Unknown reasons fall back to the exception's own message.
			switch (ex.Why) {
				case SaveAddLeague.Why.OwnCompetition: return T.S("je speelt in deze carrière zelf in de " + league, "your own club plays in the " + league + " in this career");
				case SaveAddLeague.Why.Playing: return T.S("er staan wedstrijden van de " + league + " in het programma van deze carrière", "this career's fixtures have matches of the " + league);
				case SaveAddLeague.Why.ClubsMoved: return T.S("er zijn in deze carrière clubs gepromoveerd of gedegradeerd tussen de " + league + " en een andere competitie", "clubs have gone up or down between the " + league + " and another league in this career");
				case SaveAddLeague.Why.InOtherCompetition: return T.S("de clubs van de " + league + " spelen in deze carrière ook in een andere competitie (de beker)", "the " + league + "'s clubs play in another competition of this career too (the cup)");
				default: return ex.Message;
			}
		}

		/// <summary>
		/// Lines with fewer than four fields or an unparseable hex CRC are skipped; an unreadable
		/// file gives an empty list.
		/// </summary>
		static List<(string, uint, string, string)> Filled() {
			var l = new List<(string, uint, string, string)>();
			try {
				if (File.Exists(FilledPath))
					foreach (string line in File.ReadAllLines(FilledPath, Encoding.UTF8)) {
						string[] p = line.Split('\t');
						uint crc;
						if (p.Length >= 4 && uint.TryParse(p[1], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out crc))
							l.Add((p[0], crc, p[2], p[3]));
					}
			} catch (Exception) {}
			return l;
		}

		//Save under a new name what the installed mods add, keeping the original and a backup; says what happened and rethrows nothing.
		//The new file gets the old one's time, so the game's load list keeps its order.
		internal static void Fill(IEnumerable<Candidate> chosen, Limits want, Func<string, string, bool> optionOn, Action<Level, string> report) {
			// Metadata is built once, on the first save that can be filled.
			Dictionary<string, EaMetaTable> meta = null;
			// Only candidates with leagues to add are handled; each is done and reported on its
			// own.
			foreach (Candidate c in chosen.Where(x => x.CanFill)) {
				string what = string.Join(", ", c.Adds);
				var season = new List<string>();
				try {
					if (meta == null) meta = SaveAddLeague.BuiltInMeta();
					byte[] before = File.ReadAllBytes(c.Path);
					// The merge runs in memory before any file is touched, so a failure leaves no
					// backup and no new file.
					SaveAddLeague.Outcome o = SaveAddLeague.Run(before, c.AddMods, optionOn, meta, want, c.NewTitle, true, season, true);
					Directory.CreateDirectory(BackupFolder);
					// The backup is named from the limits the save had when scanned, not re-read
					// here.
					string backup = Path.Combine(BackupFolder, c.Name + "_" + c.Info.CompAvgs + "_" + c.Info.StageAdvance + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
					File.Copy(c.Path, backup, false);
					string newName, path;
					DateTime stamp = DateTime.Now;
					// New file name: the save's kind prefix plus the current time to the
					// millisecond (17 digits), moved on by 1 ms until no file has that name.
					do {newName = KindPrefix(c.Name) + stamp.ToString("yyyyMMddHHmmssfff"); path = Path.Combine(SavesFolder, newName); stamp = stamp.AddMilliseconds(1);}
					while (File.Exists(path));
					string tmp = path + ".zendetia-tmp";
					File.WriteAllBytes(tmp, o.Save);
					// Moved from the temporary name, so the final name only appears once all bytes
					// are written.
					File.Move(tmp, path);
					KeepTime(path, File.GetLastWriteTime(c.Path));
					try {File.AppendAllText(FilledPath, c.Name + "\t" + new CareerSave(before).Crc.ToString("X8") + "\t" + newName + "\t" + o.Title + "\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\n", new UTF8Encoding(false));} catch (Exception) {}	//the record; the save itself is done
					report(Level.Ok, T.S("Save \"" + c.Title + "\" aangevuld met " + what + " als NIEUWE save: laad in het spel \"" + o.Title + "\". De oude save \"" + c.Title + "\" blijft staan en laadt alleen zonder " + what + " (kopie in " + backup + ").", "Save \"" + c.Title + "\" completed with " + what + " as a NEW save: load \"" + o.Title + "\" in the game. The old save \"" + c.Title + "\" stays and only loads without " + what + " (copy in " + backup + ")."));
					// The second line details what was added and which limits were left as they
					// were.
					report(Level.Info, T.S("  erbij: " + string.Join(", ", o.Added) + " (" + o.Clubs + " clubs, " + o.Players + " spelers), limieten " + o.Limits + (o.NotDone.Count > 0? "; niet veranderd omdat de carrière ze al speelt: " + string.Join(", ", o.NotDone) : ""),
						"  added: " + string.Join(", ", o.Added) + " (" + o.Clubs + " clubs, " + o.Players + " players), limits " + o.Limits + (o.NotDone.Count > 0? "; not changed because the career is playing them: " + string.Join(", ", o.NotDone) : "")));
				} catch (Exception ex) {
					report(Level.Warn, T.S("Save \"" + c.Title + "\" niet aangevuld met " + what + ": " + ex.Message, "Save \"" + c.Title + "\" not completed with " + what + ": " + ex.Message));
					// A save that only lacks today's competitions still gets the in-place
					// conversion as a fallback.
					if (c.OnlyLacks) Convert(new[] {c}, want, report);
				}
			}
		}

		//Save under a new name without the competitions of mods that are no longer installed, keeping the original and a backup;
		//says what happened and rethrows nothing.
		internal static void Strip(IEnumerable<Candidate> chosen, Limits want, Action<Level, string> report) {
			Dictionary<string, EaMetaTable> meta = null;
			// Same steps as Fill with a removal instead of a merge; unlike Fill, the new file
			// keeps its own write time.
			foreach (Candidate c in chosen.Where(x => x.CanStrip)) {
				string what = string.Join(", ", c.Removes);
				var season = new List<string>();
				try {
					if (meta == null) meta = SaveAddLeague.BuiltInMeta();
					byte[] before = File.ReadAllBytes(c.Path);
					// Runs the removal in memory first; a refusal or error throws before any
					// backup or new file is made.
					SaveAddLeague.Removal o = SaveAddLeague.Remove(before, c.RemoveMods, meta, want, c.NewTitle, true, season);
					Directory.CreateDirectory(BackupFolder);
					string backup = Path.Combine(BackupFolder, c.Name + "_" + c.Info.CompAvgs + "_" + c.Info.StageAdvance + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
					File.Copy(c.Path, backup, false);
					string newName, path;
					DateTime stamp = DateTime.Now;
					do {newName = KindPrefix(c.Name) + stamp.ToString("yyyyMMddHHmmssfff"); path = Path.Combine(SavesFolder, newName); stamp = stamp.AddMilliseconds(1);}
					while (File.Exists(path));
					string tmp = path + ".zendetia-tmp";
					File.WriteAllBytes(tmp, o.Save);
					File.Move(tmp, path);
					try {File.AppendAllText(FilledPath, c.Name + "\t" + new CareerSave(before).Crc.ToString("X8") + "\t" + newName + "\t" + o.Title + "\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\n", new UTF8Encoding(false));} catch (Exception) {}	//the record; the save itself is done
					report(Level.Ok, T.S("Save \"" + c.Title + "\": " + what + " eruit gehaald als NIEUWE save: laad in het spel \"" + o.Title + "\". De oude save \"" + c.Title + "\" blijft staan en laadt alleen met " + what + " aan (kopie in " + backup + ").", "Save \"" + c.Title + "\": " + what + " taken out as a NEW save: load \"" + o.Title + "\" in the game. The old save \"" + c.Title + "\" stays and only loads with " + what + " on (copy in " + backup + ")."));
					// Elsewhere counts players of the removed leagues now at other clubs, who
					// stay; Newcomers counts players who joined these clubs and leave with them.
					report(Level.Info, T.S("  eruit: " + string.Join(", ", o.Removed) + " (" + o.Clubs + " clubs, " + o.Players + " spelers), limieten " + o.Limits + (o.Elsewhere > 0? "; " + o.Elsewhere + " spelers van " + what + " spelen nu elders en blijven, zonder de mod zonder naam" : "") + (o.Newcomers > 0? "; " + o.Newcomers + " spelers die tijdens de carrière bij deze clubs kwamen gaan mee weg" : ""),
						"  out: " + string.Join(", ", o.Removed) + " (" + o.Clubs + " clubs, " + o.Players + " players), limits " + o.Limits + (o.Elsewhere > 0? "; " + o.Elsewhere + " players of " + what + " play elsewhere now and stay, without the mod without a name" : "") + (o.Newcomers > 0? "; " + o.Newcomers + " players who came to these clubs during the career go with them" : "")));
				} catch (Exception ex) {
					report(Level.Warn, T.S("Save \"" + c.Title + "\": " + what + " niet eruit gehaald: " + ex.Message, "Save \"" + c.Title + "\": " + what + " not taken out: " + ex.Message));
				}
			}
		}

		//command line: show a save's limits and whether it writes back unchanged; --to COMPAVGS,STAGEADVANCE[,script functions]
		//and --limits with a compdata_limits.txt-style file give the limits to convert to
		public static int Cli(string[] args, Action<string> log) {
			// Exit code 2 with the usage line when the save path is missing or not a file;
			// otherwise 0.
			string path = args.Length > 1 ? args[1] : null;
			if (path == null || !File.Exists(path)) {log("--save-limits <save> [--to 118,127[,1021]] [--limits compdata_limits.txt] [--out file]"); return 2;}
			byte[] data = File.ReadAllBytes(path);
			CareerSave s = new CareerSave(data);
			Fce fce = s.Fce();
			Info info = InfoOf(fce);
			// First line: the save's two limits, its competition count and any ids lacking
			// COMPAVGS rows; second: every built-in limit, marking those that differ from the
			// built-in value.
			log(Path.GetFileName(path) + " \"" + s.Title + "\": COMPAVGS " + info.CompAvgs + ", STAGEADVANCE " + info.StageAdvance + ", " + info.Competitions + " competitions" + (info.MissingAvgs.Count > 0? ", COMPAVGS lacks " + string.Join(", ", info.MissingAvgs) : ""));
			log("  " + string.Join(", ", LegacyMergeLimits.BuiltIn.Select(x => x.Item2 + " " + info.Limits.Max[x.Item1] + (info.Limits.Max[x.Item1] != x.Item3 ? " (built in " + x.Item3 + ")" : ""))));
			bool roundTrip = true;	//every table's chain of deleted records as expected
			// ChainOk is checked for every table of every database.
			foreach (SquadDb db in s.Databases())
				roundTrip &= db.Tables.All(t => t.ChainOk());
			// A fresh parse with its databases set back and fcem rebuilt must reproduce the
			// original bytes for the save to count as identical.
			CareerSave r = new CareerSave(data);
			r.SetDatabases(r.Databases());
			r.Sections["fcem"] = fce.Build();
			log("  written back: " + (CareerSave.Same(r.Build(null), data) ? "identical" : "DIFFERENT") + (roundTrip ? "" : "; a table's deleted records are not as expected"));
			int to = Array.IndexOf(args, "--to");
			int limitsFrom = Array.IndexOf(args, "--limits");
			// Without a usable --to or --limits value nothing is converted.
			if (to < 0 || to + 1 >= args.Length) {
				if (limitsFrom < 0 || limitsFrom + 1 >= args.Length) return 0;
			}
			// The target starts from the save's own limits, so unlisted tables stay as they are.
			Limits want = info.Limits;
			// From the --limits file only entries that differ from the built-in value are taken,
			// since Read fills every other marker with the built-in value.
			if (limitsFrom >= 0 && limitsFrom + 1 < args.Length) foreach (KeyValuePair<int, int> kv in Limits.Read(args[limitsFrom + 1]).Max.Where(kv => kv.Value != LegacyMergeLimits.BuiltIn.First(b => b.Item1 == kv.Key).Item3)) want.Max[kv.Key] = kv.Value;
			if (to >= 0 && to + 1 < args.Length) {
				// Example: --to 118,127 sets marker 4 to 118 and 512 to 127; a third value sets
				// 128. Each value must be a whole number or int.Parse throws.
				int[] l = args[to + 1].Split(',').Select(int.Parse).ToArray();		//COMPAVGS, STAGEADVANCE[, ScriptDB functions]
				want.Max[4] = l[0];
				want.Max[512] = l[1];
				if (l.Length > 2) want.Max[128] = l[2];
			}
			int outAt = Array.IndexOf(args, "--out");
			// Without --out the result goes next to the save with .converted appended.
			string outPath = outAt >= 0 && outAt + 1 < args.Length ? args[outAt + 1] : path + ".converted";
			File.WriteAllBytes(outPath, ConvertBytes(data, want));
			// The written file is parsed again and its limits logged.
			log("written " + outPath + ": " + InfoOf(new CareerSave(File.ReadAllBytes(outPath)).Fce()));
			return 0;
		}

		/// <summary>
		/// Filled on first use.
		/// </summary>
		static uint[] crcTable;
		/// <summary>
		/// Reflected table-driven CRC-32 over len bytes starting at at; the 256-entry table is
		/// built on the first call.
		/// </summary>
		internal static uint Crc32(byte[] d, int at, int len) {
			if (crcTable == null) {
				var t = new uint[256];
				for (uint i = 0; i < 256; i++) {
					uint c = i;
					for (int j = 0; j < 8; j++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
					t[i] = c;
				}
				crcTable = t;
			}
			// Starts at all ones and is inverted at the end, as CRC-32 requires.
			uint crc = 0xFFFFFFFFu;
			for (int i = at; i < at + len; i++) crc = crcTable[(crc ^ d[i]) & 0xFF] ^ (crc >> 8);
			return crc ^ 0xFFFFFFFFu;
		}
	}
}
