// PLACEHOLDER: replaced by the community helper.
namespace ForeverLauncher {
public sealed class CommunityService {
    public CommunityView Refresh(string login, string password) { return new CommunityView(); }
    public void ClearSession() { }
}
}
