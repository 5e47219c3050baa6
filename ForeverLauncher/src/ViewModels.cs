/*
 * Plain data classes that hold the state of the launcher's screens: sign-in, updates, the
 * installed library and the community page with its profile, servers and leaderboard. They have no
 * behaviour beyond constructors that set defaults. Classes with a constructor give their strings
 * empty or display text, while those without one leave strings null.
 */
using System.Collections.Generic;

namespace ForeverLauncher {
    public sealed class LoginView {
        public string Login { get; set; }
        public string Password { get; set; }
        public bool Remember { get; set; }
        /// <summary>
        /// Login and Password start empty rather than null. Remember keeps its default of false.
        /// </summary>
        public LoginView() {
            Login = "";
            Password = "";
        }
    }

    public sealed class UpdateView {
        public string InstalledVersion { get; set; }
        public string AvailableVersion { get; set; }
        public string Status { get; set; }
        public string Details { get; set; }
        public int Progress { get; set; }
        public bool CanCheck { get; set; }
        public bool CanDownload { get; set; }
        public bool CanInstall { get; set; }
        public bool CanImport { get; set; }
        public bool CanCancel { get; set; }
        public bool IsBusy { get; set; }
        public bool IsError { get; set; }

        /// <summary>
        /// At start only CanCheck and CanImport are true. Download, install and cancel stay false,
        /// and so do IsBusy and IsError.
        /// </summary>
        public UpdateView() {
            InstalledVersion = "Not detected";
            AvailableVersion = "Not checked";
            Status = "Updates have not been checked.";
            Details = "";
            CanCheck = true;
            CanImport = true;
            Progress = 0;
        }
    }

    public sealed class LibraryItem {
        public string Key { get; set; }
        public string Title { get; set; }
        public int MapCount { get; set; }
        public string InstalledAt { get; set; }
        /// <summary>
        /// Key, Title and InstalledAt start empty, and MapCount starts at 0. InstalledAt is held as
        /// text, not as a date type.
        /// </summary>
        public LibraryItem() {
            Key = "";
            Title = "";
            InstalledAt = "";
        }
    }

    /// <summary>
    /// There is no constructor, so Login and Nickname start null and every number starts at zero
    /// until a caller fills them.
    /// </summary>
    public sealed class CommunityProfile {
        public string Login { get; set; }
        public string Nickname { get; set; }
        public double Points { get; set; }
        public double OnlinePoints { get; set; }
        public double SoloPoints { get; set; }
        public int Rank { get; set; }
        public int Medals { get; set; }
        public int PersonalBests { get; set; }
        public int Wins { get; set; }
        public int Draws { get; set; }
        public int Losses { get; set; }
        public long PlaySeconds { get; set; }
    }

    public sealed class LeaderboardRow {
        public int Rank { get; set; }
        public string Login { get; set; }
        public string Nickname { get; set; }
        public double Points { get; set; }
    }

    /// <summary>
    /// Like the profile and leaderboard row, this has no constructor, so Login, Name and Map stay
    /// null unless assigned.
    /// </summary>
    public sealed class ServerCard {
        public string Login { get; set; }
        public string Name { get; set; }
        public int Players { get; set; }
        public string Map { get; set; }
        public bool Online { get; set; }
        public bool Event { get; set; }
    }

    public sealed class CommunityView {
        public string Status { get; set; }
        public bool IsError { get; set; }
        public bool IsLoading { get; set; }
        public CommunityProfile Profile { get; set; }
        public List<ServerCard> Servers { get; set; }
        public List<LeaderboardRow> Leaderboard { get; set; }

        /// <summary>
        /// Both lists start empty, but Profile is left null, so code reading it must handle the
        /// null case.
        /// </summary>
        public CommunityView() {
            Status = "Sign in and refresh to load your community.";
            Servers = new List<ServerCard>();
            Leaderboard = new List<LeaderboardRow>();
        }
    }
}
