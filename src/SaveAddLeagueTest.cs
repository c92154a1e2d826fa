/*
 * Runs two command-line self-tests on career saves: one adds a league's competitions, the other
 * takes them back out, and each checks the result section by section and record by record against
 * the input. Both parse the same flags, read each mod through SaveAddLeague.ReadAny, and then walk
 * the saves one by one, each inside its own try so that one bad save does not stop the rest. The
 * helpers Kept, RowsKept, RecordsStay and SameRecords compare engine rows and database records,
 * and Compare sets a finished save beside one from the expect folder. Every check prints one line
 * and adds to a local failure count that decides the exit code.
 */
namespace IxdeTor
{
    /// <summary>
    /// Tests for --test-save-add-league and --test-save-remove-league.
    ///
    ///   --test-save-add-league --mod &lt;mod&gt; [--game &lt;folder&gt;]
    ///       [--option &lt;id&gt;]... [--expect &lt;folder of expected outcomes&gt;] &lt;save&gt;...
    /// </summary>
    internal static class SaveAddLeagueTest
    {
        // The sections a run may change. Everything else must come out byte for
        // byte as it went in.
        static readonly string[] MayChange = { "dbsg", "fcem", "jbom", "pvlm", "plcm", "plgm", "audd" };

        /// <summary>
        /// Add a league to every given save, and say what went wrong, byte for byte:
        /// the save must read back unchanged, the new competitions must be in it, the
        /// limits must have grown exactly as the competitions, and nothing else must
        /// have moved. Limits converted and back, and the engine is where it started.
        /// </summary>
        public static int Run(string[] args, System.Action<string> say)
        {
            // Collects the value after every occurrence of a flag. For example, with args
            // {"--test-save-add-league", "--mod", "a", "s1", "--mod", "b"}, indices 1 and 4 match
            // and the result is ["a", "b"]. The range stops one short of the end, so a flag in the
            // last position yields no value.
            System.Func<string, System.Collections.Generic.List<string>> multi = (name) =>
                System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, args.Length - 1), (i) => args[i] == name), (i) => args[i + 1]));
            // --mod and --option may come before or after the saves.
            string[] swallow = { "--mod", "--option", "--game", "--expect" };
            var saves = new System.Collections.Generic.List<string>();
            // Starts at 1 because args[0] is the test switch itself. Every argument that is
            // neither a known flag nor the value right after one is taken as a save path, so in
            // the example above the only save is "s1".
            for (int i = 1; i < args.Length; i++)
            {
                // Skips the flag and also the value that follows it.
                if (new System.Collections.Generic.List<string>(swallow).Contains(args[i])) { i++; continue; }
                saves.Add(args[i]);
            }
            var mods = multi("--mod");
            // Without at least one save and one mod there is nothing to test, so the usage line is
            // printed and exit code 2 sets this apart from a test failure (1).
            if (saves.Count == 0 || mods.Count == 0)
            {
                say("--test-save-add-league --mod <mod.fifamod | folder> [--option promotie] [--game <folder>] [--expect <folder>] <save>...");
                return 2;
            }

            string game = System.Linq.Enumerable.FirstOrDefault(multi("--game"));
            // A game folder is detected only when --game was not given and at least one mod path
            // is an existing file. When every mod is a folder, game stays null and goes to ReadAny
            // as null.
            if (game == null && System.Linq.Enumerable.Any(mods, System.IO.File.Exists)) game = Env.Detect(Settings.Load(), null)?.GameDir;

            // A mod that yields no competitions throws here, before the per-save loop and outside
            // its try, so the exception leaves Run and no save is tested.
            var toAdd = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(mods, (p) =>
                SaveAddLeague.ReadAny(p, game) ?? throw new System.IO.InvalidDataException(p + ": no competitions")));
            // Option ids are matched case-insensitively, so "--option Promotie" turns on the same
            // option as "promotie".
            var options = new System.Collections.Generic.HashSet<string>(multi("--option"), System.StringComparer.OrdinalIgnoreCase);
            string expected = System.Linq.Enumerable.FirstOrDefault(multi("--expect"));
            var meta = SaveAddLeague.BuiltInMeta();

            // bad counts failed checks across all saves. The check closure prints "ok" or "FOUT"
            // and increments bad only on failure, so check(true, ...) serves as a plain report
            // line.
            int bad = 0;
            System.Action<bool, string> check = (ok, what) => { say((ok ? "ok    " : "FOUT  ") + what); if (!ok) bad++; };

            foreach (string path in saves)
            {
                say("== " + path);
                try
                {
                    // untouched is a separate copy, used after each SaveAddLeague.Run to prove
                    // that the input array was not written to.
                    byte[] saveBytes = System.IO.File.ReadAllBytes(path);
                    byte[] untouched = (byte[])saveBytes.Clone();
                    // This first timing covers reading the save and the round trip. It is
                    // restarted before the add, so the second figure covers only
                    // SaveAddLeague.Run.
                    var sw = System.Diagnostics.Stopwatch.StartNew();

                    // save and back are parsed from the same bytes. The engine comes from save, is
                    // rebuilt into back, and back's databases are written back as they were read,
                    // so any difference in the bytes comes from parsing or building alone.
                    var save = new CareerSave(saveBytes);
                    var engine = save.Fce();
                    // Writing it back must change nothing, not a byte anywhere.
                    var back = new CareerSave(saveBytes);
                    back.Sections["fcem"] = engine.Build();
                    back.SetDatabases(back.Databases());
                    // Round-trip check. If this fails, later byte comparisons against the original
                    // would also report differences that the add did not cause.
                    check(CareerSave.Same(back.Build(), saveBytes), System.String.Format("gelezen en teruggeschreven: dezelfde bytes ({0} ms)", sw.ElapsedMilliseconds));
                    // Every table of every database must report its chain of deleted records as
                    // consistent before anything is added.
                    check(System.Linq.Enumerable.All(save.Databases(), (db) => System.Linq.Enumerable.All(db.Tables, (t) => t.ChainOk())), "de ketens van verwijderde records kloppen");
                    // Limits and competition count before the add, used to measure how much they
                    // grew.
                    var before = SaveLimits.InfoOf(engine);

                    var log = new System.Collections.Generic.List<string>();
                    sw.Restart();
                    SaveAddLeague.Outcome result;
                    try
                    {
                        // The picker ignores its first argument and answers by whether the option
                        // id was passed with --option. The new title is built from the save's
                        // title and the league name of the first mod only.
                        result = SaveAddLeague.Run(saveBytes, toAdd, (m, opt) => options.Contains(opt), meta, null, SaveAddLeague.NewTitle(save.Title, SaveAddLeague.LeagueName(toAdd[0])), true, log, false);
                    }
                    catch (System.IO.InvalidDataException e)
                    {
                        // A refusal as InvalidDataException is not counted as a failure. Its log
                        // and reason are printed, the input must still equal untouched, and the
                        // rest of the checks for this save are skipped.
                        foreach (string l in log) say("      " + l);
                        say("      niet aangevuld: " + e.Message);
                        check(CareerSave.Same(saveBytes, untouched), "de save zelf is niet aangeraakt");
                        continue;
                    }
                    foreach (string l in log) say("      " + l);
                    check(true, System.String.Format("aangevuld in {0} ms: {1}, {2} clubs, {3} spelers, titel \"{4}\"",
                        sw.ElapsedMilliseconds, System.String.Join(", ", result.Added), result.Clubs, result.Players, result.Title));
                    check(CareerSave.Same(saveBytes, untouched), "de save zelf is niet aangeraakt");

                    // The added save is parsed again so that every later check looks at what was
                    // actually written, not at state held in memory by Run.
                    var done = new CareerSave(result.Save);
                    var after = done.Fce();
                    var paths = new System.Collections.Generic.HashSet<string>(after.Paths().Values);
                    // Each competition reported as added must appear among the engine's path
                    // values.
                    check(System.Linq.Enumerable.All(result.Added, paths.Contains), "de nieuwe competities staan in de engine");
                    // The list of section tags must be identical in order, and every section whose
                    // tag is not in MayChange must be byte-equal to the original.
                    check(System.Linq.Enumerable.SequenceEqual(save.Tags, done.Tags)
                        && System.Linq.Enumerable.All(System.Linq.Enumerable.Where(save.Tags, (t) => !System.Linq.Enumerable.Contains(MayChange, t)), (t) => CareerSave.Same(save.Sections[t], done.Sections[t])),
                        "alle andere secties byte voor byte gelijk");

                    var now = SaveLimits.InfoOf(after);
                    // The limits recorded in the outcome must match the limits read back from the
                    // new engine, and MissingAvgs must be empty.
                    check(now.Limits.Differ(result.Limits).Count == 0 && now.MissingAvgs.Count == 0,
                        System.String.Format("limieten {0} -> {1}, elke tabel op de lengte van haar limiet", before, now));
                    // The count must grow by exactly the number added. For example, 40
                    // competitions with 3 added must read back as 43.
                    check(now.Competitions == before.Competitions + result.Added.Count,
                        System.String.Format("competities {0} -> {1}", before.Competitions, now.Competitions));

                    // The engine of the save is still in there, every row of it, by
                    // its content and its path; rows may be added.
                    check(Kept(engine, after), "de engine van de save staat er nog in (elke rij, op pad)");
                    // RowsKept holds the databases to the rule that existing records keep their
                    // slots wherever a table has deleted records.
                    check(RowsKept(save, done), "de database-rijen van de save staan er nog in, op dezelfde plaats waar een tabel verwijderde records heeft");

                    try
                    {
                        // Adding the same mods to the already-extended save must throw
                        // InvalidDataException. If Run returns normally, the next line records a
                        // failure.
                        SaveAddLeague.Run(result.Save, toAdd, (m, opt) => options.Contains(opt), meta, null, null, false, new System.Collections.Generic.List<string>(), false);
                        check(false, "een tweede keer aanvullen wordt geweigerd");
                    }
                    catch (System.IO.InvalidDataException e) { check(true, "een tweede keer aanvullen wordt geweigerd: " + e.Message); }

                    // Converts the new save to limits with key 4 raised by 3 and key 512 raised by
                    // 4, then back to the limits it had. For example, CompAvgs 10 becomes 13 and
                    // then 10 again. The section tagged "fcem" must come out byte-identical to the
                    // unconverted save.
                    var round = SaveLimits.ConvertBytes(SaveLimits.ConvertBytes(result.Save,
                        WithPair(now.Limits, now.CompAvgs + 3, now.StageAdvance + 4)), now.Limits);
                    check(CareerSave.Same(new CareerSave(round).Sections["fcem"], done.Sections["fcem"]),
                        "limieten omgezet en terug: dezelfde engine");

                    if (expected != null)
                    {
                        // The expected save is found by the same file name inside the --expect
                        // folder. A missing one is only noted and is not a failure.
                        string file = System.IO.Path.Combine(expected, System.IO.Path.GetFileName(path));
                        if (!System.IO.File.Exists(file)) { say("      (geen verwachte uitkomst " + file + ")"); continue; }
                        // Only engine tables that differ add to bad. Database and manager
                        // differences from Compare are printed but not counted.
                        bad += Compare(result.Save, System.IO.File.ReadAllBytes(file), meta, say);
                    }
                }
                catch (System.Exception e) { check(false, e.GetType().Name + ": " + e.Message); }
            }
            say(bad == 0 ? "alles goed" : bad + " fout(en)");
            // Exit code 0 when every check passed, 1 when any failed. Code 2 is returned above for
            // usage errors only.
            return bad == 0 ? 0 : 1;
        }

        /// <summary>
        /// Take a league back out of the saves, and say what went wrong, byte for
        /// byte: the competitions must not be there any longer, and nothing else may
        /// have moved. A save the league is not in gets it added first and taken back
        /// out, and must then be the save it was. A refusal with a reason is counted,
        /// not taken as a failure.
        /// </summary>
        public static int RunRemove(string[] args, System.Action<string> say)
        {
            System.Func<string, System.Collections.Generic.List<string>> multi = (name) =>
                System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.Range(0, args.Length - 1), (i) => args[i] == name), (i) => args[i + 1]));
            string[] swallow = { "--mod", "--option", "--game" };
            var saves = new System.Collections.Generic.List<string>();
            for (int i = 1; i < args.Length; i++)
            {
                if (new System.Collections.Generic.List<string>(swallow).Contains(args[i])) { i++; continue; }
                saves.Add(args[i]);
            }
            var mods = multi("--mod");
            if (saves.Count == 0 || mods.Count == 0)
            {
                say("--test-save-remove-league --mod <mod.fifamod | folder> [--option promotie] [--game <folder>] <save>...");
                return 2;
            }
            string game = System.Linq.Enumerable.FirstOrDefault(multi("--game"));
            if (game == null && System.Linq.Enumerable.Any(mods, System.IO.File.Exists)) game = Env.Detect(Settings.Load(), null)?.GameDir;

            var toRemove = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(mods, (p) =>
                SaveAddLeague.ReadAny(p, game) ?? throw new System.IO.InvalidDataException(p + ": no competitions")));
            var options = new System.Collections.Generic.HashSet<string>(multi("--option"), System.StringComparer.OrdinalIgnoreCase);
            // Same option picker as in Run, kept in a variable because it is passed to several Run
            // calls below.
            System.Func<string, string, bool> pick = (m, opt) => options.Contains(opt);
            var meta = SaveAddLeague.BuiltInMeta();
            // All competition codes of all mods, each taken once even if two mods share a code.
            // Its count is the drop expected in the competition total.
            var codes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.SelectMany(toRemove, SaveAddLeague.CompetitionsOf)));
            // The league name comes from the first mod only and is used in titles and report
            // lines.
            string name = SaveAddLeague.LeagueName(toRemove[0]);

            // done counts saves fully handled, refused counts removals refused with a reason, and
            // bad counts failed checks. Only bad affects the exit code.
            int bad = 0, done = 0, refused = 0;
            System.Action<bool, string> check = (ok, what) => { say((ok ? "ok    " : "FOUT  ") + what); if (!ok) bad++; };
            foreach (string path in saves)
            {
                say("== " + path);
                // A Refused exception that escapes from the inner steps, such as the second
                // removal, is caught by the handler after this block and counted as a failure.
                // That differs from the first removal, whose refusal is expected.
                try
                {
                    byte[] saveBytes;
                    CareerSave save;
                    // A save that cannot be parsed is skipped with a note and is not counted as a
                    // failure.
                    try { saveBytes = System.IO.File.ReadAllBytes(path); save = new CareerSave(saveBytes); }
                    catch (System.IO.InvalidDataException e) { say("      niet te lezen (" + e.Message + "): overgeslagen"); continue; }
                    byte[] untouched = (byte[])saveBytes.Clone();
                    var engine = save.Fce();
                    // was holds the original limits and competition count, and had the set of
                    // engine path values, used to tell whether the league is already present.
                    var was = SaveLimits.InfoOf(engine);
                    var had = new System.Collections.Generic.HashSet<string>(engine.Paths().Values);
                    var sw = System.Diagnostics.Stopwatch.StartNew();

                    // If any code is missing, the save is treated as lacking the league. Only the
                    // mods whose competitions are not all present (missing) are added and then
                    // removed again, and the save must come back as it was.
                    if (!System.Linq.Enumerable.All(codes, had.Contains))
                    {
                        // The league is not in this save, so first put it there, then take it back out.
                        var missing = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(toRemove, (m) => !System.Linq.Enumerable.All(SaveAddLeague.CompetitionsOf(m), had.Contains)));
                        SaveAddLeague.Outcome added;
                        var log0 = new System.Collections.Generic.List<string>();
                        // Adds with the save's own title unchanged, so the title can be compared
                        // after the removal. A refusal skips the save without counting a failure.
                        try { added = SaveAddLeague.Run(saveBytes, missing, pick, meta, null, save.Title, true, log0, false); }
                        catch (System.IO.InvalidDataException e) { say("      \"" + save.Title + "\": niet aan te vullen (" + e.Message + "): overgeslagen"); continue; }
                        // Cleared so that the log printed below holds only the removal's lines.
                        log0.Clear();
                        // The original limits are passed to the removal, so the result is expected
                        // to return to the limits the save had before the add.
                        var removed = SaveAddLeague.Remove(added.Save, missing, meta, was.Limits, save.Title, true, log0);
                        // Only log lines about records marked deleted or left in place are
                        // printed, trimmed.
                        foreach (string l in System.Linq.Enumerable.Where(log0, (line) => line.Contains("marked deleted") || line.Contains("left as it is"))) say("      " + l.Trim());
                        check(true, System.String.Format("\"{0}\": {1} erbij en er weer uit in {2} ms ({3} clubs, {4} spelers)", save.Title, name, sw.ElapsedMilliseconds, removed.Clubs, removed.Players));
                        var back = new CareerSave(removed.Save);
                        // Every section except "dbsg" must match the original byte for byte.
                        // "dbsg" is left out here and the databases are checked record by record
                        // by SameRecords on the next check.
                        var mismatch = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(save.Tags, (t) => t != "dbsg" && !CareerSave.Same(save.Sections[t], back.Sections[t])));
                        check(System.Linq.Enumerable.SequenceEqual(save.Tags, back.Tags) && mismatch.Count == 0 && back.Title == save.Title,
                            "wat overblijft is de save van eerst: elke sectie dezelfde bytes" + (mismatch.Count > 0 ? " (anders: " + System.String.Join(", ", mismatch) + ")" : ""));
                        // The records must be the same and on the same slots, including those that
                        // the removal marked deleted.
                        check(SameRecords(save, back, say), "de databases: dezelfde records op dezelfde plaats, dezelfde ketens");

                        // And adding it back lands where it was, record for record.
                        var again = SaveAddLeague.Run(removed.Save, missing, pick, meta, null, save.Title, true, new System.Collections.Generic.List<string>(), false);
                        // The add is then repeated on the removed save. Its result must equal the
                        // first add, section by section except "dbsg", and record by record, so a
                        // second cycle cannot drift.
                        var firstRedo = new CareerSave(added.Save);
                        var secondRedo = new CareerSave(again.Save);
                        mismatch = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(firstRedo.Tags, (t) => t != "dbsg" && !CareerSave.Same(firstRedo.Sections[t], secondRedo.Sections[t])));
                        check(mismatch.Count == 0 && SameRecords(firstRedo, secondRedo, say), "er opnieuw bij geeft dezelfde save als de eerste keer" + (mismatch.Count > 0 ? " (anders: " + System.String.Join(", ", mismatch) + ")" : ""));
                        // The input bytes must still be untouched after all three Run or Remove
                        // calls.
                        check(CareerSave.Same(saveBytes, untouched), "de save zelf is niet aangeraakt");
                        done++;
                        continue;
                    }

                    // The league is in the save, take it out.
                    var log = new System.Collections.Generic.List<string>();
                    SaveAddLeague.Removal r;
                    // Removal when the league is present. Limits are passed as null, and the title
                    // is derived from the save's title and the league name.
                    try { r = SaveAddLeague.Remove(saveBytes, toRemove, meta, null, SaveAddLeague.RemovedTitle(save.Title, name), true, log); }
                    catch (SaveAddLeague.Refused e)
                    {
                        say(System.String.Format("      \"{0}\": geweigerd ({1}): {2}", save.Title, e.Why, e.Message));
                        // An expected refusal is reported and counted in refused. It is a failure
                        // only if Why is Refusal.None, meaning no reason the player could be
                        // shown.
                        check(e.Why != SaveAddLeague.Refusal.None, "geweigerd met een reden die de speler te zien krijgt");
                        check(CareerSave.Same(saveBytes, untouched), "de save zelf is niet aangeraakt");
                        refused++;
                        continue;
                    }
                    foreach (string l in log) say("      " + l);
                    check(true, System.String.Format("\"{0}\": {1} eruit in {2} ms: {3} clubs, {4} spelers, titel \"{5}\"", save.Title, name, sw.ElapsedMilliseconds, r.Clubs, r.Players, r.Title));
                    check(CareerSave.Same(saveBytes, untouched), "de save zelf is niet aangeraakt");

                    // The removed save is parsed again, and its engine is read for the checks
                    // below.
                    var out1 = new CareerSave(r.Save);
                    var after = out1.Fce();
                    var paths = new System.Collections.Generic.HashSet<string>(after.Paths().Values);
                    // None of the removed codes may remain among the engine's path values.
                    check(!System.Linq.Enumerable.Any(codes, paths.Contains), "de competitie staat niet meer in de engine");
                    // Same section rule as in Run: the tag order is unchanged, and only MayChange
                    // sections may differ.
                    check(System.Linq.Enumerable.SequenceEqual(save.Tags, out1.Tags)
                        && System.Linq.Enumerable.All(System.Linq.Enumerable.Where(save.Tags, (t) => !System.Linq.Enumerable.Contains(MayChange, t)), (t) => CareerSave.Same(save.Sections[t], out1.Sections[t])),
                        "alle andere secties byte voor byte gelijk");

                    var now = SaveLimits.InfoOf(after);
                    // The limits read back must match those that Remove reports, with no missing
                    // averages.
                    check(now.Limits.Differ(r.Limits).Count == 0 && now.MissingAvgs.Count == 0,
                        System.String.Format("limieten {0} -> {1}, elke tabel op de lengte van haar limiet", was, now));
                    // The count must drop by the number of distinct codes. For example, 43 with 3
                    // codes removed must read back as 40.
                    check(now.Competitions == was.Competitions - codes.Count,
                        System.String.Format("competities {0} -> {1}", was.Competitions, now.Competitions));
                    // The arguments are reversed compared with Run: every row of the new engine
                    // must already have been in the old one.
                    check(Kept(after, engine), "elke rij van de engine die overblijft stond al in de save");
                    var wasPaths = engine.Paths(); var isPaths = after.Paths();
                    // Every remaining path keeps its old key, so no object was renumbered. The
                    // count must equal the old count minus the entries whose value starts with a
                    // removed code before the first '/'. For example, with "X" removed, an entry
                    // with value "X/a" is expected to be gone.
                    check(System.Linq.Enumerable.All(isPaths, (kv) => wasPaths.TryGetValue(kv.Key, out var old) && old == kv.Value)
                        && isPaths.Count == wasPaths.Count - System.Linq.Enumerable.Count(wasPaths, (kv) => codes.Contains(kv.Value.Split('/')[0])),
                        "elk ander object heeft zijn id gehouden");
                    // RecordsStay lets records disappear only from the end of a table or by being
                    // marked deleted, never by moving.
                    check(RecordsStay(save, out1), "geen databaserecord verplaatst; wat weg is, is van de tabel af of gemarkeerd als verwijderd");

                    // Adding the same competitions back puts them there again.
                    try
                    {
                        // Re-adding the removed competitions must put every code back among the
                        // engine paths.
                        var redo = SaveAddLeague.Run(r.Save, toRemove, pick, meta, null, SaveAddLeague.NewTitle(r.Title, name), true, new System.Collections.Generic.List<string>(), false);
                        var back = new CareerSave(redo.Save).Fce();
                        check(System.Linq.Enumerable.All(codes, new System.Collections.Generic.HashSet<string>(back.Paths().Values).Contains), "er weer bij: de competitie staat er weer in");
                        // Take it out again, and the save is what it was after the first take-out.
                        var again = SaveAddLeague.Remove(redo.Save, toRemove, meta, r.Limits, r.Title, true, new System.Collections.Generic.List<string>());
                        // The re-added save is removed again with the limits and title of the
                        // first removal. The result must equal the first removal, except "dbsg",
                        // which SameRecords checks record by record.
                        var firstRedo = new CareerSave(r.Save);
                        var secondRedo = new CareerSave(again.Save);
                        var mismatch = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(out1.Tags, (t) => t != "dbsg" && !CareerSave.Same(out1.Sections[t], secondRedo.Sections[t])));
                        check(mismatch.Count == 0 && SameRecords(firstRedo, secondRedo, say), "en er weer uit: dezelfde save als na de eerste keer" + (mismatch.Count > 0 ? " (anders: " + System.String.Join(", ", mismatch) + ")" : ""));
                    }
                    catch (System.IO.InvalidDataException e) { check(false, "er weer bij: " + e.Message); }
                    done++;
                }
                catch (SaveAddLeague.Refused e) { check(false, System.String.Format("geweigerd ({0}): {1}", e.Why, e.Message)); }
                catch (System.Exception e) { check(false, e.GetType().Name + ": " + e.Message); }
            }
            // The summary counts saves handled and refusals next to failures. The exit code
            // depends on failures alone.
            say(System.String.Format("{0} gedaan, {1} geweigerd met een reden; ", done, refused) + (bad == 0 ? "alles goed" : bad + " fout(en)"));
            return bad == 0 ? 0 : 1;
        }

        /// <summary>Every database of two saves, record for record, on the records both saves have.</summary>
        static bool SameRecords(CareerSave a, CareerSave b, System.Action<string> say)
        {
            // Walks a's databases by index and looks up each table in the database at the same
            // index of b by its Short name. Tables that exist only in b are not visited.
            var da = a.Databases(); var db = b.Databases();
            bool same = true;
            for (int d = 0; d < da.Count; d++)
                foreach (var t in da[d].Tables)
                {
                    var o = db[d].Table(t.Short);
                    // A table fails if it is missing in b, if its Valid count, Slots or HdrRest
                    // differ, or if any of its first Valid records differ. Records past Valid are
                    // not compared.
                    if (o == null || t.Valid != o.Valid || t.Slots != o.Slots || !CareerSave.Same(t.HdrRest, o.HdrRest)
                        || !System.Linq.Enumerable.All(System.Linq.Enumerable.Range(0, t.Valid), (i) => CareerSave.Same(t.Records[i], o.Records[i])))
                    { say(System.String.Format("          tabel {0}: {1} records tegen {2}", t.Short, t.Valid, o?.Valid)); same = false; }
                }
            // Every differing table is printed before the result is returned, instead of stopping
            // at the first one.
            return same;
        }

        /// <summary>
        /// A save with competitions taken out of it, against the one it came from:
        /// no table has more records or other slots. With as many records, a record
        /// that differs may only have been marked deleted, its content otherwise
        /// the same. With fewer, the records that are left must be the first ones,
        /// or, where neither table has deleted records, each of them must have been
        /// in the first.
        /// </summary>
        static bool RecordsStay(CareerSave a, CareerSave b)
        {
            // a is the original and b the save after removal.
            var da = a.Databases(); var db = b.Databases();
            for (int d = 0; d < da.Count; d++)
                foreach (var t in da[d].Tables)
                {
                    var o = db[d].Table(t.Short);
                    // A table that vanished, changed its slots, or gained valid records fails at
                    // once.
                    if (o == null || o.Slots != t.Slots || o.Valid > t.Valid) return false;
                    // With the same count, each differing record must be deleted in b and not
                    // deleted in a. Its bytes from index 2 up to RecSize - 2 must also be equal,
                    // so only the first two bytes and the last byte may differ.
                    if (o.Valid == t.Valid)
                    {
                        for (int i = 0; i < t.Valid; i++)
                            if (!CareerSave.Same(t.Records[i], o.Records[i]))
                            {
                                if (!SquadTable.IsDeleted(o.Records[i]) || SquadTable.IsDeleted(t.Records[i])) return false;
                                for (int j = 2; j < t.RecSize - 1; j++) if (t.Records[i][j] != o.Records[i][j]) return false;
                            }
                    }
                    else if (!System.Linq.Enumerable.All(System.Linq.Enumerable.Range(0, o.Valid), (i) => CareerSave.Same(t.Records[i], o.Records[i])))
                    {
                        // When the remaining records are not a prefix of the old ones, a table
                        // with deleted records in either save fails.
                        if (t.Deleted > 0 || o.Deleted > 0) return false;
                        // Otherwise, every record of b, checked over all of b.Records as Base64
                        // strings, must occur somewhere in a. For example, old A, B, C and new A,
                        // C fail the prefix test at index 1, but pass here because A and C both
                        // existed.
                        var has = new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.Select(t.Records, System.Convert.ToBase64String));
                        if (System.Linq.Enumerable.Any(o.Records, (r) => !has.Contains(System.Convert.ToBase64String(r)))) return false;
                    }
                }
            return true;
        }

        /// <summary>A copy of the limits with other limits for the competition averages and the stage advance.</summary>
        static SaveLimits.Limits WithPair(SaveLimits.Limits l, int compAvgs, int stageAdvance)
        {
            // Builds a new Limits and copies every Max entry, so l itself is not changed.
            var r = new SaveLimits.Limits();
            foreach (var kv in l.Max) r.Max[kv.Key] = kv.Value;
            // Overrides only keys 4 and 512 with the given values. All other keys keep l's values.
            r.Max[4] = compAvgs; r.Max[512] = stageAdvance;
            return r;
        }

        /// <summary>
        /// Builds a comparable string key for one engine row, so that rows of two engines can be
        /// matched by content.
        /// </summary>
        static string RowKey(Fce f, string table, object[] r, System.Collections.Generic.Dictionary<int, string> paths)
        {
            // Byte-array columns become Base64, and all other columns become their string form.
            var v = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(r, (x) => { byte[] b = x as byte[]; return b == null ? System.Convert.ToString(x) : System.Convert.ToBase64String(b); }));
            // Outside the four listed tables, if the first column, passed through Fce.L and cast
            // to int, is a key in paths, it is replaced by that path. Rows then match by path even
            // when their numeric ids differ between the two engines.
            if (table != "FIXTURES" && table != "STANDINGS" && table != "STATISTICS" && table != "ACTIVETEAMS" && paths.TryGetValue((int)Fce.L(r[0]), out string s)) v[0] = s;
            return string.Join(",", v);
        }

        /// <summary>Every row of every engine table of <paramref name="a"/> is in <paramref name="b"/> too, in rows and per path; b may have more.</summary>
        static bool Kept(Fce a, Fce b)
        {
            // A multiset comparison per table: b's keys are counted, and each key of a must use up
            // one of them.
            var pa = a.Paths(); var pb = b.Paths();
            foreach (var t in Fce.Tables)
            {
                // Tables with no Fmt, and STADIUM and DEEPSIM, are not compared.
                if (t.Fmt == null || t.Name == "STADIUM" || t.Name == "DEEPSIM") continue;
                var have = new System.Collections.Generic.Dictionary<string, int>();
                // STATISTICS is compared by its used records as they are.
                System.Func<Fce, System.Collections.Generic.Dictionary<int, string>, System.Collections.Generic.IEnumerable<string>> keys = (f, paths) => t.Name == "STATISTICS"
                    ? System.Linq.Enumerable.Select(f.Used(t.Name), (i) => System.Convert.ToBase64String(f.T[t.Name][i]))
                    : System.Linq.Enumerable.Select(f.Rows(t.Name), (r) => RowKey(f, t.Name, r, paths));
                // After counting b's keys, each of a's keys decrements its count and fails on a
                // missing key or a count of zero. If a has key K twice and b has it once, the
                // second K fails. In SETTINGS, keys of a that b does not have are skipped.
                foreach (string k in keys(b, pb)) have[k] = have.TryGetValue(k, out int n) ? n + 1 : 1;
                // SETTINGS of a may hold rows that b does not have, so there only the
                // rows b has are counted.
                foreach (string k in keys(a, pa)) if (t.Name != "SETTINGS" || have.ContainsKey(k)) { if (!have.TryGetValue(k, out int n) || n == 0) return false; have[k] = n - 1; }
            }
            // Extra rows in b never cause a failure, because leftover counts are not checked.
            return true;
        }

        /// <summary>
        /// Every database table of <paramref name="b"/> has at least the records of
        /// <paramref name="a"/>, the same slots and the same deleted records. Where a
        /// table has deleted records or the same number of records, every record is
        /// on the slot it had; otherwise every record of a is somewhere in b.
        /// </summary>
        static bool RowsKept(CareerSave a, CareerSave b)
        {
            // a is the original and b the save after the add.
            var da = a.Databases(); var db = b.Databases();
            for (int d = 0; d < da.Count; d++)
                foreach (var t in da[d].Tables)
                {
                    var o = db[d].Table(t.Short);
                    // b may have more valid records, but the slots, the number of deleted records
                    // and FirstDeleted must be unchanged.
                    if (o == null || o.Valid < t.Valid || o.Slots != t.Slots || o.Deleted != t.Deleted || o.FirstDeleted != t.FirstDeleted) return false;
                    // Because Deleted is already equal, this holds whenever either table has
                    // deleted records. It also holds when the counts are equal. Each of a's
                    // records must then sit at the same index in b.
                    if (t.Deleted > 0 || o.Valid == t.Valid)
                    {
                        for (int i = 0; i < t.Records.Count; i++) if (!CareerSave.Same(t.Records[i], o.Records[i])) return false;
                    }
                    else
                    {
                        // Otherwise, records only need to exist somewhere in b by content, so a
                        // table that grew may hold its old records in any order.
                        var has = new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.Select(o.Records, System.Convert.ToBase64String));
                        if (System.Linq.Enumerable.Any(t.Records, (r) => !has.Contains(System.Convert.ToBase64String(r)))) return false;
                    }
                }
            return true;
        }

        /// <summary>
        /// A save built by the launcher against one written by the game itself:
        /// the sections that differ, the engine tables, the database tables and the
        /// manager sections. Returns the number of engine tables that differ.
        /// </summary>
        public static int Compare(byte[] mine, byte[] theirs, System.Collections.Generic.Dictionary<string, EaMetaTable> meta, System.Action<string> say)
        {
            // Counts only the engine tables that differ. Database and manager differences are
            // printed as notes or failures but do not change the return value.
            int bad = 0;
            var a = new CareerSave(mine);
            var b = new CareerSave(theirs);
            // The long table names by their short names.
            var nameOf = System.Linq.Enumerable.ToDictionary(meta, (kv) => kv.Value.Short, (kv) => kv.Key);
            // Lists tags of mine that are missing from theirs or differ from it. Tags that exist
            // only in theirs are not listed.
            var differing = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(a.Tags, (t) => !b.Sections.ContainsKey(t) || !CareerSave.Same(a.Sections[t], b.Sections[t])));
            say("      naast \"" + b.Title + "\": secties die verschillen: " + (differing.Count > 0 ? System.String.Join(", ", differing) : "geen"));

            // Engine tables are first compared row for row. A table that differs is then compared
            // by the content of its used rows only.
            var ea = a.Fce(); var eb = b.Fce();
            foreach (var t in Fce.Tables)
            {
                var ra = ea.T[t.Name]; var rb = eb.T[t.Name];
                // Equal row count and equal bytes at each index means the table matches, and
                // nothing is printed for it.
                if (ra.Count == rb.Count && System.Linq.Enumerable.All(System.Linq.Enumerable.Range(0, ra.Count), (i) => CareerSave.Same(ra[i], rb[i]))) continue;
                // Slots may differ between two runs when records have been marked
                // deleted; what must not is what the used rows are.
                var sa = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(ea.Used(t.Name), (i) => System.Convert.ToBase64String(ra[i])));
                var sb = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(eb.Used(t.Name), (i) => System.Convert.ToBase64String(rb[i])));
                var ma = new System.Collections.Generic.HashSet<string>(sa); var mb = new System.Collections.Generic.HashSet<string>(sb);
                // onlyMine counts entries of sa that are absent from theirs, and onlyTheirs the
                // reverse. A duplicated row is counted once per occurrence.
                int onlyMine = System.Linq.Enumerable.Count(sa, (x) => !mb.Contains(x));
                int onlyTheirs = System.Linq.Enumerable.Count(sb, (x) => !ma.Contains(x));
                // Same used rows in another order: no one-sided entries and equal counts. The
                // table is still reported as FOUT and counted in bad.
                bool samerows = onlyMine == 0 && onlyTheirs == 0 && sa.Count == sb.Count;
                say(System.String.Format("FOUT  engine {0}: {1} rijen tegen {2}, in gebruik {3} tegen {4}", t.Name, ra.Count, rb.Count, sa.Count, sb.Count) +
                    (samerows ? ", dezelfde rijen in een andere volgorde" : System.String.Format(", {0} alleen hier, {1} alleen daar", onlyMine, onlyTheirs)));
                // For tables with a Fmt, up to four one-sided rows from each side are unpacked and
                // printed through Show.
                if (!samerows && t.Fmt != null)
                {
                    foreach (string k in System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(sa, (x) => !mb.Contains(x)), 4)) say("          hier: " + Show(ea.Unpack(t.Name, System.Convert.FromBase64String(k))));
                    foreach (string k in System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(sb, (x) => !ma.Contains(x)), 4)) say("          daar: " + Show(eb.Unpack(t.Name, System.Convert.FromBase64String(k))));
                }
                bad++;
            }
            // The all-equal line is printed only when no engine table differed.
            if (bad == 0) say("ok    de competitie-engine: alle 17 tabellen byte voor byte gelijk");

            // Database tables are compared by index of database and by Short name, and tables
            // counts every table of mine that was visited.
            var da = a.Databases(); var db = b.Databases();
            int tables = 0, unequal = 0;
            for (int d = 0; d < da.Count; d++)
                foreach (var t in da[d].Tables)
                {
                    tables++;
                    var o = db[d].Table(t.Short);
                    // A table matches when its Valid count, its first Valid records and HdrRest
                    // are all equal.
                    if (o != null && t.Valid == o.Valid && System.Linq.Enumerable.All(System.Linq.Enumerable.Range(0, t.Valid), (i) => CareerSave.Same(t.Records[i], o.Records[i])) && CareerSave.Same(t.HdrRest, o.HdrRest)) continue;
                    // The report uses the long name from meta when one maps to this Short,
                    // otherwise the Short itself.
                    string nm = nameOf.TryGetValue(t.Short, out string n2) ? n2 : t.Short;
                    if (o == null) { say("FOUT  database " + nm + ": niet in de andere save"); unequal++; continue; }
                    var sa = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(t.Records, System.Convert.ToBase64String));
                    var sb = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(o.Records, System.Convert.ToBase64String));
                    var ma = new System.Collections.Generic.HashSet<string>(sa); var mb = new System.Collections.Generic.HashSet<string>(sb);
                    int onlyMine = System.Linq.Enumerable.Count(sa, (x) => !mb.Contains(x));
                    int onlyTheirs = System.Linq.Enumerable.Count(sb, (x) => !ma.Contains(x));
                    // Same records in another order are only noted and do not add to unequal. Here
                    // all records are compared, not only the first Valid ones.
                    if (onlyMine == 0 && onlyTheirs == 0 && sa.Count == sb.Count) { say(System.String.Format("      database {0}: dezelfde {1} records in een andere volgorde", nm, sa.Count)); continue; }
                    // Real differences are printed as "let op" with the columns that differ most
                    // often.
                    say(System.String.Format("let op database {0}: {1} records tegen {2}; {3} alleen hier, {4} alleen daar", nm, t.Valid, o.Valid, onlyMine, onlyTheirs) + FieldsThatDiffer(t, o, meta, nm));
                    unequal++;
                }
            // tables is the total number of tables in mine, and the line appears only when none of
            // them differed.
            if (unequal == 0) say(System.String.Format("ok    de databases: de {0} tabellen hebben dezelfde records", tables));

            // The four manager sections are compared byte for byte and printed with their lengths
            // when they differ. The result is not counted.
            foreach (string m in new[] { "jbom", "pvlm", "plcm", "plgm" }) say((CareerSave.Same(a.Sections[m], b.Sections[m]) ? "ok    " : "let op ") + "manager " + m + ": " + (CareerSave.Same(a.Sections[m], b.Sections[m]) ? "gelijk" : System.String.Format("anders ({0} tegen {1} bytes)", a.Sections[m].Length, b.Sections[m].Length)));
            return bad;
        }

        /// <summary>
        /// Joins a row's columns with commas, and quotes byte-array columns after passing them
        /// through Fce.TextOf.
        /// </summary>
        static string Show(object[] r) => string.Join(",", System.Linq.Enumerable.Select(r, (x) => { byte[] b = x as byte[]; return b == null ? System.Convert.ToString(x) : "'" + Fce.TextOf(b) + "'"; }));

        /// <summary>The text columns that differ between records on the same place, the most frequent first.</summary>
        static string FieldsThatDiffer(SquadTable t, SquadTable o, System.Collections.Generic.Dictionary<string, EaMetaTable> meta, string name)
        {
            // Per-field counts only make sense record against record, so they are given only when
            // both tables have the same Valid count and meta knows the table by name. Otherwise
            // the result is empty.
            if (t.Valid != o.Valid || !meta.TryGetValue(name, out EaMetaTable mt)) return "";
            // Maps each field's "shortname" entry in meta to its field name, so that the counts
            // below carry readable column names.
            var byMarker = System.Linq.Enumerable.ToDictionary(mt.FieldOrder, (n) => mt.Fields[n]["shortname"], (n) => n);
            var cols = new System.Collections.Generic.Dictionary<string, int>();
            for (int i = 0; i < t.Valid; i++)
            {
                // Equal records are skipped. For the others, each field of Type 3 whose bits
                // differ adds one to that column's count.
                if (CareerSave.Same(t.Records[i], o.Records[i])) continue;
                foreach (var f in t.Fields)
                    if (f.Type == 3 && EaRows.GetBits(t.Records[i], f.Bit, f.Bits) != EaRows.GetBits(o.Records[i], f.Bit, f.Bits))
                    {
                        // Falls back to the field's Short when meta has no matching shortname.
                        string col = byMarker.TryGetValue(f.Short, out string k) ? k : f.Short;
                        cols[col] = cols.TryGetValue(col, out int c) ? c + 1 : 1;
                    }
            }
            // Lists at most six columns, most frequent first. For example, field F differing in 5
            // records and G in 2 gives " (op dezelfde plaats: F 5x, G 2x)".
            return cols.Count == 0 ? "" : " (op dezelfde plaats: " + string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(cols, (kv) => kv.Value), 6), (kv) => System.String.Format("{0} {1}x", kv.Key, kv.Value))) + ")";
        }
    }
}
