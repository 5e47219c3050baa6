// PLACEHOLDER: replaced by the window helper.
using System; using System.Collections.Generic; using System.Windows.Forms;
namespace ForeverLauncher {
public sealed class LauncherForm : Form {
    public event Action<string, Dictionary<string, object>> Command;
    public LauncherForm(string binaryRoot) { }
    public void ApplySettings(Dictionary<string, object> s) { }
    public void SetLogin(LoginView v) { }
    public LoginView ReadLogin() { return new LoginView(); }
    public void ClearPassword() { }
    public void SetInstalledVersion(string v) { }
    public void SetUpdates(UpdateView v) { }
    public void SetServiceStatus(string t, bool? ok) { }
    public void SetBusy(bool b) { }
    public void SetStatus(string t, bool error) { }
    public void SetGameSettings(GameSettingsView v) { }
    public Dictionary<string, object> ReadGameSettings() { return new Dictionary<string, object>(); }
    public void SelectPage(string p) { }
    public void SetCommunityView(CommunityView v) { }
    public void SetLibrary(IEnumerable<LibraryItem> items) { }
    public void SetSupportReport(string t) { }
    public void SetGameRunning(bool r) { }
}
}
