/*
 * Reads the competition engine's section of a career save into per-table record lists and writes
 * it back. The constructor checks the 11-byte magic in the 18-byte head, then walks Tables in
 * array order: each table has a 01 byte, optional glue bytes and a 4-byte row count, then
 * fixed-size records. Tables without a count are ended by probing, with Starts, where the next
 * table begins. Build writes head, tables and tail again in the same order, so an unchanged object
 * gives back the bytes it was read from. Unpack and Pack turn records into columns and back;
 * Compdata and Paths build text from the used rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTor
{
    /// <summary>
    /// The competition engine's section of a save (magic "mecf"): a fixed head, then one table after another,
    /// then whatever follows the last table.
    ///
    /// Every table starts with a 01 byte; a table with a record layout holds records of a fixed size, each
    /// starting with 01. Some tables carry a few glue bytes and a row count before their records; the others'
    /// row count is found by looking for where the next table starts.
    /// </summary>
    internal sealed class Fce
    {
        /// <summary>
        /// One table's layout. Tables holds one per table, and the array order is the order the
        /// tables appear in the section.
        /// </summary>
        public sealed class Spec
        {
            /// <summary>
            /// Key for T, ByName and Formats, and the name matched by Glue, Counted, RowsLess and
            /// Used.
            /// </summary>
            public string Name;
            /// <summary>How a record is made up after its 01 byte, struct-format letters with an optional count before each: b/B one byte, h/H two, i/I four, s a byte run of that length. Null for a table held as one raw block.</summary>
            public string Fmt;
            public int Id;
            /// <summary>
            /// For a table with Fmt, the whole record length including its leading 01 byte; for a
            /// raw table, the block length after the table's 01 byte.
            /// </summary>
            public int Size;
        }

        /// <summary>
        /// Array order is the section order that the constructor, Starts and Build all walk, so
        /// entries must not be reordered. Each Size equals one plus the Fmt widths, e.g. FIXTURES:
        /// 2+2+1+4+2+2+1+1+2+1+1+1+1 = 21, plus the 01 byte = 22.
        /// </summary>
        public static readonly Spec[] Tables = new Spec[]
        {
            new Spec{Name="ACTIVETEAMS",    Id=0x00001,       Size=7,     Fmt="BiB"},
            new Spec{Name="ADVANCEMENT",   Id=0x00002,        Size=8,     Fmt="HHBBB"},
            new Spec{Name="COMPAVGS",   Id=0x00004,           Size=9,     Fmt="H5sB"},
            new Spec{Name="COMPOBJECTS",         Id=0x00008,  Size=49,    Fmt="HHBh7s33sB"},
            new Spec{Name="COMPTEAMS",        Id=0x00010,     Size=9,     Fmt="HBiB"},
            new Spec{Name="FIXTURES",      Id=0x00020,        Size=22,    Fmt="HHBIHHBbHBbBB"},
            new Spec{Name="SCHEDULING",        Id=0x00040,    Size=11,    Fmt="HHBBBHB"},
            new Spec{Name="SCRIPTFUNCS",          Id=0x00080,  Size=19,    Fmt="HBHiiiB"},
            new Spec{Name="X10000",           Id=0x10000,      Size=18,    Fmt=null},
            new Spec{Name="SETTINGS",     Id=0x00100,          Size=9,     Fmt="HBiB"},
            new Spec{Name="STAGEADVANCE",  Id=0x00200,         Size=15,   Fmt="HBBIBIB"},
            new Spec{Name="STANDINGS",   Id=0x00400,           Size=23,    Fmt="HHiB10BHB"},
            new Spec{Name="STATISTICS",      Id=0x00800,       Size=64,    Fmt="H60sB"},
            new Spec{Name="WEATHER",     Id=0x01000,           Size=14,    Fmt="HB5BHHB"},
            new Spec{Name="OBJECTIVES",    Id=0x02000,         Size=6,     Fmt="HBBB"},
            new Spec{Name="STADIUM",     Id=0x04000,           Size=14,    Fmt="13s"},
            new Spec{Name="DEEPSIM",    Id=0x08000,            Size=4,     Fmt="3s"},
        };

        static readonly Dictionary<string,Spec> ByName = Tables.ToDictionary(t=>t.Name);
        /// <summary>
        /// Only tables with a Fmt get an entry, so Unpack, Pack and Rows throw KeyNotFoundException
        /// for X10000.
        /// </summary>
        static readonly Dictionary<string,(char type,int len)[]> Formats =
            Tables.Where(t=>t.Fmt!=null).ToDictionary(t=>t.Name,t=>ParseFmt(t.Fmt));

        /// <summary>
        /// Expands a format into one entry per column. A count before s gives a single run of that
        /// length; before any other letter it repeats that letter. For example "HB5BHHB" gives
        /// H,B,B,B,B,B,B,H,H,B, ten columns; "H5sB" gives (H,1),(s,5),(B,1). The length is only
        /// used for s, since Unpack and Pack take integer widths from the letter.
        /// </summary>
        static (char,int)[] ParseFmt(string f)
        {
            var list=new List<(char,int)>();
            int i=0;
            while(i<f.Length){
                int num=0,nd=0;
                // A count must be followed by a letter; a format ending in digits would run past
                // the string and throw.
                while(char.IsDigit(f[i])){num=num*10+(f[i]-'0');i++;nd++;}
                char t=f[i++];
                if(t=='s'){ list.Add((t, nd>0?num:1)); continue; } // one byte run of that length, or of one byte
                int cnt=nd>0?num:1; for(int k=0;k<cnt;k++) list.Add((t,1));
            }
            return list.ToArray();
        }

        /// <summary>
        /// The names of the SETTINGS records by their setting id.
        /// </summary>
        public static readonly Dictionary<int,string> Settings = new Dictionary<int, string>()
        {
            {0,"rule_bookings"},{1,"rule_offsides"},{2,"rule_injuries"},
            {3,"rule_numsubsmatch"},{4,"rule_numsubsbench"},{5,"rule_numsubmatchinterruptions"},
            {6,"rule_allowadditionalsub"},
            {7,"rule_numgamesbanredmin"},{8,"rule_numgamesbanredmax"},
            {9,"rule_numgamesbandoubleyellowmin"},{10,"rule_numgamesbandoubleyellowmax"},
            {11,"rule_numgamesbanyellowsmin"},{12,"rule_numgamesbanyellowsmax"},{13,"rule_numyellowstored"},
            {14,"rule_fixedmatchesdates"},{15,"rule_suspension"},
            {16,"match_stagetype"},{17,"match_stadium"},
            {18,"match_endruleleague"},{19,"match_endruleko1leg"},
            {20,"match_endruleko2leg1"},{21,"match_endruleko2leg2"},
            {22,"match_endrulefriendly"},
            {23,"match_matchimportance"},{24,"match_celebrationlevel"},
            {25,"match_canusefancards"},
            {27,"match_matchsituation"},{28,"match_matchsituation_round"},
            {31,"standings_pointswin"},{32,"standings_pointsdraw"},{33,"standings_pointsloss"},
            {34,"standings_sort"},{35,"standings_checkrank"},
            {36,"standings_use_shadow_table"},
            {37,"info_league_promo"},{38,"info_league_releg"},{39,"info_slot_champ"},
            {40,"info_slot_promo"},{41,"info_slot_promo_poss"},{42,"info_slot_releg"},
            {43,"info_slot_releg_poss"},{44,"info_cup_advgroup_slot"},{45,"info_cup_ko_slot"},
            {46,"info_cup_ko_playoff_slot"},{47,"info_cup_ko_othercomp_slot"},{48,"info_override_slot_labels"},
            {49,"info_uecl_cup_slot"},
            {50,"info_label_slot_champ"},{51,"info_label_slot_adv_group"},
            {52,"info_label_slot_champ_group"},{53,"info_label_slot_releg_group"},
            {56,"info_label_slot_uel"},{64,"info_label_slot_acl"},
            {66,"info_label_slot_promo"},{67,"info_label_slot_promo_playoff"},
            {68,"info_label_slot_releg"},{69,"info_label_slot_releg_playoff"},
            {70,"info_label_slot_adv_playoff"},
            {71,"advance_standingsrank"},{72,"advance_standingskeep"},
            {76,"advance_randomdraw"},{77,"advance_random_draw_event"},
            {78,"advance_maxteamsassoc"},{79,"advance_maxteamsgroup"},
            {80,"advance_maxteamsstageref"},{81,"advance_teamcompdependency"},
            {83,"advance_calccompavgs"},{85,"advance_pointskeep"},
            {86,"advance_pointskeeppercentage"},{87,"advance_pointskeeprounding"},
            {89,"advance_does_not_adv_further"},{90,"advance_2026_wc_third_place_setup"},
            {91,"first_transfer_window"},{92,"second_transfer_window"},
            {93,"schedule_internationaldependency"},{94,"schedule_forcecomp"},
            {95,"schedule_seasonstartmonth"},{97,"schedule_preseason_invite_date"},
            {98,"num_games"},
            {104,"schedule_checkconflict"},
            {106,"schedule_year_start"},{107,"schedule_year_offset"},
            {108,"schedule_year_real"},{109,"schedule_year_real_version"},
            {110,"schedule_use_dates_comp"},{111,"schedule_stage_draw_date"},
            {112,"schedule_matchup_behavior"},{113,"schedule_custom_matchup_behavior"},
            {114,"schedule_push_jan_season_year"},
            {115,"num_limited_games"},{116,"schedule_refcomp"},
            {117,"schedule_redo_matchups"},
            {118,"asset_id"},{119,"nation_id"},{120,"confederation_id"},
            {121,"info_prize_money"},{122,"info_prize_money_drop"},{123,"info_prize_money_promo"},
            {124,"comp_type"},{125,"league_type"},{126,"info_special_team_id"},
            {128,"uefa_seeded_slots"},{129,"uefa_seeded_slots_special_teams"},
            {130,"conmebol_seeded_slots"},{131,"conmebol_seeded_slots_special_teams"},
            {132,"women_uefa_seeded_slots"},{133,"women_uefa_seeded_slots_special_teams"},
            {134,"is_women_competition"},
            {137,"advance_lsp_force_stage_logic"},
        };
        /// <summary>
        /// ToDictionary throws if two ids share a name, which would fail the class's static
        /// initialization.
        /// </summary>
        public static readonly Dictionary<string,int> SettingIds=Settings.ToDictionary(kv=>kv.Value,kv=>kv.Key);

        /// <summary>0/1 for the on/off settings.</summary>
        static readonly Dictionary<string,int> OnOff=Words("off",0,"on",1);

        // The words of the match end rules.
        static readonly Dictionary<string,int> EndRule=Words("END",1,"AGG",2,"ET",8,"PENS",32);

        /// <summary>The words each SETTINGS value is written with, by setting name.</summary>
        public static readonly Dictionary<string,Dictionary<string,int>> SettingWords=MakeWords();

        /// <summary>
        /// Takes alternating word and value arguments; a repeated word keeps its last value, and an
        /// odd argument count throws.
        /// </summary>
        static Dictionary<string,int> Words(params object[] kv)
        {
            var w=new Dictionary<string,int>(StringComparer.Ordinal);
            for(int i=0;i<kv.Length;i+=2) w[(string)kv[i]]=(int)kv[i+1];
            return w;
        }

        /// <summary>
        /// Reads OnOff and EndRule, so those fields must stay declared above SettingWords or they
        /// would still be null here.
        /// </summary>
        static Dictionary<string,Dictionary<string,int>> MakeWords()
        {
            // The five end-rule settings share one EndRule instance, so a change to one of their
            // maps shows in all five.
            var b=new Dictionary<string,Dictionary<string,int>>(StringComparer.Ordinal){
                ["comp_type"]=Words("NONE",0,"LEAGUE",1,"CUP",2,"SUPERCUP",3,"PLAYOFF",4,"INTERCUP",5,"INTERQUAL",6,"INTERFRIENDLY",7),
                ["match_stagetype"]=Words("LEAGUE",0,"KO1LEG",1,"KO2LEGS",2,"FRIENDLY",3,"SETUP",4),
                ["match_matchsituation"]=Words("LEAGUE",0,"FINAL",1,"THIRDPLACE",2,"SEMI",3,"QUARTER",4,"ROUND16",5,"ROUND32",6,"ROUND64",7,"ROUNDX",8,"QUALIFY",9,"GROUP",10,"FRIENDLY",12,"PLAYOFF",13),
                ["match_endruleleague"]=EndRule,["match_endruleko1leg"]=EndRule,
                ["match_endruleko2leg1"]=EndRule,["match_endruleko2leg2"]=EndRule,["match_endrulefriendly"]=EndRule,
                ["match_celebrationlevel"]=Words("LOW",1),
                ["standings_sort"]=Words("POINTS",0,"WINS",2,"GOALSFOR",5,"GOALDIFF",7,"GOALSAWAY",19,"TEAMRATING",22,
                    "PREVRANK",23,"H2HPOINTS",24,"H2HGOALDIFF",25,"H2HGOALSFOR",26,"H2HGOALSAWAY",27,"COUNTRY",29,"UEFACOEF",30),
                ["schedule_seasonstartmonth"]=Words("JAN",1,"FEB",2,"MAR",3,"APR",4,"MAY",5,"JUN",6,
                    "JUL",7,"AUG",8,"SEP",9,"OCT",10,"NOV",11,"DEC",12),
                ["schedule_internationaldependency"]=Words("NONE",0,"MEN",1,"WOMEN",2),
                ["schedule_matchup_behavior"]=Words("BASIC",0,"LIMITED_SHUFFLED_ROUND_ROBIN",3,"CUSTOM",4,"UEFA",5),
                ["advance_pointskeeprounding"]=Words("DOWN",0,"UP",1),
                ["league_type"]=Words("APERTURA",1,"CLAUSURA",2),
                ["is_women_competition"]=Words("false",0,"true",1),
            };
            // These on/off settings share the one OnOff instance.
            foreach (var r in new[]{"rule_bookings","rule_offsides","rule_injuries","rule_allowadditionalsub","rule_fixedmatchesdates","match_canusefancards","standings_use_shadow_table","schedule_push_jan_season_year"}) b[r]=OnOff;
            return b;
        }

        /// <summary>Every table's used rows as text lines.</summary>
        public Dictionary<string,List<string>> Compdata()
        {
            var inv=CultureInfo.InvariantCulture;
            var cd=new Dictionary<string,List<string>>();
            // COMPOBJECTS columns are r[0] H, r[1] id, r[2] kind, r[3] parent, r[4] name, r[5]
            // comment, r[6] flag. The line is id, kind, name, comment, parent, with an empty
            // comment written as a single space.
            cd["compobj"]=Rows("COMPOBJECTS").Select(r=>{ string comment=TextOf(r[5]);
                return string.Format("{0},{1},{2},{3},{4}",L(r[1]),L(r[2]),TextOf(r[4]),comment.Length>0?comment:" ",L(r[3])); }).ToList();

            // Turns each word map around to value→word. Where several words share a value, the
            // last one added wins.
            var words=SettingWords.ToDictionary(kv=>kv.Key,kv=>kv.Value.GroupBy(x=>x.Value).ToDictionary(g=>g.Key,g=>g.Last().Key));
            cd["settings"]=Rows("SETTINGS").Select(r=>{
                // SETTINGS columns are r[0] H, r[1] setting id, r[2] value, r[3] flag. Unknown ids
                // become "setting_" plus the id.
                string name=Settings.TryGetValue((int)L(r[1]),out string nm)?nm:"setting_"+L(r[1]);
                // The value as its word where the setting has words for it, else as a number.
                long v=L(r[2]);
                // The range check guards the int cast. For example, match_stagetype with value 2
                // gives "KO2LEGS", while a value with no word, such as 9, is written as "9".
                string w=words.TryGetValue(name,out var vs)&&v>=int.MinValue&&v<=int.MaxValue&&vs.TryGetValue((int)v,out var vw)?vw:v.ToString(inv);
                return string.Format("{0},{1},{2}",L(r[0]),name,w); }).ToList();

            // Writes r[2] before r[1], so the text order differs from the column order.
            cd["advancement"]=Rows("ADVANCEMENT").Select(r=>string.Format("{0},{1},{2},{3}",L(r[0]),L(r[2]),L(r[1]),L(r[3]))).ToList();

            // SCHEDULING has seven columns; Take(6) drops the last, the used flag.
            cd["schedule"]=Rows("SCHEDULING").Select(r=>string.Join(",",r.Take(6).Select(x=>L(x).ToString(inv)))).ToList();

            cd["standings"]=Rows("STANDINGS").Select(r=>string.Format("{0},{1}",L(r[1]),L(r[3]))).ToList();

            // Unknown function ids become ("?","func_"+id). Columns r[2] to r[5] follow; the flag
            // r[6] is left out.
            cd["tasks"]=Rows("SCRIPTFUNCS").Select(r=>{ var t=Tasks.TryGetValue((int)L(r[1]),out var tk)?tk:("?","func_"+L(r[1]));
                return string.Format("{0},{1},{2},{3},{4},{5},{6}",L(r[0]),t.Item1,t.Item2,L(r[2]),L(r[3]),L(r[4]),L(r[5])); }).ToList();

            cd["initteams"]=Rows("COMPTEAMS").Select(r=>string.Format("{0},{1},{2}",L(r[0]),L(r[1]),L(r[2]))).ToList();
            // Every WEATHER column except the last (flag), the five single-byte columns included.
            cd["weather"]=Rows("WEATHER").Select(r=>string.Join(",",r.Take(r.Length-1).Select(x=>L(x).ToString(inv)))).ToList();
            // The objective number indexes Objectives; for example 17 gives "CHAMPION", while 18
            // or a negative number is written as the number.
            cd["objectives"]=Rows("OBJECTIVES").Select(r=>{long o=L(r[1]);return string.Format("{0},{1},{2}",L(r[0]),o>=0&&o<Objectives.Length?Objectives[o]:o.ToString(inv),L(r[2]));}).ToList();
            cd["compids"]=Rows("STAGEADVANCE").Select(r=>L(r[0]).ToString(inv)).ToList();
            return cd;
        }

        /// <summary>The SCRIPTFUNCS functions by their id: when they run and their name.</summary>
        public static readonly Dictionary<int,(string,string)> Tasks=new Dictionary<int, (string,string)>(){
            {0,("start","FillFromLeague")},{1,("start","FillFromLeagueInOrder")},{2,("start","FillWithTeam")},
            {3,("start","FillFromCompTable")},{5,("start","FillFromCompTableBackupLeague")},
            {6,("start","FillFromCompTablePosBackupSameLeague")},{7,("start","FillFromLeagueMaxFromCountry")},
            {10,("start","FillFromSpecialTeamsWithNation")},{12,("start","FillFromTopCoefficientCountry")},
            {13,("start","FillFromTopYear5CoefficientCountry")},{14,("start","ClearLeagueStats")},
            {15,("end","UpdateTable")},{16,("end","UpdateLeagueStats")},{17,("end","UpdateMultiGroupLeagueStats")},
        };

        /// <summary>The OBJECTIVES names by their number.</summary>
        public static readonly string[] Objectives={"AVOID_RELEGATION","AVOID_LOWLY_FINISH","REACH_PLAYOFFS","REACH_GROUPS","REACH_KNOCKOUT","REACH_ROUND_OF_16","MID_TABLE","REACH_QUARTER_FINALS","HIGH_FINISH","ANY_REGIONAL_CUP_SLOT","SECONDARY_REGIONAL_CUP_SLOT","REACH_SEMI_FINALS","FIGHT_FOR_PROMOTION","PRIMARY_REGIONAL_CUP_SLOT","PROMOTION","REACH_FINALS","FIGHT_FOR_TITLE","CHAMPION"};

        /// <summary>
        /// The first 11 bytes must match the magic in the constructor; the other 7 are kept as
        /// read.
        /// </summary>
        const int Head=18;      // the section's bytes before the first table
        readonly byte[] head, tail; // from offset 0 up to the first table, and from after the last one to the end
        /// <summary>
        /// Filled for every table by the constructor. Rows keep their leading 01 byte; a raw table
        /// is a one-element list holding its block without the 01.
        /// </summary>
        public readonly Dictionary<string,List<byte[]>> T=new Dictionary<string,List<byte[]>>(); // each table's records

        /// <summary>Whether table j starts at q: its 01 byte, its glue and count, then 40 rows starting with 01 — or, past the last table, the end of the data or a 01 byte with a small count behind it.</summary>
        static bool Starts(byte[] d,int q,int j)
        {
            // Past the last table, the tail must be empty or begin with 01 followed by a 4-byte
            // value from 1 to 63.
            if (j>=Tables.Length) return q==d.Length || (q+5<=d.Length && d[q]==1 && BitConverter.ToUInt32(d,q+1) is var n && n>0 && n<64);
            var t=Tables[j];
            if (q>=d.Length || d[q]!=1) return false; q++;
            // A raw table has no rows to check, so the test moves on to whether the following
            // table starts after its block.
            if (t.Fmt==null) return Starts(d,q+t.Size,j+1);
            byte[] glue=Glue(t.Name); for(int k=0;k<glue.Length;k++) if(q+k>=d.Length || d[q+k]!=glue[k]) return false;
            q+=glue.Length + (Counted(t.Name)?4:0);
            // Needs 40 records in a row, each starting with 01. A table with fewer records is not
            // recognized here, which can make Count pass its real end.
            for(int k=0;k<40;k++) if(q+k*t.Size>=d.Length || d[q+k*t.Size]!=1) return false;
            return true;
        }
        /// <summary>
        /// Counts records of table k from p. After each record it asks Starts whether table k+1
        /// begins there, so the first plausible boundary wins. The first position is counted before
        /// any check, so the result is never 0. It throws if the 01 run ends or the data ends
        /// without a boundary.
        /// </summary>
        static int Count(byte[] d,int p,int size,int k)
        {
            int n=0;
            while(p+n*size<d.Length && d[p+n*size]==1){n++;if(Starts(d,p+n*size,k+1))return n;}
            throw new InvalidDataException(Tables[k].Name+": end of the table not found");
        }

        /// <summary>
        /// Errors in layout raise InvalidDataException; data that ends early can also raise index
        /// exceptions from the direct byte reads.
        /// </summary>
        public Fce(byte[] d)
        {
            head=CareerSave.Slice(d,0,Head);
            byte[] magic={1,4,0,0,0,(byte)'m',(byte)'e',(byte)'c',(byte)'f',1,1};
            for(int k=0;k<magic.Length;k++)
                if(head[k]!=magic[k]) throw new InvalidDataException("not the competition engine's section");
            int p=Head;
            foreach (var t in Tables)
            {
                if(d[p]!=1) throw new InvalidDataException($"{t.Name}: no table at {p:x}"); p++;
                // The raw block is taken whole, Size bytes after the 01 byte, without any row
                // checks.
                if(t.Fmt==null){ T[t.Name]=new List<byte[]>{CareerSave.Slice(d,p,t.Size)}; p+=t.Size; continue; }
                byte[] glue=Glue(t.Name); for(int k=0;k<glue.Length;k++) if(d[p+k]!=glue[k]) throw new InvalidDataException(t.Name+": unexpected bytes before its rows"); p+=glue.Length;
                int count;
                // Counted tables give their count as a 4-byte integer read with BitConverter.
                // Uncounted tables are measured by Count using the table's position in Tables.
                if(Counted(t.Name)){ count=BitConverter.ToInt32(d,p); p+=4; }
                else count=Count(d,p,t.Size,Array.IndexOf(Tables,t));
                // The long cast keeps count*Size from overflowing int before the bounds check,
                // e.g. 40,000,000 rows of 64 bytes.
                if(count<0 || p+(long)count*t.Size>d.Length) throw new InvalidDataException($"{t.Name}: {count} rows do not fit");
                var list=new List<byte[]>(count);
                for(int k=0;k<count;k++){ if(d[p+k*t.Size]!=1) throw new InvalidDataException(t.Name+": a row does not start with 01"); list.Add(CareerSave.Slice(d,p+k*t.Size,t.Size)); }
                T[t.Name]=list; p+=count*t.Size;
            }
            // Everything after DEEPSIM is kept as raw bytes and written back unchanged by Build.
            tail=CareerSave.Slice(d,p,d.Length-p);
        }

        /// <summary>How many rows a table's limit counts beyond the rows it holds.</summary>
        public static int RowsLess(string name)
        {
            // Only SCRIPTFUNCS gets one extra row; every other table gets none.
            return name=="SCRIPTFUNCS" ? 1 : 0;
        }

        /// <summary>The bytes a table's rows come behind, after its 01 byte.</summary>
        static byte[] Glue(string name)
        {
            // Glue and Counted must stay in step with each other, since the constructor, Starts
            // and Build all use both.
            return name=="STANDINGS" ? new byte[]{1} : name=="STATISTICS" ? new byte[]{1,1} : new byte[0];
        }
        /// <summary>Whether a table has a row count behind its glue.</summary>
        static bool Counted(string name)
        {
            return name=="STANDINGS" || name=="STATISTICS";
        }

        /// <summary>A table's layout by its name.</summary>
        public static Spec SpecOf(string name)
        {
            // Throws KeyNotFoundException for a name not in Tables.
            return ByName[name];
        }
        /// <summary>The whole section again: head, tables and tail.</summary>
        public byte[] Build()
        {
            // Mirrors the constructor. A counted table's count is written from its list, so adding
            // or removing rows in T keeps it right. Uncounted tables are found again only by the
            // next-table probe, so their rows must still start with 01.
            using(var s=new MemoryStream()){
                s.Write(head,0,head.Length);
                foreach(var t in Tables){ var list=T[t.Name]; s.WriteByte(1); byte[] glue=Glue(t.Name); s.Write(glue,0,glue.Length);
                    if(Counted(t.Name)) s.Write(BitConverter.GetBytes(list.Count),0,4);
                    // Every entry must be exactly Size bytes; for a raw table that is its block.
                    foreach(var r in list){ if(r.Length!=t.Size) throw new InvalidDataException(t.Name+": a row of another size"); s.Write(r,0,r.Length); } }
                s.Write(tail,0,tail.Length);
                return s.ToArray();
            }
        }

        /// <summary>One record's columns, as numbers and byte-runs.</summary>
        public object[] Unpack(string name,byte[] row)
        {
            // Reads from offset 1, past the 01 byte, using BitConverter's byte order. Integers
            // come back boxed as long and s columns as byte arrays. For example a COMPAVGS row
            // gives [long, 5-byte run, long].
            var f=Formats[name];
            var v=new object[f.Length];
            int q=1;
            for(int i=0;i<f.Length;i++)
                switch(f[i].type){
                    case 'B': v[i]=(long)row[q]; q++; break;
                    case 'b': v[i]=(long)(sbyte)row[q]; q++; break;
                    case 'H': v[i]=(long)BitConverter.ToUInt16(row,q); q+=2; break;
                    case 'h': v[i]=(long)BitConverter.ToInt16(row,q); q+=2; break;
                    case 'I': v[i]=(long)BitConverter.ToUInt32(row,q); q+=4; break;
                    case 'i': v[i]=(long)BitConverter.ToInt32(row,q); q+=4; break;
                    case 's': v[i]=CareerSave.Slice(row,q,f[i].len); q+=f[i].len; break;
                }
            return v;
        }

        /// <summary>A record off its columns - only a number that fits its column, or bytes cut to the column's width.</summary>
        public byte[] Pack(string name,params object[] v)
        {
            // v needs one value per expanded column, so a "5B" part takes five values.
            var f=Formats[name];
            if(v.Length!=f.Length) throw new InvalidDataException($"{name}: {v.Length} columns, expected {f.Length}");
            var row=new byte[ByName[name].Size];
            row[0]=1;
            int q=1;
            for(int i=0;i<f.Length;i++){
                // A shorter run leaves the rest zero and a longer one is cut. A run that fills the
                // column has no ending 00, so TextOf reads all of it.
                if(f[i].type=='s'){ var txt=(byte[])v[i]; Buffer.BlockCopy(txt,0,row,q,Math.Min(txt.Length,f[i].len)); q+=f[i].len; continue; }
                // Convert.ToInt64 accepts any numeric type, and numeric strings read with the
                // invariant culture.
                long n=Convert.ToInt64(v[i],CultureInfo.InvariantCulture), lo,hi; int w;
                switch(f[i].type){
                    case 'B': lo=0;hi=255;w=1;break;
                    case 'b': lo=-128;hi=127;w=1;break;
                    case 'H': lo=0;hi=65535;w=2;break;
                    case 'h': lo=-32768;hi=32767;w=2;break;
                    case 'I': lo=0;hi=uint.MaxValue;w=4;break;
                    // The default case is 'i', a signed 4-byte column.
                    default:  lo=int.MinValue;hi=int.MaxValue;w=4;break;
                }
                if(n<lo||n>hi) throw new InvalidDataException($"{name}: {n} does not fit in column {i}");
                // Writes least-significant byte first. Negative values come out in two's
                // complement, e.g. -2 in an h column gives FE FF.
                for(int k=0;k<w;k++) row[q+k]=(byte)(n>>(8*k));
                q+=w;
            }
            return row;
        }

        /// <summary>An empty record — the 01 byte, the columns all zero.</summary>
        public byte[] Empty(string name)
        {
            // Under Used's last-byte rule such a row counts as unused. An ACTIVETEAMS row with a 0
            // team is counted as used, since only FF in all four bytes marks it unused.
            var r=new byte[ByName[name].Size]; r[0]=1; return r;
        }

        /// <summary>The rows that mean something.</summary>
        public List<int> Used(string name)
        {
            var list=T[name]; var u=new List<int>();
            for(int i=0;i<list.Count;i++){ var r=list[i];
                bool used;
                switch(name){
                    // Bytes 2 to 5 are the i column of "BiB".
                    case "ACTIVETEAMS": used=r[2]!=0xFF||r[3]!=0xFF||r[4]!=0xFF||r[5]!=0xFF; break; // an unused row has all four team boxes at -1
                    case "STADIUM": case "DEEPSIM": case "X10000": used=r.Skip(1).Any(b=>b!=0); break; // anything but zero behind the 01 byte
                    // Bytes 1 and 2 are the record's first column, the H of "H60sB".
                    case "STATISTICS": used=r[1]!=0 || r[2]!=0; break;
                    // Every table reaching this case has a format ending in B, so this reads that
                    // last column.
                    default: used=r[r.Length-1]!=0; break;                                              // with a flag in the last byte
                }
                if (used) u.Add(i);
            }
            return u;
        }

        /// <summary>The used records off their columns, in the table's order.</summary>
        public List<object[]> Rows(string name)
        {
            var list=T[name];
            // Row positions are kept in table order, but the result does not say which stored rows
            // they came from.
            return Used(name).Select(i=>Unpack(name,list[i])).ToList();
        }

        /// <summary>A table's row count plus the rows its limit counts beyond it.</summary>
        public int Limit(string name)
        {
            return T[name].Count+RowsLess(name);
        }

        /// <summary>One text off its bytes, up to the 00 that ends it.</summary>
        public static string TextOf(object b)
        {
            // For example bytes 41 42 00 43 give "AB"; with no 00 the whole run is used.
            var s=(byte[])b; int q=Array.IndexOf(s,(byte)0);
            return EaDb.Latin1.GetString(s,0,q<0?s.Length:q);
        }
        public static long L(object o) { return (long)o; } // every integer column comes back as a long, whatever its width

        /// <summary>The competition objects by id: their kind, their parent's id, their name and their comment.</summary>
        public Dictionary<int,(int kind,int parent,string name,string comment)> Objects()
        {
            var o=new Dictionary<int,(int,int,string,string)>();
            // Uses the same columns as the compobj text in Compdata. A repeated id keeps the last
            // row.
            foreach(var r in Rows("COMPOBJECTS")) o[(int)L(r[1])]=((int)L(r[2]),(int)L(r[3]),TextOf(r[4]),TextOf(r[5]));
            return o;
        }

        /// <summary>Each object's path: objects of kind 4 or 5 are put behind their parent's path, at most eight links deep; all others are their name alone.</summary>
        public Dictionary<int,string> Paths()
        {
            var objs=Objects();
            var o=new Dictionary<int,string>();
            // Results are cached in o, so each object is resolved once, and a parent's path is
            // reused by all its children.
            string path(int i,int depth){
                if(o.TryGetValue(i,out var p)) return p;
                var x=objs[i];
                // For example, kind 5 "Stage1" with parent kind 4 "Cup", whose parent is kind 1
                // "EU", gives "EU/Cup/Stage1". A missing parent gives the bare name, and the depth
                // cap ends parent loops.
                return o[i]=x.kind==4 || x.kind==5 ? objs.ContainsKey(x.parent) && depth<8 ? path(x.parent,depth+1)+"/"+x.name : x.name : x.name;
            }
            foreach(var i in objs.Keys) path(i,0);
            return o;
        }
    }
}
