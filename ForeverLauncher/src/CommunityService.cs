using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ForeverLauncher
{
    /// <summary>
    /// Signs in to the community hub and loads the profile, servers and leaderboard. The session
    /// token is kept for one login only; Refresh runs on a worker thread, so the session is read and
    /// written under a lock and ClearSession may be called from any thread meanwhile.
    /// </summary>
    public sealed class CommunityService
    {
        private readonly ICommunityTransport transport;
        private readonly object sync = new object();
        private string sessionLogin;
        private string sessionToken;

        public CommunityService()
        {
            transport = new HttpsCommunityTransport();
        }

        /// <summary>
        /// A session for this login is tried first with GET. When there is none, or the hub
        /// answers 401 to it, the password signs in with POST once. Statuses other than 200 and
        /// 401, and bodies that do not parse, throw, and the controller shows them as a load
        /// failure.
        /// </summary>
        public CommunityView Refresh(string login, string password)
        {
            string token;
            lock (sync) token = sessionLogin == login ? sessionToken : null;
            if (token != null)
            {
                CommunityResponse current = transport.Send("GET", null, token);
                if (current.StatusCode != 401) return Read(login, current);
                ClearSession();
            }
            if (string.IsNullOrEmpty(password)) return new CommunityView { IsError = true, Status = "Enter your game password and refresh to load your community." };
            CommunityResponse response = transport.Send("POST", LocalJson.Stringify(new Dictionary<string, object> { { "login", login }, { "password", password } }), null);
            if (response.StatusCode != 401) return Read(login, response);
            ClearSession();
            return new CommunityView { IsError = true, Status = "Sign-in failed. Check your login and game password." };
        }

        public void ClearSession()
        {
            lock (sync) { sessionLogin = null; sessionToken = null; }
        }

        private CommunityView Read(string login, CommunityResponse response)
        {
            if (response.StatusCode != 200) throw new InvalidDataException("The community hub answered with status " + response.StatusCode + ".");
            Dictionary<string, object> body = LocalJson.Parse(response.Body);
            var profile = (Dictionary<string, object>)body["profile"];
            var view = new CommunityView
            {
                Profile = new CommunityProfile
                {
                    Login = LocalJson.Text(profile, "login"), Nickname = LocalJson.Text(profile, "nickname"),
                    Points = Number(profile, "points"), OnlinePoints = Number(profile, "online_points"), SoloPoints = Number(profile, "solo_points"),
                    Rank = (int)Number(profile, "rank"), Medals = (int)Number(profile, "medals"), PersonalBests = (int)Number(profile, "personal_bests"),
                    Wins = (int)Number(profile, "wins"), Draws = (int)Number(profile, "draws"), Losses = (int)Number(profile, "losses"),
                    PlaySeconds = (long)Number(profile, "play_seconds")
                }
            };
            foreach (Dictionary<string, object> server in (object[])body["servers"])
                view.Servers.Add(new ServerCard
                {
                    Login = LocalJson.Text(server, "login"), Name = LocalJson.Text(server, "name"), Players = (int)Number(server, "players"),
                    Map = LocalJson.Text(server, "map"), Online = (bool)server["online"], Event = (bool)server["event"]
                });
            foreach (Dictionary<string, object> row in (object[])body["leaderboard"])
                view.Leaderboard.Add(new LeaderboardRow { Rank = (int)Number(row, "rank"), Login = LocalJson.Text(row, "login"), Nickname = LocalJson.Text(row, "nickname"), Points = Number(row, "points") });
            view.Status = "Signed in as " + view.Profile.Nickname + ".";
            lock (sync) { sessionLogin = login; sessionToken = LocalJson.Text(body, "session"); }
            return view;
        }

        private static double Number(Dictionary<string, object> value, string key)
        {
            return Convert.ToDouble(value[key], CultureInfo.InvariantCulture);
        }
    }
}
