/*
 * Repairs an upgrade from the command line by moving user data out of an old program folder, or by
 * clearing install records whose program folder is gone, and it reports the outcome through the
 * exit code. Main either dispatches a stale-record operation to RecoverMissingInstallation or
 * checks the arguments against the registry and the data pointer before calling
 * MigrateBeforeUninstall. Every path is first made canonical by PhysicalPath and compared with
 * Same, Contains or Overlaps. Any failure raises Stop or another exception, which Main turns into
 * code 4. The program's processes are checked both before and during the work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
static class Repair{
internal const string Profile="streamer-ai-assistant",Product="苏语主播助手",Pointer="data-location.txt";
const string Guid="5a3ebe39-9526-53cc-80cd-e2132c6068c9";
/// <summary>
/// Extra free space required when the backup folder shares a drive root with the old program, on
/// top of twice the data size.
/// </summary>
const long InstallHeadroom=2147483648L;
/// <summary>
/// The encoder writes no BOM and throws on invalid bytes, so a malformed pointer file stops the
/// repair instead of being misread.
/// </summary>
static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
sealed class Installation{public string Directory;public Version Version;public bool AllUsers,NativeRegistry;}
/// <summary>
/// Configuration is the roaming profile folder that holds the pointer file. Directory is the data
/// profile folder, and Root is its parent. OriginalPointer holds the pointer file's raw bytes, or
/// null if the file is absent.
/// </summary>
internal sealed class DataLocation{public string Configuration,Root,Directory;public byte[] OriginalPointer;}
/// <summary>
/// BackupFiles maps each path relative to OriginalTree to its SHA-256 hex, or to null for a
/// directory. AssertOriginalTree compares the live tree against it.
/// </summary>
internal sealed class Migration{public string Root,Backup;public Dictionary<string,string> BackupFiles;public string OriginalTree;}
internal sealed class Stop:Exception{internal Stop(string message):base(message){}}
[DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
static extern uint GetLongPathName(string shortPath,StringBuilder result,uint capacity);
static int Main(string[] args){
try{
// Stale operations take exactly one argument and never read the other arguments or the pointer
// checks below.
if(args.Length==1&&(args[0]=="stale-check"||args[0]=="stale-reset"||args[0]=="stale-reset-missing-data"))
 return RecoverMissingInstallation(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Guid,args[0],delegate{AssertClosed(true);});
// A migration needs three arguments: the expected configuration folder, a target folder, and a
// scope word that must be "all" for a machine-wide install.
if(args.Length!=3)return 4;
string appData=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
string localAppData=PhysicalPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
DataLocation data=ReadData(appData);
if(!Same(data.Configuration,PhysicalPath(args[0])))return 4;
Installation installation=FindInstallation(localAppData);
string target=PhysicalPath(args[1],true);
// Version 0.0.0 marks the fallback from FindInstallation, so code 3 means no registered install
// whose folder overlaps the data.
if(installation.Version==new Version(0,0,0)||(installation.AllUsers&&args[2]!="all")||!Overlaps(installation.Directory,data.Directory))return 3;
// A null pointer means the data sits under the default AppData location, so the migration refuses
// to run.
if(data.OriginalPointer==null||Overlaps(installation.Directory,data.Configuration)||Overlaps(target,data.Configuration))return 4;
// Polls up to 31 times at 500 ms, about 15 seconds, for the program to exit before returning 5.
for(int wait=0;;wait++){try{AssertClosed(true);break;}catch(Stop){if(wait>=30)return 5;System.Threading.Thread.Sleep(500);}}
// The target is only checked for overlap. The data is copied into the work folder, and the pointer
// is redirected there.
MigrateBeforeUninstall(data,installation.Directory,target,localAppData,delegate{AssertClosed(true);});
return 0;
}catch(Exception){return 4;}}
/// <summary>
/// Returns 3 when the records do not describe a vanished per-user install, 8 when a drive or the
/// data pointer cannot be checked, 6 or 7 from a check, 4 on refusal, and 0 after clearing.
/// </summary>
internal static int RecoverMissingInstallation(string appData,string localAppData,string keyId,string operation,Action ensureClosed)
{
string install=@"Software\"+keyId;
string uninstall=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\"+keyId;
if(HasMachineInstallation(install,uninstall))return 3;
using(RegistryKey user=RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64))
{
string directory=null,command=null;
using(RegistryKey key=user.OpenSubKey(install)){
using(RegistryKey uninstaller=user.OpenSubKey(uninstall)){
// Both keys absent means there is nothing to clear. A key that is present but lacks its value is
// treated as not matching.
if(key==null&&uninstaller==null)return 3;
directory=key==null?null:key.GetValue("InstallLocation") as string;
command=uninstaller==null?null:uninstaller.GetValue("UninstallString") as string;
if((key!=null&&string.IsNullOrEmpty(directory))||(uninstaller!=null&&string.IsNullOrEmpty(command)))return 3;
}}
string listed=null;
if(command!=null){
// The uninstall string must be a quoted executable followed only by /currentuser. For example, in
// "\"C:\\X\\Uninstall.exe\" /currentuser" close points at the second quote.
int close=command.Length>1&&command[0]=='"'?command.IndexOf('"',1):-1;
if(close<=1||!Same(command.Substring(close+1).Trim(),"/currentuser"))return 3;
listed=command.Substring(1,close-1);
if(!Same(Path.GetFileName(listed),"Uninstall 苏语主播助手.exe"))return 3;
}
string expected=directory==null?Path.GetDirectoryName(listed):directory;
if(!LocalAbsolute(expected))return 3;
if(!DriveAvailable(expected))return 8;
expected=PhysicalPath(expected,true);
if(listed!=null&&!Same(expected,PhysicalPath(Path.GetDirectoryName(listed),true)))return 3;
// Records are stale only if the install folder truly no longer exists. A folder that exists, or an
// unreadable path, returns 3.
if(!PathMissing(expected))return 3;
string profile=PhysicalPath(Path.Combine(appData,Profile),true);
if(Overlaps(expected,profile))return 3;
DataLocation data;
try{data=ReadData(appData,true);}catch(Stop){return 8;}
// The pointer is also cleared, but only when it exists and names a data folder that is now
// missing. Doing that needs the explicit stale-reset-missing-data operation.
bool resetData=data.OriginalPointer!=null&&PathMissing(data.Directory);
if(operation=="stale-check")return resetData?7:6;
if(resetData&&operation!="stale-reset-missing-data")return 4;
ensureClosed();
string root=PhysicalPath(Path.Combine(localAppData,"苏语升级备份",GuidName()),true);
if(Overlaps(root,expected)||Overlaps(root,profile)||Overlaps(root,data.Directory))return 4;
// Each run backs up into a fresh GUID-named folder, which is why CreateNew below cannot collide.
Directory.CreateDirectory(root);
string installWork=directory==null?null:ExportInstallKey(install,root,"安装登记.reg");
string uninstallWork=listed==null?null:ExportInstallKey(uninstall,root,"卸载登记.reg");
string pointer=Path.Combine(data.Configuration,Pointer),pointerWork=Path.Combine(root,"原资料位置.txt");
if(resetData)using(FileStream output=new FileStream(pointerWork,FileMode.CreateNew,FileAccess.Write)){
output.Write(data.OriginalPointer,0,data.OriginalPointer.Length);
output.Flush(true);
}
// Every earlier finding is re-checked just before deletion, so the keys and pointer that were
// backed up are exactly the ones removed.
if(HasMachineInstallation(install,uninstall)
 ||!DriveAvailable(expected)||!Same(expected,PhysicalPath(expected,true))||!PathMissing(expected)
 ||(resetData&&(!DriveAvailable(data.Directory)||!Same(data.Directory,PhysicalPath(data.Directory,true))||!PathMissing(data.Directory)))
 ||!SameInstallValue(user,install,"InstallLocation",directory)
 ||!SameInstallValue(user,uninstall,"UninstallString",command)
 ||!(ReadPointer(pointer)??new byte[0]).SequenceEqual(data.OriginalPointer??new byte[0]))return 4;
ensureClosed();
bool changed=false,installerRemoved=false,uninstallerRemoved=false;
try{
// The flags record each completed step, so the handler below restores only what was actually
// removed.
if(resetData){File.Delete(pointer);changed=true;}
if(installWork!=null){user.DeleteSubKeyTree(install);installerRemoved=true;}
if(uninstallWork!=null){user.DeleteSubKeyTree(uninstall);uninstallerRemoved=true;}
}catch{
// Nested finally blocks make sure each restore is attempted even if an earlier one throws. The
// original exception is then rethrown.
try{if(installerRemoved)RunReg("import \""+installWork+"\"");}
finally{try{if(uninstallerRemoved)RunReg("import \""+uninstallWork+"\"");}
finally{if(changed)File.Copy(pointerWork,pointer);}}
throw;
}
return 0;
}
}
/// <summary>
/// Any machine-wide record in either registry view means the install is not per-user, and the stale
/// operations then refuse.
/// </summary>
static bool HasMachineInstallation(string installKey,string uninstallKey){
foreach(RegistryView view in new[]{RegistryView.Registry64,RegistryView.Registry32})
using(RegistryKey machine=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,view)){
using(RegistryKey application=machine.OpenSubKey(installKey))
using(RegistryKey uninstaller=machine.OpenSubKey(uninstallKey))
if(application!=null||uninstaller!=null)return true;
}
return false;
}
/// <summary>
/// A null expected value means the key must still be absent. Otherwise the key must exist and hold
/// the same value, compared case-insensitively.
/// </summary>
static bool SameInstallValue(RegistryKey registry,string key,string name,string expected){
using(RegistryKey subKey=registry.OpenSubKey(key))
return expected==null?subKey==null:subKey!=null&&Same(subKey.GetValue(name) as string,expected);
}
static bool LocalAbsolute(string filename){
return !string.IsNullOrEmpty(filename)&&filename.Length>=3&&char.IsLetter(filename[0])&&filename[1]==':'&&filename[2]=='\\';
}
static bool DriveAvailable(string filename){
DriveInfo drive=new DriveInfo(Path.GetPathRoot(filename));
return drive.DriveType==DriveType.Fixed&&drive.IsReady;
}
/// <summary>
/// Other errors, such as access denied, propagate instead of counting as missing.
/// </summary>
static bool PathMissing(string filename){
try{File.GetAttributes(filename);return false;}
catch(FileNotFoundException){return true;}catch(DirectoryNotFoundException){return true;}
}
static string ExportInstallKey(string key,string work,string filename){
string path=Path.Combine(work,filename);
RunReg("export \"HKCU\\"+key+"\" \""+path+"\"");
// An empty export file is treated as a failed backup, even when reg.exe reported success.
if(new FileInfo(path).Length==0)throw new Stop("无法备份旧安装登记。");
return path;
}
static void RunReg(string arguments){
// /reg:64 makes reg.exe export and import the 64-bit view, matching the view this code opens for
// the current user.
ProcessStartInfo info=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"reg.exe"),arguments+" /reg:64"){UseShellExecute=false,CreateNoWindow=true};
using(Process process=Process.Start(info)){process.WaitForExit();if(process.ExitCode!=0)throw new Stop("无法备份或还原旧安装登记。");}
}
internal static void MigrateBeforeUninstall(DataLocation data,string oldProgram,string target,string localAppData,Action ensureClosed){
string work=PhysicalPath(Path.Combine(localAppData,"苏语升级备份",GuidName()),true);
// The work folder must be disjoint from every folder being read or redirected, so a backup can
// never copy into itself.
if(Overlaps(work,target)||Overlaps(work,oldProgram)||Overlaps(work,data.Directory)||Overlaps(work,data.Configuration))throw new Stop("无法找到独立的资料备份目录。");
Directory.CreateDirectory(work);
string identity=IdentityHash(data.Directory);
// status is discarded here, so progress messages are never shown on this path.
Migration migration=PrepareMigration(data,oldProgram,work,delegate(string ignored){});
if(migration==null)throw new Stop("没有已确认的旧资料冲突。");
AssertOriginalTree(migration);
ensureClosed();
// The secure-state file must hash the same in the copy as in the original. A null hash on both
// sides, when the file is absent, also passes.
if(IdentityHash(Path.Combine(migration.Root,Profile))!=identity)throw new Stop("授权文件未通过校验。");
SetDataLocation(data,migration.Root,work);
}
static string GuidName(){return System.Guid.NewGuid().ToString("N");}
/// <summary>
/// Accepts only drive-letter paths and rejects quotes, newlines, NUL, forward slashes and stream
/// colons. Each existing component is then resolved to its long name. Because every component,
/// including the last, must be a non-reparse directory, a file path always throws.
/// </summary>
internal static string PhysicalPath(string value,bool mayBeMissing=false){
if(string.IsNullOrEmpty(value)||value.Length<3||value[1]!=':'||value[2]!='\\'||value.IndexOfAny(new[]{'"','\r','\n','\0','/'})>=0||value.IndexOf(':',2)>=0)throw new Stop("路径不是可核对的本机绝对路径。");
string result=Path.GetFullPath(value),root=Path.GetPathRoot(result);
var drive=new DriveInfo(root);
if(drive.DriveType!=DriveType.Fixed)throw new Stop("发现网络、可移动或不可用的磁盘，请联系负责人核对目录。");
string current=root;
foreach(string component in result.Substring(root.Length).Split(new[]{'\\'},StringSplitOptions.RemoveEmptyEntries)){
// Windows silently strips a trailing dot or space, so two different strings could otherwise name
// one folder.
if(component.EndsWith(".",StringComparison.Ordinal)||component.EndsWith(" ",StringComparison.Ordinal))throw new Stop("目录名称含 Windows 路径别名，请联系负责人核对目录。");
current=Path.Combine(current,component);
FileAttributes attributes;
try{attributes=File.GetAttributes(current);}
catch(FileNotFoundException){if(mayBeMissing)continue;throw;}
catch(DirectoryNotFoundException){if(mayBeMissing)continue;throw;}
if((attributes&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=FileAttributes.Directory)throw new Stop("发现目录链接或路径类型异常，请联系负责人核对目录。");
var buffer=new StringBuilder(32768);
uint chars=GetLongPathName(current,buffer,(uint)buffer.Capacity);
if(chars==0||chars>=buffer.Capacity)throw new Stop("无法核对目录的真实位置。");
current=buffer.ToString();
}
return current;
}
static bool Same(string a,string b){return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);}
internal static bool Contains(string parent,string child){
if(Same(parent,child))return true;
// The separator stops sibling prefixes from matching. For example, C:\A contains C:\A\B but not
// C:\AB.
return child.StartsWith(parent.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase);
}
static bool Overlaps(string a,string b){return Contains(a,b)||Contains(b,a);}
static byte[] ReadPointer(string filename){
FileAttributes attributes;
try{attributes=File.GetAttributes(filename);}
catch(FileNotFoundException){return null;}catch(DirectoryNotFoundException){return null;}
// The size cap keeps a directory, link or oversized file from being taken as the pointer.
if((attributes&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0||new FileInfo(filename).Length>4096)throw new Stop("资料位置文件异常，已停止修复。");
return File.ReadAllBytes(filename);
}
internal static DataLocation ReadData(string appData,bool allowMissing=false){
string configuration=PhysicalPath(Path.Combine(appData,Profile),true);
byte[] pointer=ReadPointer(Path.Combine(configuration,Pointer));
string text=appData;
if(pointer!=null){
// An FF FE prefix selects strict UTF-16LE. Anything else is decoded as strict UTF-8, and a leading
// BOM is then trimmed.
text=pointer.Length>=2&&pointer[0]==0xFF&&pointer[1]==0xFE?new UnicodeEncoding(false,true,true).GetString(pointer,2,pointer.Length-2):Utf8.GetString(pointer);
text=text.TrimStart('\uFEFF').Trim();
}
// Without a pointer file the root is AppData itself. The data folder is always the root plus the
// profile name.
string directory=PhysicalPath(Path.Combine(PhysicalPath(text,allowMissing),Profile),true);
if(!allowMissing&&!Directory.Exists(directory))throw new Stop("找不到原资料目录。请用原来运行软件的 Windows 账号，检查数据盘后再试。");
return new DataLocation{Configuration=configuration,Root=Path.GetDirectoryName(directory),Directory=directory,OriginalPointer=pointer};
}
static Installation FindInstallation(string localAppData){
var found=new List<Installation>();
// All four hive and view combinations are scanned. Because the 64-bit view is visited first, when
// both views return the same entry the 64-bit one is the one kept.
foreach(RegistryHive hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine})foreach(RegistryView view in new[]{RegistryView.Registry64,RegistryView.Registry32}){
using(RegistryKey registry=RegistryKey.OpenBaseKey(hive,view))
using(RegistryKey key=registry.OpenSubKey(@"Software\"+Guid))
using(RegistryKey uninstall=registry.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\"+Guid)){
if(key==null&&uninstall==null)continue;
// A missing uninstall key yields an empty command, which fails the quote check. Only installs with
// an uninstaller are accepted.
string command=uninstall==null?"":uninstall.GetValue("UninstallString") as string ?? "";
int quote=command.Length>1&&command[0]=='"'?command.IndexOf('"',1):-1;
if(quote<=1)throw new Stop("旧安装登记不完整，请联系负责人核对安装目录。");
string listed=command.Substring(1,quote-1);
string registered=key==null?null:key.GetValue("InstallLocation") as string;
string directory=PhysicalPath(string.IsNullOrEmpty(registered)?Path.GetDirectoryName(listed):registered);
// The install folder must not be a drive root, must match the uninstaller's folder, and must hold
// the expected uninstaller file.
if(Same(directory,Path.GetPathRoot(directory))||!Same(PhysicalPath(Path.GetDirectoryName(listed)),directory)||!Same(Path.GetFileName(listed),"Uninstall 苏语主播助手.exe"))throw new Stop("旧安装登记的路径不一致，请联系负责人核对。");
Version version;
if(!Version.TryParse(uninstall.GetValue("DisplayVersion") as string,out version)||!Same(FileVersionInfo.GetVersionInfo(RegularFile(listed)).ProductName,Product))throw new Stop("无法确认旧卸载程序属于苏语主播助手。");
bool all=hive==RegistryHive.LocalMachine;
if(!found.Any(candidate=>candidate.AllUsers==all&&Same(candidate.Directory,directory)&&candidate.Version==version))found.Add(new Installation{Directory=directory,Version=version,AllUsers=all,NativeRegistry=view==RegistryView.Registry64});
}
}
// More than one distinct record is ambiguous, so the repair stops instead of choosing one.
if(found.Count>1)throw new Stop("找到多份安装登记，请联系负责人确认正在使用哪一份。");
if(found.Count==1){if(!found[0].NativeRegistry)throw new Stop("安装登记位于旧的 32 位位置，请联系负责人核对。");return found[0];}
string fallback=PhysicalPath(Path.Combine(localAppData,"Programs",Profile),true);
// A default folder with no registration is unexplained content, so the repair stops. Only an
// absent folder yields the version 0 fallback.
if(Directory.Exists(fallback))throw new Stop("默认软件目录已有文件且缺少安装登记，请联系负责人核对。");
return new Installation{Directory=fallback,Version=new Version(0,0,0)};
}
static string RegularFile(string filename){if((File.GetAttributes(filename)&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new Stop("发现文件链接或路径类型异常，已停止修复。");return filename;}
static void AssertClosed(bool allowInstaller=false){
// When allowInstaller is true the setup process is left out of the list, so the repair can run
// while the installer waits.
string[] names=allowInstaller?new[]{Product,"bratalix-runtime"}:new[]{Product,"bratalix-runtime","苏语主播助手-Setup-1.0.8"};
foreach(string name in names){
Process[] found=Process.GetProcessesByName(name);
foreach(Process process in found)process.Dispose();
if(found.Length>0)throw new Stop("请先完全退出苏语主播助手和安装向导，再双击修复工具。直播中请先保存工作。");
}
}
static string Hash(Stream stream){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");}
static string FileHash(string filename){using(var stream=File.Open(RegularFile(filename),FileMode.Open,FileAccess.Read,FileShare.Read))return Hash(stream);}
static string IdentityHash(string directory){
string auth=PhysicalPath(Path.Combine(directory,"auth"),true);
// Returns null when the file is absent, so callers compare presence as well as content.
string state=Path.Combine(auth,"secure-state.bin");if(!File.Exists(state))return null;return FileHash(state);
}
static Dictionary<string,string> CopyTree(string source,string destination){
Directory.CreateDirectory(destination);var files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
foreach(string sourcePath in Tree(source)){
string relative=sourcePath.Substring(source.Length+1),destinationPath=Path.Combine(destination,relative);
// Directories are recorded with a null hash, so AssertOriginalTree can match them against
// Directory.Exists.
if(Directory.Exists(sourcePath)){Directory.CreateDirectory(destinationPath);files.Add(relative,null);continue;}
// The source stays open with FileShare.Read from hashing through copying, so no writer can change
// it in between. The copy is then hashed again.
using(var input=File.Open(RegularFile(sourcePath),FileMode.Open,FileAccess.Read,FileShare.Read)){
string hash=Hash(input);File.Copy(sourcePath,destinationPath,false);
if(FileHash(destinationPath)!=hash)throw new Stop("资料备份校验失败，原资料位置保持原样。");
files.Add(relative,hash);
}
}
return files;
}
internal static void AssertOriginalTree(Migration migration){
int entries=0;
foreach(string source in Tree(migration.OriginalTree)){
string relative=source.Substring(migration.OriginalTree.Length+1),hash;
// Each live entry must exist in the backup with the same hash. Together with the count check
// below, this catches added, changed and deleted entries.
if(!migration.BackupFiles.TryGetValue(relative,out hash)||((Directory.Exists(source)?null:FileHash(source))!=hash))throw new Stop("备份期间旧目录内容发生变化，请退出软件后重试。");
entries++;
}
if(entries!=migration.BackupFiles.Count)throw new Stop("备份期间旧目录内容发生变化，请退出软件后重试。");
}
internal static Migration PrepareMigration(DataLocation data,string program,string work,Action<string> status){
if(Overlaps(data.Configuration,program))throw new Stop("旧程序目录覆盖了 Windows 配置目录，需要负责人单独迁移。资料尚未改动。");
// A null return means the data and the old program are disjoint, so there is nothing to move.
if(!Overlaps(data.Directory,program))return null;
// The larger of the two folders is backed up whole. If the data folder contains the program, the
// data folder is used; otherwise the program folder is.
string backup=Contains(program,data.Directory)?program:data.Directory;
if(Overlaps(backup,work))throw new Stop("无法在旧目录之外安全保存备份。");
if(!File.Exists(Path.Combine(data.Directory,"auth","secure-state.bin"))
 &&!Directory.Exists(Path.Combine(data.Directory,"data")))throw new Stop("无法确认旧目录中有可迁移的苏语资料，请联系负责人。");
long newSize=Tree(backup).Where(File.Exists).Sum(file=>new FileInfo(file).Length);
// For 1 GiB of files on the program's drive root, this requires 2 GiB plus the 2 GiB headroom. On
// another drive it requires 2 GiB plus 64 MiB. Overflow throws.
RequireSpace(work,checked(newSize*2L+(Same(Path.GetPathRoot(work),Path.GetPathRoot(program))?InstallHeadroom:64L*1024*1024)));
status("正在备份旧目录并逐文件校验。资料较多时请耐心等待。");
string rawBackup=Path.Combine(work,"旧目录备份");
Dictionary<string,string> backupFiles=CopyTree(backup,rawBackup);
string originalDirectory=Same(backup,data.Directory)?rawBackup:Path.Combine(rawBackup,data.Directory.Substring(backup.Length+1));
string suggested=Path.Combine(work,"资料"),suggestedProfile=Path.Combine(suggested,Profile);
status("正在复制并校验新的资料目录。");
// The new data folder is copied from the verified backup, not from the live folder.
CopyTree(originalDirectory,suggestedProfile);
return new Migration{Root=suggested,Backup=rawBackup,BackupFiles=backupFiles,OriginalTree=backup};
}
static void RequireSpace(string path,long size){if(new DriveInfo(Path.GetPathRoot(path)).AvailableFreeSpace<size)throw new Stop("磁盘剩余空间不足。请释放空间后重新运行修复工具。");}
internal static void SetDataLocation(DataLocation data,string root,string work){
string pointer=Path.Combine(data.Configuration,Pointer);
byte[] current=ReadPointer(pointer);
// The pointer must still match what ReadData saw, both in whether it exists and in its bytes, or
// the repair stops.
if(current==null?data.OriginalPointer!=null:data.OriginalPointer==null||!current.SequenceEqual(data.OriginalPointer))throw new Stop("修复期间资料位置已变化，请退出软件后重试。");
// A pointer that already names this root is left as it is.
if(current!=null&&Same(root,data.Root))return;
Directory.CreateDirectory(data.Configuration);
if(current!=null)using(FileStream output=new FileStream(Path.Combine(work,"原资料位置.txt"),FileMode.CreateNew,FileAccess.Write)){
output.Write(current,0,current.Length);
output.Flush(true);
}
string temp=Path.Combine(data.Configuration,".bratalix-repair-"+System.Guid.NewGuid().ToString("N"));
byte[] bytes=Utf8.GetBytes(root+"\r\n");
using(FileStream output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write)){output.Write(bytes,0,bytes.Length);output.Flush(true);}
// The temporary file sits in the same folder as the pointer, so Move or Replace swaps the contents
// in a single rename step.
if(current==null)File.Move(temp,pointer);else File.Replace(temp,pointer,null);
// Never report success without reading the final file back.
if(!bytes.SequenceEqual(ReadPointer(pointer)))throw new Stop("无法回读新的资料位置，请联系负责人。");
}
/// <summary>
/// Yields depth-first, with each folder before its children. Because it is lazy, a link found
/// partway through throws after earlier entries have already been used.
/// </summary>
static IEnumerable<string> Tree(string directory){
foreach(string item in Directory.EnumerateFileSystemEntries(directory)){
FileAttributes attributes=File.GetAttributes(item);
if((attributes&FileAttributes.ReparsePoint)!=0)throw new Stop("备份范围含目录或文件链接，已停止迁移。请联系负责人。");
yield return item;
if((attributes&FileAttributes.Directory)!=0)foreach(string child in Tree(item))yield return child;
}
}
}
