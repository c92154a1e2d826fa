/*
 * Builds a short text summary of a career save. Of is the entry point: it reads the in-game date
 * from the raw header, then the team, league and club names from the save's embedded databases,
 * and the table position, season and fixtures from the Fce rows. It fills fields one step at a
 * time, so a failure partway still returns what was already found, with the inner error recorded
 * in Error. ToString, Line and NextLine render the filled object through T.S and leave out any
 * part whose field is unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace IxdeTor{sealed class SaveSummary{public string Club,League,Opponent;public int Place,Points,Played,Season;public long LastMatch,NextMatch;public DateTime? GameDate;public string Error;public long Team=-1;private static readonly Dictionary<long,string> Names=new Dictionary<long,string>{{10,"Eredivisie"},{3300,"Keuken Kampioen Divisie"},{3320,"Tweede Divisie"}};
 /// <summary>
 /// Shared across calls and loaded lazily in Of; RowsBy reads it, so it must be set before RowsBy
 /// runs.
 /// </summary>
 static Dictionary<string,EaMetaTable> meta;
 /// <summary>
 /// Maps each field's shortname to its long name and range low bound, then decodes every live row
 /// of the table in each database. The result is keyed by the key column as invariant text; a later
 /// database overwrites an earlier row with the same key, and an unknown table yields an empty
 /// dictionary.
 /// </summary>
 static Dictionary<string,Dictionary<string,object>> RowsBy(List<SquadDb> dbs,string table,string key){var r=new Dictionary<string,Dictionary<string,object>>();EaMetaTable mt;if(!meta.TryGetValue(table,out mt))return r;var want=new Dictionary<string,(string name,long lo)>();foreach(var n in mt.FieldOrder){var f=mt.Fields[n];want[f["shortname"]]=(n,EaMeta.RangeLow(f));}
  // Type 3 is a bit-packed integer shifted by the low bound, so raw 7 with low bound -5 gives 2.
  // Type 0 is UTF-8 text that ends at the first zero byte, and its width is clamped to the row
  // length.
  foreach(var db in dbs){var t=db.Table(mt.Short);if(t==null)continue;foreach(var live in t.Live){var row=new Dictionary<string,object>();foreach(var f in t.Fields){(string name,long lo) w;if(!want.TryGetValue(f.Short,out w))continue;if(f.Type==3)row[w.name]=(long)EaRows.GetBits(live,f.Bit,f.Bits)+w.lo;else if(f.Type==0){int o=f.Bit/8,n=Math.Max(0,Math.Min(f.Bits/8,live.Length-o));int z=Array.IndexOf(live,(byte)0,o,n);row[w.name]=System.Text.Encoding.UTF8.GetString(live,o,(z<0?o+n:z)-o);}}object k;if(row.TryGetValue(key,out k)&&k!=null)r[Convert.ToString(k,System.Globalization.CultureInfo.InvariantCulture)]=row;}}
  return r;}
 /// <summary>
 /// Gives -1 for a null row, a missing field or a non-integer value.
 /// </summary>
 static long Num(Dictionary<string,object> r,string f){object v;return r!=null&&r.TryGetValue(f,out v)&&v is long?(long)v:-1;}
 /// <summary>
 /// The date and team are read before anything else, so a negative team returns with only the date
 /// set.
 /// </summary>
 internal static SaveSummary Of(CareerSave save,Fce fce){var s=new SaveSummary();try{s.GameDate=HeaderDate(save.Data);s.Team=SaveCrests.TeamOf(fce);if(s.Team<0)return s;
  long league=-1;
  // From here any exception is summarised in Error (type, message, first stack line) while fields
  // already filled are kept.
  try{if(meta==null)meta=SaveAddLeague.BuiltInMeta();var dbs=save.Databases();
   var teams=RowsBy(dbs,"teams","teamid");Dictionary<string,object> row;
   if(teams.TryGetValue(s.Team.ToString(System.Globalization.CultureInfo.InvariantCulture),out row)){object v;s.Club=row.TryGetValue("teamname",out v)?v as string:null;}
   var links=RowsBy(dbs,"leagueteamlinks","teamid");Dictionary<string,object> lk;
   if(links.TryGetValue(s.Team.ToString(System.Globalization.CultureInfo.InvariantCulture),out lk))league=Num(lk,"leagueid");
   var leagues=RowsBy(dbs,"leagues","leagueid");Dictionary<string,object> lg;
   if(league>=0&&leagues.TryGetValue(league.ToString(System.Globalization.CultureInfo.InvariantCulture),out lg)){object v;s.League=lg.TryGetValue("leaguename",out v)?v as string:null;}
   // The built-in names win over the database name for these three league ids.
   string builtin;if(Names.TryGetValue(league,out builtin))s.League=builtin;
   var st=fce.Rows("STANDINGS");var paths=fce.Paths();
   var mine=st.Where(r=>Fce.L(r[2])==s.Team).ToList();
   if(league>=0){var top="C"+league.ToString(System.Globalization.CultureInfo.InvariantCulture)+"/S1/";
    // Takes the team's standings row whose group path starts with the league's first stage; league
    // 10 gives "C10/S1/".
    var group=mine.FirstOrDefault(r=>paths.TryGetValue((int)Fce.L(r[1]),out var p)&&p.StartsWith(top,StringComparison.Ordinal));
    if(group!=null){long g=Fce.L(group[1]);
     // Sorts by points, then goal difference, then goals for. Goals for is columns 7+12, goals
     // against is 8+13, and played is the sum of six result columns. So 30 points with +5 ranks
     // above 30 points with +2.
     var rows=st.Where(r=>Fce.L(r[1])==g&&Fce.L(r[2])>=0).Select(r=>(team:Fce.L(r[2]),pts:Fce.L(r[14]),diff:Fce.L(r[7])+Fce.L(r[12])-Fce.L(r[8])-Fce.L(r[13]),gf:Fce.L(r[7])+Fce.L(r[12]),played:Fce.L(r[4])+Fce.L(r[5])+Fce.L(r[6])+Fce.L(r[9])+Fce.L(r[10])+Fce.L(r[11]))).OrderByDescending(x=>x.pts).ThenByDescending(x=>x.diff).ThenByDescending(x=>x.gf).ToList();
     int i=rows.FindIndex(x=>x.team==s.Team);if(i>=0){s.Place=i+1;s.Points=(int)rows[i].pts;s.Played=(int)rows[i].played;}
     long comp=paths.Where(kv=>kv.Value=="C"+league.ToString(System.Globalization.CultureInfo.InvariantCulture)).Select(kv=>(long)kv.Key).DefaultIfEmpty(-1).First();
     // The season is the highest column-5 value among the STAGEADVANCE rows of that competition,
     // or 0 if there are none.
     long season=fce.Rows("STAGEADVANCE").Where(r=>Fce.L(r[0])==comp).Select(r=>Fce.L(r[5])).DefaultIfEmpty(0).Max();
     s.Season=(int)season;}
   }
   // The team's standing slots identify its fixtures, which list their two sides in columns 5 and
   // 8.
   var slots=new HashSet<long>(mine.Select(r=>Fce.L(r[0])));
   var teamOfSlot=st.GroupBy(r=>Fce.L(r[0])).ToDictionary(g=>g.Key,g=>Fce.L(g.First()[2]));
   var fx=fce.Rows("FIXTURES").Where(r=>slots.Contains(Fce.L(r[5]))||slots.Contains(Fce.L(r[8]))).ToList();
   // Column 11 being nonzero marks a played fixture; column 3 holds a yyyymmdd date.
   s.LastMatch=fx.Where(r=>Fce.L(r[11])!=0).Select(r=>Fce.L(r[3])).DefaultIfEmpty(0).Max();
   var next=fx.Where(r=>Fce.L(r[11])==0).OrderBy(r=>Fce.L(r[3])).ThenBy(r=>Fce.L(r[4])).FirstOrDefault();
   // The opponent is whichever side is not one of the team's slots.
   if(next!=null){s.NextMatch=Fce.L(next[3]);long opp=slots.Contains(Fce.L(next[5]))?Fce.L(next[8]):Fce.L(next[5]);
    if(teamOfSlot.TryGetValue(opp,out long ot)&&teams.TryGetValue(ot.ToString(System.Globalization.CultureInfo.InvariantCulture),out var o)){object v;s.Opponent=o.TryGetValue("teamname",out v)?v as string:null;}}
  }catch(Exception e){s.Error=e.GetType().Name+": "+e.Message+" "+(e.StackTrace??"").Split('\n').FirstOrDefault();}
 }catch(Exception){}return s;}
 /// <summary>
 /// Reads a length at offset 10 and scans for the first "LTLE" tag within it. Bytes 25–27 after the
 /// tag are day, month and year minus 2000, so 15, 8, 24 gives 15 Aug 2024. Only the first tag is
 /// tried.
 /// </summary>
 internal static DateTime? HeaderDate(byte[] d){
  try{int ofs=BitConverter.ToInt32(d,10);int end=Math.Min(d.Length,18+ofs);
   for(int i=18;i+28<=end;i++)if(d[i]=='L'&&d[i+1]=='T'&&d[i+2]=='L'&&d[i+3]=='E'){
    int day=d[i+25],mon=d[i+26],yy=2000+d[i+27];
    if(day>=1&&day<=31&&mon>=1&&mon<=12&&yy>=2020&&yy<=2099&&day<=DateTime.DaysInMonth(yy,mon))return new DateTime(yy,mon,day);
    break;}
  }catch(Exception){}return null;}
 /// <summary>
 /// 20240815 formats as 15 Aug 2024; zero, negative or invalid values give null.
 /// </summary>
 static string Day(long ymd){if(ymd<=0)return null;try{var d=new DateTime((int)(ymd/10000),(int)(ymd/100%100),(int)(ymd%100));return d.ToString("d MMM yyyy",T.Culture);}catch(Exception){return null;}}
 public override string ToString(){var parts=new List<string>();
  string league=Club;
  // A place with no matches played is shown as "not started yet".
  if(League!=null)league=(league!=null?league+" · ":"")+League+(Place>0&&Played>0?T.S(", "+Place+"e met "+Points+" punten na "+Played+" duels",", "+Ordinal(Place)+" with "+Points+" points from "+Played+" matches"):Place>0?T.S(", nog niet begonnen",", not started yet"):"");
  if(league!=null)parts.Add(league);
  // A season of 2024 prints as 2024/25.
  if(Season>2000)parts.Add(T.S("seizoen ","season ")+string.Format("{0}/{1:00}",Season,(Season+1)%100));
  if(GameDate!=null)parts.Add(T.S("in het spel ","in the game ")+GameDate.Value.ToString("d MMM yyyy",T.Culture));
  string last=Day(LastMatch),next=Day(NextMatch);
  if(last!=null)parts.Add(T.S("laatste wedstrijd ","last match ")+last);
  if(next!=null)parts.Add(T.S("volgende ","next ")+next+(Opponent!=null?T.S(" tegen "," against ")+Opponent:""));
  return string.Join(" · ",parts);}
 public string Line(){var parts=new List<string>();
  if(Club!=null)parts.Add(Club);
  if(League!=null)parts.Add(League);
  if(Place>0&&Played>0)parts.Add(T.S(Place+"e",Ordinal(Place)));
  if(Season>2000)parts.Add(string.Format("{0}/{1:00}",Season,(Season+1)%100));
  return parts.Count>0?string.Join(" · ",parts):null;}
 public string NextLine(){var parts=new List<string>();
  if(GameDate!=null)parts.Add(T.S("In het spel ","In the game ")+GameDate.Value.ToString("d MMM yyyy",T.Culture));
  if(NextMatch>0&&Opponent!=null)parts.Add(T.S("volgende: ","next: ")+Opponent+" ("+ShortDay(NextMatch)+")");
  else if(NextMatch>0)parts.Add(T.S("volgende wedstrijd ","next match ")+ShortDay(NextMatch));
  return parts.Count>0?string.Join(" · ",parts):null;}
 /// <summary>
 /// Falls back to the raw number when the value is not a valid date.
 /// </summary>
 static string ShortDay(long ymd){try{var d=new DateTime((int)(ymd/10000),(int)(ymd/100%100),(int)(ymd%100));return d.ToString("d MMM",T.Culture);}catch(Exception){return ymd.ToString(System.Globalization.CultureInfo.InvariantCulture);}}
 /// <summary>
 /// 11 to 13 take "th", so 22 gives 22nd and 112 gives 112th.
 /// </summary>
 static string Ordinal(int n)=>n+(n%100>=11&&n%100<=13?"th":n%10==1?"st":n%10==2?"nd":n%10==3?"rd":"th");
}}
