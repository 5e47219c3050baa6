/*
 * Checks a game folder and the launcher's own files against SHA-256 manifests read through
 * LocalJson, and runs PowerShell scripts that exchange JSON lines. The static Installation checks
 * read manifests from the game root or the launcher directory. VerifyFiles calls VerifyRuntime and
 * VersionAt to accept a game folder whose only mismatches come from a separately updated launcher
 * runtime. RunnerClient calls VerifyRuntime on its binary root before each script launch, writes
 * one JSON line to the script's standard input and closes it, then reads JSON back from standard
 * output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace ForeverLauncher {
  public static class Installation {
    /// <summary>
    /// The path is made full and any trailing backslash is dropped, so a drive root such as C:\
    /// becomes C:, which equals its own trimmed path root and is rejected. LocalJson.NoLinks runs
    /// on the normalized path before the existence check. The folder is accepted only when its
    /// files manifest parses and its master field equals the expected host. The normalized path is
    /// returned for later calls.
    /// </summary>
    public static string ValidateRoot(string root) {
      root = Path.GetFullPath(root).TrimEnd('\\'); LocalJson.NoLinks(root);
      if (!Directory.Exists(root) || root==Path.GetPathRoot(root).TrimEnd('\\')) throw new InvalidDataException("Select the installed community game folder.");
      var d=LocalJson.Parse(File.ReadAllText(LocalJson.Child(root,"EvnoZo-files.json")));
      if(LocalJson.Text(d,"master","")!="master.tm-hub.org") throw new InvalidDataException("This is not the community game folder.");
      return root;
    }
    /// <summary>
    /// Returns silently when the marker file or its folder does not exist. Otherwise the marker
    /// must be a plain file of at most 65536 bytes that decodes strictly. Every I/O, access,
    /// security or decoding failure becomes the same incomplete-installation error.
    /// </summary>
    public static void AssertCompleteForPlay(string root) {
      string marker=LocalJson.Child(root,"community-install.ini");
      try {
        FileAttributes a;
        try{a=File.GetAttributes(marker);}catch(FileNotFoundException){return;}catch(DirectoryNotFoundException){return;}
        // A directory or reparse point at the marker path counts as incomplete and is never
        // opened.
        if((a&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0) throw new InvalidDataException("This installation is incomplete. Run the complete community setup in this folder before playing or opening game settings. Updates and repair remain available.");
        using(FileStream s=new FileStream(marker,FileMode.Open,FileAccess.Read,FileShare.Read)) {
          if(s.Length>65536) throw new InvalidDataException("This installation is incomplete. Run the complete community setup in this folder before playing or opening game settings. Updates and repair remain available.");
          // Up to four leading bytes are read to detect a byte order mark. The default decoder is
          // UTF-8 with throwOnInvalid set, so malformed bytes raise DecoderFallbackException,
          // which is caught below.
          byte[] bom=new byte[4]; int read=s.Read(bom,0,4), prefix=0; Encoding enc=new UTF8Encoding(false,true);
          // UTF-32 marks are rejected before the two-byte UTF-16 test, because FF FE 00 00 would
          // otherwise match the UTF-16 little-endian branch.
          if(read>=4 && ((bom[0]==255&&bom[1]==254&&bom[2]==0&&bom[3]==0)||(bom[0]==0&&bom[1]==0&&bom[2]==254&&bom[3]==255))) throw new InvalidDataException("This installation is incomplete. Run the complete community setup in this folder before playing or opening game settings. Updates and repair remain available.");
          // prefix counts the mark bytes to skip: 3 for UTF-8 (EF BB BF), or 2 for UTF-16 LE (FF
          // FE) or BE (FE FF). The UTF-16 decoders are also strict.
          if(read>=3&&bom[0]==239&&bom[1]==187&&bom[2]==191) prefix=3; else if(read>=2&&bom[0]==255&&bom[1]==254){enc=new UnicodeEncoding(false,false,true);prefix=2;} else if(read>=2&&bom[0]==254&&bom[1]==255){enc=new UnicodeEncoding(true,false,true);prefix=2;}
          // The loop rewinds and refills the buffer because Read may return fewer bytes than
          // asked. A zero read before the buffer is full means the file shrank, which counts as
          // incomplete. The int cast is bounded by the 65536 limit.
          s.Position=0; byte[] b=new byte[(int)s.Length]; for(int total=0;total<b.Length;){int n=s.Read(b,total,b.Length-total); if(n==0) throw new InvalidDataException("This installation is incomplete. Run the complete community setup in this folder before playing or opening game settings. Updates and repair remain available."); total+=n;}
          using(var r=new StringReader(enc.GetString(b,prefix,b.Length-prefix))) {
            // inside tracks whether the current section is [Community]. statusCount catches a
            // repeated Status key, where only the last value would otherwise set complete.
            bool inside=false, match=false, complete=false; int statusCount=0; string line;
            while((line=r.ReadLine())!=null) {
              line=line.Trim(); if(line.Length==0||line.StartsWith(";")||line.StartsWith("#")) continue;
              // Section names are trimmed and compared case-insensitively, so [ community ]
              // counts. Any other header turns inside off for the lines that follow.
              if(line.StartsWith("[") && line.EndsWith("]")) {inside=string.Equals(line.Substring(1,line.Length-2).Trim(),"Community",StringComparison.OrdinalIgnoreCase); continue;}
              // Lines outside the Community section, and lines with no '=', are ignored.
              if(!inside) continue; int p=line.IndexOf('='); if(p<0) continue;
              var key=line.Substring(0,p).Trim(); var val=line.Substring(p+1).Trim();
              if(string.Equals(key,"Family",StringComparison.OrdinalIgnoreCase)&&string.Equals(val,"ForeverCommunity",StringComparison.OrdinalIgnoreCase)) match=true;
              if(string.Equals(key,"Status",StringComparison.OrdinalIgnoreCase)) {statusCount++; complete=string.Equals(val,"complete",StringComparison.OrdinalIgnoreCase);}
            }
            // Only a marker that declares Family=ForeverCommunity is enforced, and it must hold
            // exactly one Status key whose value is complete. Example: two Status=complete lines
            // give statusCount 2 and fail, while a file without the Family line passes.
            if(match && (statusCount!=1 || !complete)) throw new InvalidDataException("This installation is incomplete. Run the complete community setup in this folder before playing or opening game settings. Updates and repair remain available.");
          }
        }
      } catch(IOException) { throw new InvalidDataException("This installation is incomplete. Run the complete community setup in this folder before playing or opening game settings. Updates and repair remain available.");} catch(UnauthorizedAccessException){ throw new InvalidDataException("This installation is incomplete. Run the complete community setup in this folder before playing or opening game settings. Updates and repair remain available.");} catch(System.Security.SecurityException){ throw new InvalidDataException("This installation is incomplete. Run the complete community setup in this folder before playing or opening game settings. Updates and repair remain available.");} catch(DecoderFallbackException){ throw new InvalidDataException("This installation is incomplete. Run the complete community setup in this folder before playing or opening game settings. Updates and repair remain available.");}
    }
    /// <summary>
    /// Reads the version field from the files manifest in the game root. A missing or unparsable
    /// value throws, so callers get either a Version or an exception.
    /// </summary>
    public static Version VersionAt(string root) {
      var manifest=LocalJson.Parse(File.ReadAllText(LocalJson.Child(root,"EvnoZo-files.json")));
      Version v;
      if(!Version.TryParse(LocalJson.Text(manifest,"version",""),out v)) throw new InvalidDataException("Installed version is missing.");
      return v;
    }
    /// <summary>
    /// The check is skipped when the caller passes a verified installer version at or above the
    /// fixed threshold. Otherwise each of the two game executables present in the root is hashed
    /// and looked up, case-insensitively, in a fixed digest set, and a match blocks the update.
    /// Missing executables are skipped.
    /// </summary>
    public static void AssertSafeForGameUpdate(string root,Version verifiedInstallerVersion) {
      if(verifiedInstallerVersion!=null && verifiedInstallerVersion>=new Version(2026,10,31,14)) return;
      var repairs=new HashSet<string>(StringComparer.OrdinalIgnoreCase){
        "129740fe125c519352c38b783b6e505f24a740d4b6eb41a6f82e6e38c71cbbe0",
        "f4a826632eb2dc9a86c86d73a5fc7f5d6f06957aedf2900e3ded53ce1d8f2c58"
      };
      foreach(var name in new[]{"TmForever.exe","TmForever-Classic.exe"}) {
        string path=LocalJson.Child(root,name);
        if(File.Exists(path) && repairs.Contains(LocalJson.Hash(path)))
          throw new InvalidDataException("Restore the local Statistics repair before installing a game update. Use Restore-Statistics.cmd supplied with that repair. The launcher and your progress are unchanged.");
      }
    }
    /// <summary>
    /// Requires the expected format tag and at most 100 entries, then hashes each listed file
    /// against its lowercase 64-hex digest. Paths are deduplicated case-insensitively, and a
    /// duplicate, a malformed digest or a mismatch throws with that path in the message.
    /// </summary>
    public static void VerifyRuntime(string executableDirectory) {
      var manifest=LocalJson.Parse(File.ReadAllText(LocalJson.Child(executableDirectory,"Launcher-integrity.json")));
      if(LocalJson.Text(manifest,"format","")!="forever-launcher-integrity-v1") throw new InvalidDataException("Launcher integrity data is invalid.");
      var files=manifest["files"] as object[];
      if(files==null || files.Length>100) throw new InvalidDataException("Launcher integrity data is invalid.");
      var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach(var e in files) {
        var f=e as Dictionary<string,object>; if(f==null) throw new InvalidDataException("Invalid launcher file.");
        string rel=LocalJson.Text(f,"path",""), hash=LocalJson.Text(f,"sha256","");
        if(!paths.Add(rel) || !System.Text.RegularExpressions.Regex.IsMatch(hash,"^[a-f0-9]{64}$") || LocalJson.Hash(LocalJson.Child(executableDirectory,rel))!=hash) throw new InvalidDataException("Launcher file changed: "+rel);
      }
      // A catalogue that omits any required file fails even when every listed file matches.
      // Matching ignores case but does not convert slashes, so these names must appear with
      // forward slashes.
      foreach(var name in new[]{"ForeverLauncher.exe","LauncherRuntime/Game-Runner.ps1","LauncherRuntime/Local-Tasks.ps1","LauncherRuntime/Client-Config.ps1","LauncherRuntime/Client-Stats.ps1","LauncherRuntime/Client-Campaigns.ps1","LauncherRuntime/Default.GameSettings.Gbx"}) {
        if(!paths.Contains(name)) throw new InvalidDataException("Launcher files are incomplete.");
      }
    }
    /// <summary>
    /// Hashes each file in the content manifest, which must hold 1 to 10000 entries, and collects
    /// missing or mismatched paths. Progress is an integer percentage: with 250 entries, the 50th
    /// call reports 50*100/250 = 20. A duplicate path or malformed digest aborts the whole check
    /// instead of being listed as bad.
    /// </summary>
    public static string VerifyFiles(string root,Action<int,string> progress) {
      var content=LocalJson.Parse(File.ReadAllText(LocalJson.Child(root,"EvnoZo-content.json")));
      var files=content["files"] as object[];
      if(files==null || files.Length==0 || files.Length>10000) throw new InvalidDataException("Game integrity data is invalid.");
      var bad=new List<string>(); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); int done=0;
      foreach(var e in files) {
        var f=e as Dictionary<string,object>; if(f==null) throw new InvalidDataException("Invalid game file entry.");
        string rel=LocalJson.Text(f,"path",""), want=LocalJson.Text(f,"sha256","");
        string path=LocalJson.Child(root,rel);
        if(!seen.Add(rel) || !System.Text.RegularExpressions.Regex.IsMatch(want,"^[a-f0-9]{64}$")) throw new InvalidDataException("Invalid game file manifest.");
        if(!File.Exists(path) || LocalJson.Hash(path)!=want) bad.Add(rel);
        done++; if(progress!=null) progress(done*100/files.Length,rel);
      }
      // When every failing path is a launcher file, the mismatch may come from a runtime updated
      // apart from the game content, so further proof is tried before failure is reported.
      if(bad.Count>0) {
        var nativeNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"ForeverLauncher.exe","Community.ico","Launcher-integrity.json","LauncherRuntime/Game-Runner.ps1","LauncherRuntime/Local-Tasks.ps1","LauncherRuntime/Client-Config.ps1","LauncherRuntime/Client-Stats.ps1","LauncherRuntime/Client-Campaigns.ps1","LauncherRuntime/Default.GameSettings.Gbx"};
        // Backslashes are converted so that manifest paths written either way match the
        // forward-slash names.
        if(bad.All(name=>nativeNames.Contains(name.Replace('\\','/')))) {
          try {
            VerifyRuntime(root); // first prove the whole local integrity catalogue is intact
            var runtime=LocalJson.Parse(File.ReadAllText(LocalJson.Child(root,"Launcher-integrity.json")));
            var metadataFiles=runtime["files"] as object[];
            var metadataPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if(metadataFiles!=null)
              foreach(var metadataFile in metadataFiles) {
                var metadata=metadataFile as Dictionary<string,object>;
                if(metadata!=null) metadataPaths.Add(LocalJson.Text(metadata,"path","").Replace('\\','/'));
              }
            string running=Assembly.GetExecutingAssembly().Location;
            Version separateVersion, processVersion;
            // The runtime is accepted only if its catalogue has exactly 8 distinct entries, none
            // of them the catalogue itself and all from the launcher set (9 names minus the
            // catalogue). Its version must equal the running assembly's file version and exceed
            // the installed game version, and the root's ForeverLauncher.exe must hash the same as
            // the running executable.
            if(metadataFiles!=null && metadataFiles.Length==8 && metadataPaths.Count==8 && metadataPaths.All(name=>!string.Equals(name,"Launcher-integrity.json",StringComparison.OrdinalIgnoreCase) && nativeNames.Contains(name)) && Version.TryParse(LocalJson.Text(runtime,"version",""),out separateVersion) && Version.TryParse(FileVersionInfo.GetVersionInfo(running).FileVersion,out processVersion) && separateVersion==processVersion && VersionAt(root)<separateVersion && LocalJson.Hash(LocalJson.Child(root,"ForeverLauncher.exe"))==LocalJson.Hash(running))
              return "All "+seen.Count(name=>!nativeNames.Contains(name.Replace('\\','/')))+" original game files passed verification.\r\nSeparately updated launcher runtime "+separateVersion+" passed verification.";
          } catch(Exception) {}
        }
      }
      // A failure report gives the full count but lists only the first 30 paths. For example, 45
      // bad files print 45 and 30 names.
      if(bad.Count==0) return "All "+files.Length+" installed game files passed verification.";
      return bad.Count+" missing or changed files:\r\n"+string.Join("\r\n",bad.Take(30));
    }
  }
  /// <summary>
  /// Launches the PowerShell scripts under binaryRoot against gameRoot and a state path, verifying
  /// the launcher catalogue before each launch.
  /// </summary>
  public sealed class RunnerClient {
    private readonly string binaryRoot, gameRoot, state;
    /// <summary>
    /// Set once the Start process is running, and cleared after WaitForExit returns.
    /// </summary>
    public Process Worker { get; private set; }
    public RunnerClient(string binaryRoot,string gameRoot,string state){this.binaryRoot=binaryRoot;this.gameRoot=gameRoot;this.state=state;}
    /// <summary>
    /// Writes input as a single UTF-8 JSON line to the raw stdin stream. The finally block zeroes
    /// the byte buffer and closes stdin even if the write fails, which gives the script its end of
    /// input.
    /// </summary>
    private static void WriteInput(Process process,object input) {
      byte[] b=Encoding.UTF8.GetBytes(LocalJson.Stringify(input)+"\n");
      try { process.StandardInput.BaseStream.Write(b,0,b.Length); process.StandardInput.BaseStream.Flush(); }
      finally { Array.Clear(b,0,b.Length); process.StandardInput.Close(); }
    }
    /// <summary>
    /// Runs Game-Runner.ps1 on a pool thread and completes with the process exit code. Each stdout
    /// line of up to 8192 characters is parsed and passed to output from the event thread. Empty,
    /// longer or unparsable lines are dropped, as is all stderr.
    /// </summary>
    public Task<int> Start(string mode,Dictionary<string,object> input,Action<Dictionary<string,object>> output) {
      return Task.Run(() => {
      Installation.VerifyRuntime(binaryRoot);
      string ps1=LocalJson.Child(binaryRoot,"LauncherRuntime/Game-Runner.ps1");
      var start=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell/v1.0/powershell.exe"));
      // PSModulePath is set to the system PowerShell Modules folder alone, so module lookup for
      // the script does not use paths inherited from the launcher's environment.
      start.EnvironmentVariables["PSModulePath"]=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell/v1.0/Modules");
      start.Arguments="-NoProfile -NonInteractive -ExecutionPolicy Bypass -File "+LocalJson.Quote(ps1)+" -Mode "+LocalJson.Quote(mode)+" -Root "+LocalJson.Quote(gameRoot)+" -State "+LocalJson.Quote(state);
      start.UseShellExecute=false; start.CreateNoWindow=true; start.WindowStyle=ProcessWindowStyle.Hidden;
      start.RedirectStandardInput=true; start.RedirectStandardOutput=true; start.RedirectStandardError=true;
      start.StandardOutputEncoding=new UTF8Encoding(false);
      using(var process=new Process() { StartInfo=start }) {
        // stderr is read and discarded so that a full error pipe cannot stall the script.
        process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) {};
        process.OutputDataReceived += delegate(object sender,DataReceivedEventArgs e) {
          if(string.IsNullOrEmpty(e.Data)||e.Data.Length>8192) return;
          try { output(LocalJson.Parse(e.Data)); } catch {}
        };
        if(!process.Start()) throw new IOException("Could not start the game worker.");
        Worker=process;
        // Both readers start before input is written, so anything the script prints while reading
        // its input does not fill a pipe.
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        WriteInput(process,input);
        // After sending, a game_password entry in the caller's dictionary is replaced with null.
        if(input.ContainsKey("game_password")) input["game_password"]=null;
        process.WaitForExit(); Worker=null; return process.ExitCode;
      }});
    }
    /// <summary>
    /// Runs Local-Tasks.ps1 in ImportCampaign mode with the archive path as its only input. A
    /// non-zero exit code throws; otherwise the last non-empty stdout line is parsed as JSON and
    /// returned.
    /// </summary>
    public Task<Dictionary<string,object>> ImportCampaign(string path) {
      return Task.Run(() => {
      Installation.VerifyRuntime(binaryRoot);
      string runner=LocalJson.Child(binaryRoot,"LauncherRuntime/Local-Tasks.ps1");
      var start=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell/v1.0/powershell.exe"));
      start.EnvironmentVariables["PSModulePath"]=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell/v1.0/Modules");
      start.Arguments="-NoProfile -NonInteractive -ExecutionPolicy Bypass -File "+LocalJson.Quote(runner)+" -Mode ImportCampaign -Root "+LocalJson.Quote(gameRoot)+" -State "+LocalJson.Quote(state);
      start.UseShellExecute=false; start.CreateNoWindow=true;
      start.RedirectStandardInput=true; start.RedirectStandardOutput=true; start.RedirectStandardError=true;
      start.StandardOutputEncoding=new UTF8Encoding(false);
      using(Process p=Process.Start(start)) {
        WriteInput(p,new Dictionary<string,object>{{"archive_path",path}});
        // stderr drains on another task while stdout is read to the end, so neither pipe fills and
        // blocks the script. The drain is awaited after exit.
        Task drain=Task.Run(delegate(){p.StandardError.BaseStream.CopyTo(Stream.Null);});
        string all=p.StandardOutput.ReadToEnd(); p.WaitForExit(); drain.Wait();
        if(p.ExitCode!=0) throw new InvalidDataException("Campaign import failed. Check the campaign ZIP and try again.");
        // Splitting on CR and LF with empty entries removed leaves the final output line. With no
        // output, last is null and is passed to LocalJson.Parse as is.
        var last=all.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        return LocalJson.Parse(last);
      }});
    }
  }
}
