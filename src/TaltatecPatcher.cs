/*
 * Keeps a game installation in versioned folders under one root and moves it to a newer release
 * published on an update channel. Check decides the mode: without current.json the install is
 * portable and runs from payload, otherwise it runs from versions/<current>. It then verifies the
 * realm profile and installed files and fetches the channel. A newer compatible release is built
 * in a staging folder, from unchanged local files plus downloaded ones, then moved into place and
 * made active by replacing current.json. Rollback swaps the active and previous versions, and
 * Launch needs the Ready flag that Check or Rollback sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// One manifest row: a forward-slash relative path, its lowercase hex SHA-256 and its exact byte
/// size.
/// </summary>
public sealed class TaltatecFile { public string path; public string sha256; public long bytes; }
public sealed class TaltatecManifest { public int schema; public string entry; public TaltatecFile[] files; }
/// <summary>
/// Contents of current.json: the active version folder name and the one it replaced, which Rollback
/// returns to.
/// </summary>
public sealed class TaltatecState { public int schema; public string brand; public string current; public string previous; }
/// <summary>
/// The channel document: manifestSha256 pins the downloaded manifest, and compatible lists the
/// installed versions allowed to patch in place.
/// </summary>
public sealed class TaltatecChannel { public int schema; public int launcherVersion; public string brand; public string version; public string manifestSha256; public string manifestUrl; public string filesBase; public string[] compatible; }

public sealed class TaltatecPatchEngine {
 public const string ChannelUrl="https://updates.example/updates/stable.json";
 /// <summary>
 /// Version is set as a side effect of CurrentManifest and of a successful patch or rollback, and
 /// Launch refuses to start unless Ready is true.
 /// </summary>
 public string Root{get;private set;} public string Version{get;private set;} public bool Portable{get;private set;} public bool Ready{get;private set;} public bool GameRunning{get;private set;}
 /// <summary>
 /// FetchOverride replaces the network inside Fetch. Progress receives a message and a percentage
 /// from 0 to 100, and its default empty delegate lets callers invoke it without a null check.
 /// </summary>
 public Func<string,byte[]> FetchOverride; public Action<string,int> Progress = delegate{};
 readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=64*1024*1024};
 /// <summary>
 /// One buffer per thread, because PrepareFiles runs up to four CopyChecked calls at once.
 /// </summary>
 static readonly ThreadLocal<byte[]> CopyBuffer=new ThreadLocal<byte[]>(delegate{return new byte[65536];});
 /// <summary>
 /// The trailing separator is trimmed because Child appends one itself for its prefix test. A drive
 /// root is refused: "C:\" trims to "C:", which equals its own trimmed path root, while "C:\Games\"
 /// becomes "C:\Games" and is accepted.
 /// </summary>
 public TaltatecPatchEngine(string root){Root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);if(Root==Path.GetPathRoot(Root).TrimEnd(Path.DirectorySeparatorChar))throw new IOException("Choose an installation folder below a drive root.");}
 public static string Hash(byte[] bytes){using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
 public static string FileHash(string file){using(var s=SHA256.Create())using(var f=File.OpenRead(file))return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Paths must be forward-slash relative paths with no colon, no backslash and no empty, "." or
 /// ".." segment, so "a//b" fails. The resolved full path must still start with root plus a
 /// separator. For example, "data/x.bin" under "C:\Games" gives "C:\Games\data\x.bin".
 /// </summary>
 public static string Child(string root,string rel){if(string.IsNullOrWhiteSpace(rel)||Path.IsPathRooted(rel)||rel.Contains(":")||rel.Contains("\\"))throw new IOException("Invalid patch path.");foreach(var part in rel.Split('/'))if(part=="."||part==".."||part=="")throw new IOException("Patch path traversal.");var full=Path.GetFullPath(Path.Combine(root,rel));if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Patch path escaped its folder.");return full;}
 /// <summary>
 /// A version is exactly 32 lowercase hex characters and doubles as a folder name under versions.
 /// </summary>
 static void VersionGuard(string v){if(v==null||!Regex.IsMatch(v,"^[a-f0-9]{32}$"))throw new IOException("Invalid Taltatec version.");}
 /// <summary>
 /// Accepts only absolute https addresses on the one update host, on the default port and under
 /// /updates/, with no user info, query or fragment.
 /// </summary>
 public static void UrlGuard(string url){Uri u;if(!Uri.TryCreate(url,UriKind.Absolute,out u)||u.Scheme!="https"||u.Host!="updates.example"||!u.IsDefaultPort||!u.AbsolutePath.StartsWith("/updates/",StringComparison.Ordinal)||u.UserInfo!=""||u.Fragment!=""||u.Query!="")throw new IOException("Untrusted update address.");}
 /// <summary>
 /// Validate resolves each row against the working directory only to check the path's shape. It
 /// rejects case-insensitive duplicate paths, sizes outside 0 to 8 GiB, malformed hashes and paths
 /// matching the private-file pattern. The entry executable must also be one of the rows.
 /// </summary>
 public static void Validate(TaltatecManifest manifest){if(manifest==null||manifest.schema!=1||manifest.entry!="InfinityRO.exe"||manifest.files==null||manifest.files.Length==0||manifest.files.Length>200000)throw new IOException("Unsupported patch manifest.");var set=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var f in manifest.files){Child(Path.GetFullPath("."),f.path);if(!set.Add(f.path)||f.bytes<0||f.bytes>8L*1024*1024*1024||f.sha256==null||!Regex.IsMatch(f.sha256,"^[a-f0-9]{64}$")||Regex.IsMatch(f.path,"(^|/)(\\.local|private|.*accounts.*\\.json|mysql-client\\.cnf)(/|$)",RegexOptions.IgnoreCase))throw new IOException("Invalid or private patch entry.");}if(!set.Contains(manifest.entry))throw new IOException("Game executable missing.");}
 /// <summary>
 /// The override skips the network but still goes through UrlGuard and the size cap. Redirects are
 /// not followed, so a 3xx status fails the OK check. An unknown ContentLength (-1) passes the
 /// first check and is caught by the running total. With a sink the body is written there instead
 /// of being held in memory, so a file larger than an array can hold is still downloaded.
 /// </summary>
 byte[] Fetch(string url,long maximum,Stream sink=null){UrlGuard(url);if(FetchOverride!=null){var mocked=FetchOverride(url);if(mocked.Length>maximum)throw new IOException("Update response too large.");if(sink!=null)sink.Write(mocked,0,mocked.Length);return mocked;}ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;var request=(HttpWebRequest)WebRequest.Create(url);request.AllowAutoRedirect=false;request.Timeout=20000;request.ReadWriteTimeout=20000;request.UserAgent="ObreLin-Launcher/1";using(var response=(HttpWebResponse)request.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>maximum)throw new IOException("Invalid update response.");using(var stream=response.GetResponseStream())using(var ms=new MemoryStream()){var output=sink??ms;var buffer=new byte[65536];int n;while((n=stream.Read(buffer,0,buffer.Length))>0){if(output.Length+n>maximum)throw new IOException("Update response too large.");output.Write(buffer,0,n);}return ms.ToArray();}}}
 /// <summary>
 /// current.json must carry schema 1, the expected brand and a well-formed current version, and a
 /// missing file throws from the read. The previous field is only checked by Rollback.
 /// </summary>
 TaltatecState State(){var state=json.Deserialize<TaltatecState>(File.ReadAllText(Path.Combine(Root,"current.json")));if(state==null||state.schema!=1||state.brand!="ObreLin")throw new IOException("This installation belongs to another realm.");VersionGuard(state.current);return state;}
 /// <summary>
 /// Reads current.json on every call, so it follows whatever Activate last wrote.
 /// </summary>
 public string CurrentFolder(){return Portable?Child(Root,"payload"):Child(Root,"versions/"+State().current);}
 /// <summary>
 /// The version name is the first 32 hex characters of the release file's SHA-256. A .release.json
 /// whose hash does not begin with the folder's version is rejected before it is parsed.
 /// </summary>
 TaltatecManifest Installed(string dir,string version){var file=Path.Combine(dir,".release.json");if(!FileHash(file).StartsWith(version,StringComparison.Ordinal))throw new IOException("Installed manifest checksum failed.");var m=json.Deserialize<TaltatecManifest>(File.ReadAllText(file));Validate(m);return m;}
 /// <summary>
 /// In portable mode, manifest.json is accepted only if its hash equals distribution.json's
 /// manifestSha256 and the brand matches. Both branches set Version.
 /// </summary>
 TaltatecManifest CurrentManifest(){if(!Portable){var state=State();Version=state.current;return Installed(CurrentFolder(),state.current);}var bytes=File.ReadAllBytes(Path.Combine(Root,"manifest.json"));var channel=json.Deserialize<TaltatecChannel>(File.ReadAllText(Path.Combine(Root,"distribution.json")));if(channel==null||channel.brand!="ObreLin"||Hash(bytes)!=channel.manifestSha256)throw new IOException("Bundle checksum failed.");VersionGuard(channel.version);Version=channel.version;var m=json.Deserialize<TaltatecManifest>(Encoding.UTF8.GetString(bytes));Validate(m);return m;}
 /// <summary>
 /// realm.json must name the expected realm and carry exactly these three port numbers. A missing
 /// key throws from the dictionary lookup rather than the IOException below.
 /// </summary>
 void Realm(){var realm=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(Root,"realm.json")));if(!realm.ContainsKey("name")||(string)realm["name"]!="ObreLin"||Convert.ToInt32(realm["loginPort"])!=6927||Convert.ToInt32(realm["characterPort"])!=6147||Convert.ToInt32(realm["mapPort"])!=5147)throw new IOException("Separate Taltatec realm profile required.");}
 /// <summary>
 /// Matches by process name, then by full executable path, so the game started from another folder
 /// does not count. A Win32Exception from reading MainModule aborts the check, while
 /// InvalidOperationException is skipped for that process.
 /// </summary>
 bool Running(){var exe=Child(CurrentFolder(),"InfinityRO.exe");foreach(var process in Process.GetProcessesByName("InfinityRO"))using(process)try{if(string.Equals(process.MainModule.FileName,exe,StringComparison.OrdinalIgnoreCase))return true;}catch(Win32Exception){throw new IOException("Cannot check a running game process. Close the game before updating.");}catch(InvalidOperationException){}return false;}
 /// <summary>
 /// A full check covers every row, and a quick check covers only the four core game files. Size is
 /// compared before hashing, so a wrong-size file is never hashed. Progress comes every 256 rows:
 /// 512 of 1000 gives (512*100)/1000 = 51.
 /// </summary>
 void VerifyRows(string folder,TaltatecManifest manifest,bool full){int count=0;foreach(var f in manifest.files){count++;var required=f.path=="InfinityRO.exe"||f.path=="UnityPlayer.dll"||f.path=="InfinityRO_Data/Managed/Assembly-CSharp.dll"||f.path=="InfinityRO_Data/resources.assets";if(full||required){var p=Child(folder,f.path);if(!File.Exists(p)||new FileInfo(p).Length!=f.bytes||FileHash(p)!=f.sha256)throw new IOException("ไฟล์เกมไม่ตรงกับรุ่นที่ตรวจผ่าน: "+f.path);if(full&&count%256==0)Progress("ตรวจไฟล์ "+count.ToString("N0")+" / "+manifest.files.Length.ToString("N0"),(int)((long)count*100/manifest.files.Length));}}Progress("ตรวจไฟล์เรียบร้อย",100);}
 public void Check(bool full){
  // Ready is cleared first so any exception leaves Launch blocked. When the game is running, Ready
  // stays false and no network request is made.
  Ready=false;Portable=!File.Exists(Path.Combine(Root,"current.json"));Realm();var manifest=CurrentManifest();GameRunning=Running();VerifyRows(CurrentFolder(),manifest,full);Ready=!GameRunning;if(GameRunning){Progress("เกมกำลังเปิดอยู่ · ปิดเกมก่อนอัปเดต",100);return;}
  // The channel document is capped at 64 KiB. Only a WebException is treated as offline, which
  // keeps Ready true from the local verification above.
  TaltatecChannel channel;try{Progress("กำลังตรวจแพตช์ล่าสุด…",5);channel=json.Deserialize<TaltatecChannel>(Encoding.UTF8.GetString(Fetch(ChannelUrl,65536)));}catch(WebException){Progress("ตรวจไฟล์รุ่นที่ติดตั้งแล้ว · ติดต่อเว็บแพตช์ไม่ได้ในขณะนี้",100);return;}
  // The manifest hash must begin with the channel version, the same rule Installed applies to
  // .release.json later. An equal version means nothing to download.
  Ready=false;if(channel==null||channel.schema!=1||channel.brand!="ObreLin"||channel.launcherVersion!=1)throw new IOException("Unsupported Taltatec patch channel.");VersionGuard(channel.version);if(channel.manifestSha256==null||!Regex.IsMatch(channel.manifestSha256,"^[a-f0-9]{64}$")||!channel.manifestSha256.StartsWith(channel.version,StringComparison.Ordinal))throw new IOException("Patch checksum failed.");UrlGuard(channel.manifestUrl);UrlGuard(channel.filesBase);if(channel.version==Version){Ready=true;Progress("แพตช์ล่าสุดพร้อมแล้ว · ออกเดินทางได้เลย",100);return;}
  // Portable installs never patch themselves and stay launchable on the old version.
  if(Portable){Ready=true;Progress("มีแพตช์ใหม่ · เปิด Setup เพื่อติดตั้งและอัปเดตอัตโนมัติ",100);return;}
  // Patching in place is allowed only from a version listed in compatible. The manifest must hash
  // to exactly manifestSha256 before it is parsed.
  Ready=false;if(channel.compatible==null||Array.IndexOf(channel.compatible,Version)<0)throw new IOException("รุ่นนี้ต้องดาวน์โหลดชุดติดตั้งใหม่จากเว็บไซต์ Taltatec");var bytes=Fetch(channel.manifestUrl,64*1024*1024);if(Hash(bytes)!=channel.manifestSha256)throw new IOException("Downloaded manifest checksum failed.");var next=json.Deserialize<TaltatecManifest>(Encoding.UTF8.GetString(bytes));Validate(next);
  // FileShare.None makes a second launcher fail to open the lock while Check or Rollback holds it.
  // The running game and current.json are re-checked under the lock. An existing target folder is
  // fully verified and reused. Otherwise free space must cover the sum of row sizes plus 256 MiB,
  // so 3 GiB of files needs 3.25 GiB. The release file is written last, and the folder is moved
  // into place only when complete.
  using(var gate=new FileStream(Path.Combine(Root,".patch-lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){if(Running())throw new IOException("Close the game before patching.");var state=State();if(state.current!=Version)throw new IOException("Active version changed during patch check.");var target=Child(Root,"versions/"+channel.version);var stage=Child(Root,"versions/.patch-"+Guid.NewGuid().ToString("N"));if(Directory.Exists(target)){VerifyRows(target,next,true);}else{long required=256L*1024*1024;foreach(var f in next.files)required+=f.bytes;if(new DriveInfo(Path.GetPathRoot(Root)).AvailableFreeSpace<required)throw new IOException("พื้นที่ไม่พอสำหรับเก็บเกมรุ่นใหม่และรุ่นก่อนหน้า กรุณาเพิ่มพื้นที่ว่างค่ะ");Directory.CreateDirectory(stage);try{PrepareFiles(stage,next,manifest,channel);File.WriteAllBytes(Path.Combine(stage,".release.json"),bytes);Directory.Move(stage,target);}catch{if(Directory.Exists(stage)&&stage.StartsWith(Child(Root,"versions")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))Directory.Delete(stage,true);throw;}}
   // The replaced version becomes previous, so Rollback can return to it.
   state.previous=state.current;state.current=channel.version;Activate(state);Version=state.current;Ready=true;Progress("อัปเดตสำเร็จ · เก็บรุ่นก่อนหน้าไว้แล้ว",100);}
 }
 /// <summary>
 /// Hashes while copying, so one pass both copies and verifies. CreateNew fails instead of
 /// overwriting an existing destination.
 /// </summary>
 static void CopyChecked(string source,string target,TaltatecFile row){if(!File.Exists(source)||new FileInfo(source).Length!=row.bytes)throw new IOException("ไฟล์เดิมไม่ครบ กรุณาติดตั้งเกมใหม่: "+row.path);using(var input=File.OpenRead(source))using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var hasher=SHA256.Create()){var buffer=CopyBuffer.Value;int n;while((n=input.Read(buffer,0,buffer.Length))>0){hasher.TransformBlock(buffer,0,n,null,0);output.Write(buffer,0,n);}hasher.TransformFinalBlock(buffer,0,0);if(BitConverter.ToString(hasher.Hash).Replace("-","").ToLowerInvariant()!=row.sha256)throw new IOException("Original file checksum failed: "+row.path);}}
 /// <summary>
 /// A failure in any worker surfaces as an IOException carrying the first inner exception's
 /// message.
 /// </summary>
 void PrepareFiles(string stage,TaltatecManifest next,TaltatecManifest local,TaltatecChannel channel){
  // Duplicates cannot reach Add because Validate already rejected them. The old folder is resolved
  // once, before the workers start.
  var previous=new Dictionary<string,TaltatecFile>(StringComparer.OrdinalIgnoreCase);foreach(var row in local.files)previous.Add(row.path,row);var oldFolder=CurrentFolder();int done=0;
  try{
   Parallel.ForEach(next.files,new ParallelOptions{MaxDegreeOfParallelism=4},f=>{
    var destination=Child(stage,f.path);Directory.CreateDirectory(Path.GetDirectoryName(destination));TaltatecFile old;var oldPath=Child(oldFolder,f.path);
    // A file is reused only when both hash and size match the old row; otherwise it is downloaded
    // into the stage. The limit f.bytes+1 lets one extra byte through so the length check can
    // reject it: a 100-byte row accepts up to 101 bytes, then fails.
    if(previous.TryGetValue(f.path,out old)&&old.sha256==f.sha256&&old.bytes==f.bytes){CopyChecked(oldPath,destination,f);}
    else{var url=channel.filesBase.TrimEnd('/')+"/"+string.Join("/",Array.ConvertAll(f.path.Split('/'),Uri.EscapeDataString));using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None))Fetch(url,f.bytes+1,output);if(new FileInfo(destination).Length!=f.bytes||FileHash(destination)!=f.sha256)throw new IOException("Downloaded file checksum failed: "+f.path);}
    // Interlocked keeps the count exact across workers, and the last file always reports.
    var value=Interlocked.Increment(ref done);if(value%256==0||value==next.files.Length)Progress("กำลังจัดไฟล์แพตช์ "+value.ToString("N0")+" / "+next.files.Length.ToString("N0"),(int)((long)value*100/next.files.Length));
   });
  }catch(AggregateException e){throw new IOException(e.Flatten().InnerExceptions[0].Message,e);}
 }
 /// <summary>
 /// The new state is written to a temporary file without a byte order mark, then File.Replace swaps
 /// it over current.json. A uniquely named .bak file is kept on each activation.
 /// </summary>
 void Activate(TaltatecState state){var current=Path.Combine(Root,"current.json");var temp=Path.Combine(Root,"current-"+Guid.NewGuid().ToString("N")+".tmp");File.WriteAllText(temp,json.Serialize(state),new UTF8Encoding(false));File.Replace(temp,current,Path.Combine(Root,"activation-"+Guid.NewGuid().ToString("N")+".bak"));}
 /// <summary>
 /// Current and previous are swapped, so a second rollback returns to the newer version. The state
 /// is read under the lock, so a patch that another launcher finished first is not dropped.
 /// </summary>
 public void Rollback(){Ready=false;Realm();if(Running())throw new IOException("Close the game before rollback.");using(var gate=new FileStream(Path.Combine(Root,".patch-lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){var state=State();VersionGuard(state.previous);var previous=Child(Root,"versions/"+state.previous);var manifest=Installed(previous,state.previous);VerifyRows(previous,manifest,true);var swap=state.current;state.current=state.previous;state.previous=swap;Activate(state);Version=state.current;Ready=true;Progress("ย้อนกลับรุ่นที่ตรวจครบแล้ว",100);}}
 /// <summary>
 /// Launch runs the quick check against the active manifest again just before starting, so files
 /// changed after Check are caught.
 /// </summary>
 public void Launch(){if(!Ready||Running())throw new IOException("Wait for patch verification before entering the game.");Realm();VerifyRows(CurrentFolder(),CurrentManifest(),false);var exe=Child(CurrentFolder(),"InfinityRO.exe");
  // Under Mono on Linux a file that a patch copied or downloaded has no execute permission.
  if(Path.DirectorySeparatorChar=='/')using(var chmod=Process.Start("chmod","+x \""+exe+"\""))chmod.WaitForExit();
  // The game runs from the active version folder and is given the realm.json path and fixed window
  // settings.
  var start=new ProcessStartInfo(exe){WorkingDirectory=CurrentFolder(),Arguments="--realm-file \""+Path.Combine(Root,"realm.json")+"\" -screen-fullscreen 0 -screen-width 1600 -screen-height 900",UseShellExecute=false};Process.Start(start);}
}
