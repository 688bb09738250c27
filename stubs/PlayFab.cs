// Stand-in for the PlayFab client SDK (PlayFab, PlayFab.ClientModels): the seven client calls that src/
// makes, answered at once from an in-memory title that lives for the run. No server and no network.
using System;
using System.Collections.Generic;
using System.Linq;
using PlayFab.ClientModels;

namespace PlayFab
{
    public enum PlayFabErrorCode { AccountNotFound, InvalidEmailOrPassword, EmailAddressNotAvailable, UsernameNotAvailable, NotAuthenticated }

    public class PlayFabError
    {
        public PlayFabErrorCode Error;
        public string ErrorMessage;
        public string GenerateErrorReport() => Error + ": " + ErrorMessage;
    }

    public static class PlayFabClientAPI
    {
        class Account
        {
            public string PlayFabId = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
            public string CustomId, Email, Username, Password, DisplayName;
            public Dictionary<string, int> Statistics = new Dictionary<string, int>();
        }

        static readonly List<Account> accounts = new List<Account>();
        static Account player; // the logged-in one

        // Stand-in only: a new, empty title, for the tests.
        public static void ResetTitle() { accounts.Clear(); player = null; }

        public static void LoginWithCustomID(LoginWithCustomIDRequest request, Action<LoginResult> resultCallback, Action<PlayFabError> errorCallback)
        {
            var account = accounts.Find(a => a.CustomId == request.CustomId);
            if (account == null && request.CreateAccount) accounts.Add(account = new Account { CustomId = request.CustomId });
            if (account == null) { Fail(errorCallback, PlayFabErrorCode.AccountNotFound, "No account has this custom ID"); return; }
            player = account;
            // The result carries nothing here, whereas PlayFab's LoginResult holds the PlayFabId,
            // whether the account was newly created and a session ticket; InfoRequestParameters is
            // ignored.
            resultCallback(new LoginResult());
        }

        // RequireBothUsernameAndEmail is false in src/, so no username is asked for.
        public static void RegisterPlayFabUser(RegisterPlayFabUserRequest request, Action<RegisterPlayFabUserResult> resultCallback, Action<PlayFabError> errorCallback)
        {
            // No check of email format or password length is made here, whereas PlayFab rejects a
            // malformed email or a password shorter than six characters.
            if (Taken(null, request.Email, null, errorCallback)) return;
            accounts.Add(player = new Account { Email = request.Email, Password = request.Password });
            resultCallback(new RegisterPlayFabUserResult { PlayFabId = player.PlayFabId });
        }

        public static void LoginWithEmailAddress(LoginWithEmailAddressRequest request, Action<LoginResult> resultCallback, Action<PlayFabError> errorCallback)
        {
            var account = accounts.Find(a => a.Email != null && a.Email == request.Email && a.Password == request.Password);
            if (account == null) { Fail(errorCallback, PlayFabErrorCode.InvalidEmailOrPassword, "Invalid email address or password"); return; }
            player = account;
            resultCallback(new LoginResult());
        }

        public static void AddUsernamePassword(AddUsernamePasswordRequest request, Action<AddUsernamePasswordResult> resultCallback, Action<PlayFabError> errorCallback)
        {
            if (!LoggedIn(errorCallback) || Taken(player, request.Email, request.Username, errorCallback)) return;
            player.Username = request.Username;
            player.Email = request.Email;
            player.Password = request.Password;
            resultCallback(new AddUsernamePasswordResult());
        }

        public static void UpdateUserTitleDisplayName(UpdateUserTitleDisplayNameRequest request, Action<UpdateUserTitleDisplayNameResult> resultCallback, Action<PlayFabError> errorCallback)
        {
            if (!LoggedIn(errorCallback)) return;
            // Any name is stored here, whereas PlayFab requires display names of 3 to 25
            // characters and refuses one already taken in the title.
            player.DisplayName = request.DisplayName;
            resultCallback(new UpdateUserTitleDisplayNameResult());
        }

        // A posted value replaces the player's last one.
        public static void UpdatePlayerStatistics(UpdatePlayerStatisticsRequest request, Action<UpdatePlayerStatisticsResult> resultCallback, Action<PlayFabError> errorCallback)
        {
            // No title setting is checked here, whereas PlayFab refuses statistics posted by a
            // client unless the title allows it.
            if (!LoggedIn(errorCallback)) return;
            foreach (var s in request.Statistics) player.Statistics[s.StatisticName] = s.Value;
            resultCallback(new UpdatePlayerStatisticsResult());
        }

        public static void GetLeaderboard(GetLeaderboardRequest request, Action<GetLeaderboardResult> resultCallback, Action<PlayFabError> errorCallback)
        {
            if (!LoggedIn(errorCallback)) return;
            resultCallback(new GetLeaderboardResult
            {
                Leaderboard = accounts.Where(a => a.Statistics.ContainsKey(request.StatisticName))
                    .OrderByDescending(a => a.Statistics[request.StatisticName])
                    .Select((a, i) => new PlayerLeaderboardEntry { Position = i, PlayFabId = a.PlayFabId, DisplayName = a.DisplayName, StatValue = a.Statistics[request.StatisticName] })
                    .Skip(request.StartPosition).Take(request.MaxResultsCount).ToList()
            });
        }

        static bool LoggedIn(Action<PlayFabError> errorCallback) =>
            player != null || Fail(errorCallback, PlayFabErrorCode.NotAuthenticated, "Must be logged in to call this method");

        // Whether another account than self holds the email or the username; if so, the error is sent.
        static bool Taken(Account self, string email, string username, Action<PlayFabError> errorCallback)
        {
            if (email != null && accounts.Any(a => a != self && a.Email == email))
                return !Fail(errorCallback, PlayFabErrorCode.EmailAddressNotAvailable, "Email address not available");
            if (username != null && accounts.Any(a => a != self && a.Username == username))
                return !Fail(errorCallback, PlayFabErrorCode.UsernameNotAvailable, "Username not available");
            return false;
        }

        static bool Fail(Action<PlayFabError> errorCallback, PlayFabErrorCode code, string message)
        {
            errorCallback(new PlayFabError { Error = code, ErrorMessage = message });
            return false;
        }
    }
}

namespace PlayFab.ClientModels
{
    public class GetPlayerCombinedInfoRequestParams { public bool GetPlayerProfile; }
    public class LoginWithCustomIDRequest { public string CustomId; public bool CreateAccount; public GetPlayerCombinedInfoRequestParams InfoRequestParameters; }
    public class LoginWithEmailAddressRequest { public string Email, Password; }
    public class LoginResult { }
    public class RegisterPlayFabUserRequest { public string Email, Password; public bool RequireBothUsernameAndEmail; }
    public class RegisterPlayFabUserResult { public string PlayFabId; }
    public class AddUsernamePasswordRequest { public string Username, Email, Password; }
    public class AddUsernamePasswordResult { }
    public class UpdateUserTitleDisplayNameRequest { public string DisplayName; }
    public class UpdateUserTitleDisplayNameResult { }
    public class StatisticUpdate { public string StatisticName; public int Value; }
    public class UpdatePlayerStatisticsRequest { public List<StatisticUpdate> Statistics; }
    public class UpdatePlayerStatisticsResult { }
    public class GetLeaderboardRequest { public string StatisticName; public int StartPosition, MaxResultsCount; }
    public class PlayerLeaderboardEntry { public int Position, StatValue; public string PlayFabId, DisplayName; }
    public class GetLeaderboardResult { public List<PlayerLeaderboardEntry> Leaderboard; }
}
