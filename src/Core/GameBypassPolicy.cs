/*
 * Collects game install folders and executables from Steam, Epic, vendor registry keys, launcher
 * folders and uninstall entries, then exposes them as process-path regex patterns and match checks
 * next to fixed game domain lists. Every candidate path goes through NormalizePath, which rejects
 * relative, wildcard, system and overly broad folders, and each set is capped at 512 entries.
 * GameRouteDiagnostics reuses these matchers to count how game connections in a JSON snapshot were
 * routed. HealthCheckPolicy keeps a failure count and revision across Record calls and maps each
 * HTTPS probe result to a status message and retry delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using System.Web.Script.Serialization;
namespace Tortetix.Windows.Core{
public sealed class GameBypassPolicy {
 /// <summary>
 /// MatchesDomain matches each entry and any subdomain of it, so "api.steampowered.com" matches
 /// "steampowered.com".
 /// </summary>
 public static readonly string[] DnsDomains=new string[]{"steampowered.com","steamcommunity.com","steamcontent.com","steamstatic.com","steamserver.net","steamusercontent.com","steam-chat.com","valvesoftware.com","dota2.com","counter-strike.net","steamcdn-a.akamaihd.net","steamuserimages-a.akamaihd.net","epicgames.com","epicgames.dev","epicgamescdn.com","battle.net","battlenet.com","blizzard.com","blzstatic.com","blz-contentstack.com","rockstargames.com","rsg.sc","rockstarcdn.com","ubisoft.com","ubi.com","ubisoftconnect.com","ea.com","origin.com","gog.com","gog-statics.com","riotgames.com","riotcdn.net","valorant.com","leagueoflegends.com","marvelrivals.com","x20na.update.easebar.com","cc.easebar.com"};
 /// <summary>
 /// These match only as whole host names; their subdomains do not match.
 /// </summary>
 public static readonly string[] ExactDomains=new string[]{"who.easebar.com","x20na.appdump.nie.easebar.com","x20naxxlch.appdump.nie.easebar.com"};
 /// <summary>
 /// Folders below which any .exe counts as a game process; stored normalized and deduplicated
 /// case-insensitively.
 /// </summary>
 readonly HashSet<string> roots=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 readonly HashSet<string> executables=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 public int RootCount{get{return roots.Count;}}
 public int ExecutableCount{get{return executables.Count;}}
 /// <summary>
 /// Set when a read failed with an expected error or the discovery time budget ran out.
 /// </summary>
 public bool DiscoveryIncomplete{get;internal set;}
 /// <summary>
 /// A root gives a pattern matching any .exe at any depth below it, e.g. C:\Games\X gives
 /// (?i)^C:\\Games\\X\\.+\.exe$; an executable gives an exact full-path pattern. Sorting keeps the
 /// output order stable whatever the hash set order.
 /// </summary>
 public string[] ProcessPathPatterns{get{return roots.OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).Select(p=>"(?i)^"+Regex.Escape(p)+@"\\.+\.exe$")
   .Concat(executables.OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).Select(p=>"(?i)^"+Regex.Escape(p)+"$")).ToArray();}}
 /// <summary>
 /// Applies the same rule as ProcessPathPatterns without regex, on the raw path; a path written
 /// with forward slashes will not match a root.
 /// </summary>
 public bool MatchesProcess(string path){
  if(String.IsNullOrEmpty(path))return false;
  // The appended backslash keeps root C:\Games\X from matching C:\Games\XY\a.exe.
  return executables.Contains(path)||(path.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)&&roots.Any(root=>path.StartsWith(root+@"\",StringComparison.OrdinalIgnoreCase)));
 }
 public static bool MatchesDomain(string host){
  // The trailing dot of a fully qualified name is dropped, and the "." prefix keeps
  // "notsteampowered.com" from matching.
  if(String.IsNullOrWhiteSpace(host)||host.Length>254)return false;
  host=host.TrimEnd('.');
  return ExactDomains.Any(d=>host.Equals(d,StringComparison.OrdinalIgnoreCase))||DnsDomains.Any(d=>host.Equals(d,StringComparison.OrdinalIgnoreCase)
   ||host.EndsWith("."+d,StringComparison.OrdinalIgnoreCase));
 }
 public bool AddRoot(string path){
  // The cap is checked before adding, so at 512 roots even a duplicate returns false; below the
  // cap a duplicate returns true without changing the count.
  var normalized=NormalizePath(path);if(normalized==null||roots.Count>=512)return false;roots.Add(normalized);return true;
 }
 public bool AddExecutable(string path){
  var normalized=NormalizePath(path);if(normalized==null||!normalized.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||executables.Count>=512)return false;
  executables.Add(normalized);return true;
 }
 /// <summary>
 /// Returns an absolute drive-letter path with slashes turned into backslashes, trailing
 /// backslashes removed and the drive letter uppercased, or null when rejected; "c:/Games/Foo/"
 /// becomes "C:\Games\Foo".
 /// </summary>
 internal static string NormalizePath(string value){
  if(String.IsNullOrWhiteSpace(value)||value.Length>2048)return null;
  value=value.Trim().Replace('/', '\\').TrimEnd('\\');
  // Requires a "X:\" start, which rejects UNC and relative paths; a bare "C:" fails here, so the
  // Substring(3) below cannot run past the end.
  if(!Regex.IsMatch(value,@"^[A-Za-z]:\\")||value.Any(c=>c<32)||value.Substring(2).IndexOf(':')>=0
   ||value.IndexOfAny(new[]{'*','?','"','<','>','|'})>=0)return null;
  var parts=value.Substring(3).Split('\\');
  // Rejects empty segments from doubled backslashes, "." and ".." segments, and segments ending in
  // a space or dot.
  if(parts.Length==0||parts.Any(p=>p.Length==0||p==".."||p=="."||p.EndsWith(" ")||p.EndsWith(".")))return null;
  var first=parts[0].ToLowerInvariant();
  // These top-level folders are rejected at any depth.
  if(first=="windows"||first=="$recycle.bin"||first=="system volume information")return null;
  // Broad single-level folders cannot become roots: "C:\Games" is rejected, "C:\Games\Foo" is
  // accepted.
  if(parts.Length==1&&new[]{"program files","program files (x86)","programdata","users","games","apps","applications",
   "programs","library","downloads","documents","desktop"}.Contains(first))return null;
  if((first=="program files"||first=="program files (x86)")
   &&parts.Length==2&&parts[1].Equals("Common Files",StringComparison.OrdinalIgnoreCase))return null;
  // Rejects "C:\Users", "C:\Users\name", listed profile folders like "C:\Users\name\Documents",
  // any "C:\Users\name\AppData\X" and "C:\Users\name\AppData\X\Programs"; deeper folders pass.
  if(first=="users"&&(parts.Length<3||(parts.Length==3&&
   new[]{"appdata","downloads","documents","desktop","pictures","videos","music","saved games"}.Contains(parts[2].ToLowerInvariant()))
   ||(parts.Length==4&&parts[2].Equals("AppData",StringComparison.OrdinalIgnoreCase))
   ||(parts.Length==5&&parts[2].Equals("AppData",StringComparison.OrdinalIgnoreCase)
     &&parts[4].Equals("Programs",StringComparison.OrdinalIgnoreCase))))return null;
  return Char.ToUpperInvariant(value[0])+value.Substring(1);
 }
 /// <summary>
 /// Lazy iterator: a regex timeout is raised while the caller enumerates, where an enclosing
 /// ReadMetadata catches it.
 /// </summary>
 internal static IEnumerable<string> SteamLibraries(string text){
  if(text==null||text.Length>2097152)yield break;
  // Matches a quoted "path" or numeric key followed by a quoted value, e.g. "path"
  // "D:\\SteamLibrary" gives D:\SteamLibrary after doubled backslashes are collapsed.
  var matches=new Regex("\"(?:path|[0-9]+)\"\\s*\"(?<path>(?:\\\\.|[^\"\\\\])*)\"",
     RegexOptions.IgnoreCase,TimeSpan.FromMilliseconds(100));
  foreach(Match match in matches.Matches(text)){
   var library=SteamContainer(match.Groups["path"].Value.Replace("\\\\","\\"));
   if(library!=null)yield return library;
  }
 }
 /// <summary>
 /// Returns the normalized InstallLocation string of an Epic manifest; missing, non-string or
 /// malformed input gives null, which AddRoot then refuses.
 /// </summary>
 internal static string EpicInstallLocation(string text){
  if(text==null||text.Length>1048576)return null;
  try{
   var serializer=new JavaScriptSerializer{MaxJsonLength=1048576,RecursionLimit=32};
   var root=serializer.Deserialize<Dictionary<string,object>>(text);
   object value;
   return root!=null&&root.TryGetValue("InstallLocation",out value)&&value is string
    ? NormalizePath((string)value):null;
  }catch(ArgumentException){
   return null;
  }catch(InvalidOperationException){
   return null;
  }
 }
 internal static bool GamingPublisher(string value){
  if(String.IsNullOrWhiteSpace(value))return false;
  // Lowercases and strips non-alphanumerics before an exact lookup, so "Epic Games, Inc." becomes
  // "epicgamesinc" and matches, while other names that merely contain a listed name do not.
  var compact=Regex.Replace(value.ToLowerInvariant(),"[^a-z0-9]","");
  return new[]{"valve","valvecorporation","epicgames","epicgamesinc","blizzardentertainment","blizzardentertainmentinc",
   "activision","activisionpublishinginc","rockstargames","rockstargamesinc","ubisoft","ubisoftentertainment",
   "electronicarts","electronicartsinc","gogcom","gogspzoo","riotgames","riotgamesinc"}.Contains(compact);
 }
 /// <summary>
 /// Runs fixed steps in order (Steam URL handler, Steam and vendor registry keys, Epic manifests,
 /// launcher folders, uninstall entries), each wrapped in ReadMetadata so one failed read marks the
 /// result incomplete without stopping the rest. Steps reached after the 1500 ms budget are
 /// skipped.
 /// </summary>
 public static GameBypassPolicy Discover(CancellationToken token){
  var result=new GameBypassPolicy();var clock=Stopwatch.StartNew();
  // Throws on cancellation, otherwise reports whether time remains in the budget.
  Func<bool> available=()=>{token.ThrowIfCancellationRequested();return clock.ElapsedMilliseconds<1500;};
  try{
   // Reads the Steam URL handler's command line; this first step runs without a budget check.
   ReadMetadata(result,()=>{
    using(var classes=RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot,RegistryView.Default))
    using(var command=classes.OpenSubKey(@"steam\shell\open\command")){
     var exe=SteamExecutableFromCommand(StringValue(command,""));
     if(exe!=null)AddSteamInstallation(result,Path.GetDirectoryName(exe));
    }
   });
   foreach(var hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine})
   foreach(var view in new[]{RegistryView.Registry64,RegistryView.Registry32}){
    // The break leaves only the view loop; the next hive breaks at once too, since the budget
    // stays exhausted.
    if(!available())break;
    ReadMetadata(result,()=>{
    using(var registry=RegistryKey.OpenBaseKey(hive,view)){
     ReadMetadata(result,()=>{
      using(var steam=registry.OpenSubKey(@"SOFTWARE\Valve\Steam")){
       // SteamPath is preferred, with InstallPath as fallback.
       var root=SteamContainer(StringValue(steam,"SteamPath")??StringValue(steam,"InstallPath"));
       if(root!=null)AddSteamInstallation(result,root);
      }
     });
     // Each vendor key is scanned for install values down to three subkey levels.
     foreach(var vendor in new[]{@"SOFTWARE\Blizzard Entertainment",@"SOFTWARE\Rockstar Games",@"SOFTWARE\Ubisoft",
      @"SOFTWARE\GOG.com\Games",@"SOFTWARE\Electronic Arts\EA Desktop"})
      ReadMetadata(result,()=>{using(var key=registry.OpenSubKey(vendor))ReadVendorTree(result,key,0,available);});
    }
   });
   }
   var programData=Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
   var manifests=Path.Combine(programData,@"Epic\EpicGamesLauncher\Data\Manifests");
   ReadMetadata(result,()=>{
    if(available()&&Directory.Exists(manifests))
     foreach(var file in Directory.EnumerateFiles(manifests,"*.item").Take(512)){
      if(!available())break;ReadMetadata(result,()=>result.AddRoot(
       EpicInstallLocation(ReadSmallFile(file,1048576))));
     }
   });
   foreach(var programs in new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)})
    foreach(var suffix in new[]{@"Epic Games\Launcher","Battle.net",@"Rockstar Games\Launcher",
     @"Rockstar Games\Social Club",@"Ubisoft\Ubisoft Game Launcher",@"Electronic Arts\EA Desktop","GOG Galaxy"}){
     if(!available())break;var derived=Path.Combine(programs,suffix);
     // Known launcher folders are added only when they exist.
     ReadMetadata(result,()=>{if(Directory.Exists(derived))result.AddRoot(derived);});
    }
   foreach(var hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine})
   foreach(var view in new[]{RegistryView.Registry64,RegistryView.Registry32}){
    if(!available())break;
    ReadMetadata(result,()=>{
    using(var registry=RegistryKey.OpenBaseKey(hive,view))
    using(var uninstall=registry.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")){
     if(uninstall==null)return;
     foreach(var name in uninstall.GetSubKeyNames().Take(2048)){
      if(!available())break;
      ReadMetadata(result,()=>
       {
      using(var key=uninstall.OpenSubKey(name)){
       var publisher=StringValue(key,"Publisher");
       // Steam's own uninstall entry is skipped, so its install folder is not added as a root;
       // Steam is covered by its executables and library folders instead.
       if(GamingPublisher(publisher)&&!String.Equals(StringValue(key,"DisplayName"),"Steam",StringComparison.OrdinalIgnoreCase))
        result.AddRoot(StringValue(key,"InstallLocation"));
      }});
     }
    }
   });
   }
  }catch(OperationCanceledException){
   // Cancellation reaches the caller instead of yielding a partial result.
   throw;
  }catch(Exception exception)when(exception is IOException||exception is UnauthorizedAccessException
   ||exception is System.Security.SecurityException||exception is RegexMatchTimeoutException){
   // Other exception types are not caught and propagate.
   result.DiscoveryIncomplete=true;
  }
  // This final budget check also throws if cancellation arrived meanwhile.
  result.DiscoveryIncomplete|=!available();
  return result;
 }
 /// <summary>
 /// Swallows only the four expected failure kinds and marks the policy incomplete; nesting means a
 /// failure skips just the current item.
 /// </summary>
 internal static void ReadMetadata(GameBypassPolicy policy,Action read){
  try{read();}catch(Exception exception)when(exception is IOException||exception is UnauthorizedAccessException
   ||exception is System.Security.SecurityException||exception is RegexMatchTimeoutException){
   policy.DiscoveryIncomplete=true;
  }
 }
 static void AddSteamLibrary(GameBypassPolicy policy,string library){
  var root=SteamContainer(library);if(root!=null)policy.AddRoot(Path.Combine(root,@"steamapps\common"));
 }
 /// <summary>
 /// Takes a quoted first token, or an unquoted drive path ending in .exe, followed by whitespace or
 /// end; e.g. "C:\Steam\steam.exe" -- "%1" gives C:\Steam\steam.exe. Any other file name returns
 /// null.
 /// </summary>
 internal static string SteamExecutableFromCommand(string command){
  if(String.IsNullOrWhiteSpace(command)||command.Length>4096)return null;
  var match=Regex.Match(command.Trim(),@"^(?:""(?<exe>[^""\r\n]+)""|(?<exe>[A-Za-z]:\\[^""\r\n]*?\.exe))(?=\s|$)",
   RegexOptions.IgnoreCase,TimeSpan.FromMilliseconds(50));
  var normalized=match.Success?NormalizePath(match.Groups["exe"].Value):null;
  return normalized!=null&&String.Equals(Path.GetFileName(normalized),"steam.exe",StringComparison.OrdinalIgnoreCase)
   ?normalized:null;
 }
 static void AddSteamInstallation(GameBypassPolicy policy,string root){
  if(SteamContainer(root)==null)return;
  // These Steam client executables are added whether or not they exist on disk.
  foreach(var relative in new[]{"steam.exe",@"steamservice.exe",@"bin\steamservice.exe",
   @"bin\cef\cef.win7x64\steamwebhelper.exe",@"bin\cef\cef.win7\steamwebhelper.exe",@"bin\cef\cef.win64\steamwebhelper.exe"})
   policy.AddExecutable(Path.Combine(root,relative));
  AddSteamLibrary(policy,root);
  // Both library lists are read; a missing or unreadable file gives null text, which yields no
  // libraries.
  foreach(var metadata in new[]{@"steamapps\libraryfolders.vdf","config\\libraryfolders.vdf"})
   foreach(var library in SteamLibraries(ReadSmallFile(Path.Combine(root,metadata),2097152)))
    AddSteamLibrary(policy,library);
 }
 /// <summary>
 /// Validates a library folder by appending steamapps\common, normalizing, then stripping two
 /// levels: "d:/SteamLibrary/" gives "D:\SteamLibrary". A bare drive such as "D:\" passes, since
 /// "D:\steamapps\common" is acceptable.
 /// </summary>
 internal static string SteamContainer(string path){
  if(String.IsNullOrWhiteSpace(path))return null;
  var common=NormalizePath(path.Trim().Replace('/', '\\').TrimEnd('\\')+@"\steamapps\common");
  return common!=null?Path.GetDirectoryName(Path.GetDirectoryName(common)):null;
 }
 /// <summary>
 /// Reads six install value names at each key and recurses until depth 3, visiting at most 128
 /// children per key while budget remains.
 /// </summary>
 static void ReadVendorTree(GameBypassPolicy policy,RegistryKey key,int depth,Func<bool> available){
  if(key==null||!available())return;
  foreach(var name in new[]{"InstallPath","InstallLocation","InstallFolder","InstallDir","GamePath","path"})
   policy.AddRoot(StringValue(key,name));
  if(depth>=3)return;
  foreach(var child in key.GetSubKeyNames().Take(128)){
   if(!available())break;
   ReadMetadata(policy,()=>
    {using(var nested=key.OpenSubKey(child))ReadVendorTree(policy,nested,depth+1,available);});
  }
 }
 static string StringValue(RegistryKey key,string name){
  // Environment names are not expanded, so a value like "%ProgramFiles%\X" stays literal and
  // NormalizePath rejects it.
  return key!=null?key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames) as string:null;
 }
 static string ReadSmallFile(string path,int limit){
  try{
   // Only files on fixed drives with a normalizable path and a size within the limit are read.
   if(NormalizePath(path)==null||new DriveInfo(Path.GetPathRoot(path)).DriveType!=DriveType.Fixed)return null;
   var info=new FileInfo(path);return info.Exists&&info.Length<=limit?File.ReadAllText(path):null;
  }catch(IOException){
   return null;
  }catch(UnauthorizedAccessException){
   return null;
  }
 }
}
internal static class GameRouteDiagnostics {
 /// <summary>
 /// Expects an object whose "connections" array holds objects with a "metadata" object; any
 /// malformed entry makes the whole snapshot unavailable. Only connections matching a game process
 /// or domain are counted, e.g. output "gameRouteSnapshot=available" followed by lines for direct,
 /// VPN, other and no-process counts.
 /// </summary>
 internal static string Summarize(string json,GameBypassPolicy games){
  if(json==null||json.Length>1048576||games==null)return "gameRouteSnapshot=unavailable";
  try{
   var root=new JavaScriptSerializer{MaxJsonLength=1048576,RecursionLimit=32}
    .Deserialize<Dictionary<string,object>>(json);
   object connectionsValue;
   if(root==null||!root.TryGetValue("connections",out connectionsValue)||!(connectionsValue is System.Collections.ArrayList))
    return "gameRouteSnapshot=unavailable";
   // More than 4096 connections gives a distinct too-large result.
   var connections=(System.Collections.ArrayList)connectionsValue;if(connections.Count>4096)return "gameRouteSnapshot=too-large";
   int direct=0,vpn=0,other=0,noProcess=0;
   foreach(var connectionValue in connections){
    var connection=connectionValue as Dictionary<string,object>;object metadataValue;
    if(connection==null||!connection.TryGetValue("metadata",out metadataValue)||!(metadataValue is Dictionary<string,object>))
     return "gameRouteSnapshot=unavailable";
    var metadata=(Dictionary<string,object>)metadataValue;
    var process=Text(metadata,"processPath");var host=Text(metadata,"host");
    if(games.MatchesProcess(process)||GameBypassPolicy.MatchesDomain(host)){
     // Counted in addition to the route bucket below, not instead of it.
     if(String.IsNullOrEmpty(process))noProcess++;
     object chainsValue;var chains=connection.TryGetValue("chains",out chainsValue)?chainsValue as System.Collections.ArrayList:null;
     // A chain list containing "proxy" counts as VPN even if it also contains "direct".
     if(chains!=null&&chains.OfType<string>().Contains("proxy"))vpn++;
     else if(chains!=null&&chains.OfType<string>().Contains("direct"))direct++;
     else other++;
    }
   }
   return "gameRouteSnapshot=available\r\ngameConnectionsDirect="+direct.ToString(System.Globalization.CultureInfo.InvariantCulture)+
    "\r\ngameConnectionsVpn="+vpn.ToString(System.Globalization.CultureInfo.InvariantCulture)+
    "\r\ngameConnectionsOther="+other.ToString(System.Globalization.CultureInfo.InvariantCulture)+
    "\r\ngameConnectionsNoProcess="+noProcess.ToString(System.Globalization.CultureInfo.InvariantCulture);
  }catch(ArgumentException){
   return "gameRouteSnapshot=unavailable";
  }catch(InvalidOperationException){
   return "gameRouteSnapshot=unavailable";
  }
 }
 static string Text(Dictionary<string,object> value,string key){
  // A missing or non-string value becomes "", which matches neither process nor domain.
  object item;return value.TryGetValue(key,out item)?item as string??"":"";
 }
}
/// <summary>
/// Immutable snapshot of one health decision, including its delay before the next check.
/// </summary>
internal sealed class HealthCheckDecision {
 public string State{get;private set;}
 public string Detail{get;private set;}
 public bool Confirmed{get;private set;}
 public int RetryMilliseconds{get;private set;}
 public int Failures{get;private set;}
 /// <summary>
 /// Compared by HealthCheckPolicy.IsStale to drop decisions older than the one already shown.
 /// </summary>
 public int Revision{get;private set;}
 public HealthCheckDecision(string state,string detail,bool confirmed,int retry,int failures,int revision=0){
  State=state;Detail=detail;Confirmed=confirmed;RetryMilliseconds=retry;Failures=failures;Revision=revision;
 }
}
internal sealed class HealthCheckPolicy {
 /// <summary>
 /// State carried across Record calls: consecutive failures, whether any probe ever succeeded, and
 /// a revision bumped on every call.
 /// </summary>
 int failures;bool everConfirmed;int revision;
 public static HealthCheckDecision Initial(){
  // Revision 0 here, so any Record result, revision 1 or higher, supersedes it.
  return new HealthCheckDecision("checking","Проверяем интернет через VPN",false,0,0,0);
 }
 /// <summary>
 /// Success gives "connected" with a 10000 ms retry and resets failures. The first failure gives
 /// "rechecking" if a success was ever seen, else "checking", with 250 ms; the second gives
 /// "unavailable" with 750 ms, later ones 2000 ms.
 /// </summary>
 public HealthCheckDecision Record(bool verifiedHttps){
  revision++;
  if(verifiedHttps){
   failures=0;everConfirmed=true;
   return new HealthCheckDecision("connected","Интернет проходит через VPN",true,10000,0,revision);
  }
  // The cap keeps the counter from growing without bound.
  failures=Math.Min(failures+1,100);
  if(failures==1)
   return new HealthCheckDecision(everConfirmed?"rechecking":"checking",
    "Ответ VPN пока не получен — повторяем проверку",false,250,failures,revision);
  return new HealthCheckDecision("unavailable",
   "Проверочные HTTPS-запросы через VPN не проходят. Сервер остаётся выбранным; повторяем проверку",
   false,failures==2?750:2000,failures,revision);
 }
 public static bool IsStale(long currentGeneration,int currentRevision,long incomingGeneration,int incomingRevision){
  // Only a strictly older revision in the same generation is stale: current (5,3) with incoming
  // (5,2) is stale, incoming (6,2) or (5,3) is not, and a negative revision never is.
  return currentGeneration==incomingGeneration&&currentRevision>=0&&incomingRevision>=0&&incomingRevision<currentRevision;
 }
}
}
