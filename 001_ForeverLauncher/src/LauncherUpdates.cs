// PLACEHOLDER: replaced by the updates helper.
using System; using System.Threading;
namespace ForeverLauncher {
public static class LauncherUpdates {
    public static UpdateCheckResult CheckForUpdate(Version installed, CancellationToken token) { throw new NotImplementedException(); }
    public static PreparedUpdate DownloadAndVerify(UpdateMetadata metadata, string staging, Action<UpdateProgress> progress, CancellationToken token) { throw new NotImplementedException(); }
    public static PreparedUpdate ImportLocalInstaller(string path, Version installed, bool retry) { throw new NotImplementedException(); }
    public static UpdateApplyPlan VerifyForApply(string path, string version, string sha256, long bytes, Version current, string root, bool retry) { throw new NotImplementedException(); }
    public static Version ParseVersion(string value) { throw new NotImplementedException(); }
}
}
