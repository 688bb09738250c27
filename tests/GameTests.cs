/*
 * Tests that play the game as its host would: they send text commands through Host.Execute, step
 * frames with Engine.Frame, and read console output to see what the screen shows. The constructor
 * clears PlayerPrefs and the PlayFab title, then loads the scene, so every test begins logged in
 * anonymously with no saved bests. Spawn, Play and At build cards, whole rounds and tap commands
 * on top of that. Posted and OtherPlayer read a local variable right after the PlayFab call
 * returns, so they only work when the callback has already run by then.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // the engine stand-in is global

// Each test starts the game afresh, with no saved data and an empty PlayFab title, and plays it as the
// host does: commands, frames and what the screen shows.
public class GameTests
{
    /// <summary>
    /// Console output of the first scene load, which the start test checks for the login message.
    /// </summary>
    readonly string startLog;

    public GameTests()
    {
        // Clearing comes before the scene loads, so the login and any stored best start from
        // nothing.
        PlayerPrefs.DeleteAll();
        PlayFabClientAPI.ResetTitle();
        startLog = Output(Scene.Load);
    }

    /// <summary>
    /// Swaps Console.Out for a StringWriter while the action runs and returns all the text written.
    /// The finally block restores the real writer even when the action throws.
    /// </summary>
    static string Output(Action action)
    {
        var screen = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(screen); }
        return output.ToString();
    }

    /// <summary>
    /// Executes the commands in the given order and returns their combined output as one string.
    /// </summary>
    static string Run(params string[] commands) => Output(() => Array.ForEach(commands, Host.Execute));

    /// <summary>
    /// Builds a live card from a name such as "AS" by looking up its face sprite in the game's own
    /// suit arrays.
    /// </summary>
    static CardController Spawn(string card, Vector3 position)
    {
        var game = GameManager.instance;
        var suits = new[] { game.diamonds, game.clubs, game.hearts, game.spades };
        // The suit is the index of the first array that holds a sprite with that name, and the
        // rank is the sprite's index plus two. A sprite at index 0 of clubs gives suit 1, rank 2.
        // A name found in no array gives suit -1, and the indexing then throws.
        int suit = Array.FindIndex(suits, s => s.Any(face => face.name == card)), rank = Array.FindIndex(suits[suit], face => face.name == card) + 2;
        var controller = Object.Instantiate(game.cardPrefab, position, Quaternion.identity).GetComponent<CardController>();
        // rank - 2 turns the rank back into the index, so Init receives the same sprite that was
        // found by name.
        controller.Init(suit, rank, suits[suit][rank - 2], game.cardBackImage);
        return controller;
    }

    // A round of the chosen mode whose hand is the given cards, e.g. "10H"; returns the result text.
    static string Play(string hand)
    {
        // StartRetry starts a round in whichever mode was chosen last. The cards go straight to
        // TryCollect instead of being tapped.
        Run("click StartRetry");
        foreach (var card in hand.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var controller = Spawn(card, Vector3.zero);
            GameManager.instance.TryCollect(controller);
            // Each card is removed as soon as it is offered, so none of the spawned cards stays in
            // the scene.
            Object.Destroy(controller.gameObject);
        }
        // Twenty seconds covers both the 20 s normal timer and the 10 s challenge timer, so the
        // round has ended before the result is read.
        Run("wait 20");
        return GameManager.instance.centerWinText.text;
    }

    /// <summary>
    /// Takes the number between '&gt;' and "%&lt;" in the rich-text result, so "&gt;99.99%&lt;"
    /// gives 99.99. The invariant culture makes '.' the decimal point on any locale. If nothing
    /// matches, the group is empty and Parse throws.
    /// </summary>
    static float Score(string result) => float.Parse(Regex.Match(result, @">([\d.]+)%<").Groups[1].Value, CultureInfo.InvariantCulture);

    static int Posted()
    {
        int value = -1;
        // Single() requires exactly one leaderboard entry, so this only suits tests in which a
        // single player has posted. If the callback never runs, -1 is returned.
        PlayFabClientAPI.GetLeaderboard(new GetLeaderboardRequest { StatisticName = "BestWinRate", MaxResultsCount = 10 }, r => value = r.Leaderboard.Single().StatValue, Fail);
        return value;
    }

    /// <summary>
    /// Any PlayFab error fails the test and shows PlayFab's report.
    /// </summary>
    static void Fail(PlayFabError error) => Assert.Fail(error.GenerateErrorReport());

    // Another player, made in the PlayFab title as another device would make one; it stays logged in until
    // the scene loads again and the device's own account logs in.
    static string OtherPlayer(string email, string name, int score)
    {
        string id = null;
        PlayFabClientAPI.RegisterPlayFabUser(new RegisterPlayFabUserRequest { Email = email, Password = "secret1" }, r => id = r.PlayFabId, Fail);
        // With a null name the account gets no username or display name, and the leaderboard then
        // shows the first six characters of the id.
        if (name != null)
        {
            PlayFabClientAPI.AddUsernamePassword(new AddUsernamePasswordRequest { Username = name, Email = email, Password = "secret1" }, r => { }, Fail);
            PlayFabClientAPI.UpdateUserTitleDisplayName(new UpdateUserTitleDisplayNameRequest { DisplayName = name }, r => { }, Fail);
        }
        // The score is posted as a raw integer. The leaderboard test expects 9876 to show as
        // 98.76%.
        var post = new StatisticUpdate { StatisticName = "BestWinRate", Value = score };
        PlayFabClientAPI.UpdatePlayerStatistics(new UpdatePlayerStatisticsRequest { Statistics = new List<StatisticUpdate> { post } }, r => { }, Fail);
        return id;
    }

    /// <summary>
    /// Builds a tap at the card's x plus dx and at its y, written with '.' decimals. A card at (1,
    /// 0) with dx 0.4 gives "tap 1.4 0".
    /// </summary>
    static string At(CardController card, float dx) => FormattableString.Invariant($"tap {card.transform.position.x + dx} {card.transform.position.y}");

    [Fact]
    public void CardFallsFlippingBetweenBackAndFaceAndGoesBelowTheScreen()
    {
        var card = Spawn("AS", new Vector3(0, 12, 0));
        var shown = new HashSet<string>();
        // Stops after 600 frames or as soon as the card is destroyed, because a destroyed Unity
        // object tests false.
        for (int frame = 0; frame < 600 && card; frame++)
        {
            Engine.Frame(Host.FrameTime);
            if (card) shown.Add(card.GetComponent<SpriteRenderer>().sprite.name);
        }
        Assert.False(card);
        // Sorting makes the order of the flips irrelevant. Both the face and the back must appear,
        // and no other sprite.
        Assert.Equal(new[] { "AS", "Back" }, shown.OrderBy(s => s));
    }

    [Fact]
    public void StartLogsInAndShowsTheMenuWithChallengeLockedAndEscapeQuits()
    {
        // The start log must contain the anonymous-login success message.
        Assert.Contains("PlayFab 匿名登录成功", startLog);
        var screen = Run("show");
        Assert.Contains("[Challenge] not interactable", screen);
        Assert.Contains("Challenge image: ChallengeLocked", screen);
        Run("key escape");
        Assert.True(Application.quitRequested);
    }

    [Fact]
    public void TutorialOpensAndCloses()
    {
        Assert.Contains("[CloseTutorial]", Run("click Tutorial", "show"));
        Assert.DoesNotContain("[CloseTutorial]", Run("click CloseTutorial", "show"));
    }

    [Fact]
    public void NormalRoundDropsCardsCountsDownAndATapCollectsOne()
    {
        // Until the second card comes, at 16 s / 51 x 0.5 or later, the first is alone.
        Assert.Contains("Timer: 20s", Run("click Normal", "click StartRetry", "wait 0.1", "show"));
        // At 0.1 s exactly one card must exist, or Single throws.
        var card = Object.FindObjectsOfType<CardController>().Single();
        Run(At(card, 0));
        Assert.False(card);
        // Fields of the destroyed card can still be read; its face must now be in the first hand
        // slot.
        Assert.Contains($"Slot1 image: {card.frontImg.name}", Run("show"));
        // The "\n" right after "6s" requires the line to end there, with no colour attached yet.
        Assert.Contains("Timer: 6s\n", Run("wait 14", "show"));
        Assert.Contains("Timer: 5s (colour 1 0 0)", Run("wait 1", "show"));
    }

    [Fact]
    public void TapTakesTheNearestCardInReachAtMostEveryTenthOfASecondAndFiveInAll()
    {
        Run("click Normal", "click StartRetry", "wait 0.1"); // its first cards are far above these
        var far = Spawn("3H", new Vector3(1, 0, 0));
        var near = Spawn("2H", new Vector3(0, 0, 0));
        var beyond = Spawn("4H", new Vector3(-3, 0, 0));
        // The tap 0.4 from near, with far 1 away, takes near. The second tap comes within the
        // tenth of a second and is ignored, so slot 2 stays empty.
        Run(At(near, 0.4f), At(far, 0));
        var slots = GameManager.instance.handSlots;
        Assert.Equal("2H", slots[0].sprite.name);
        Assert.Null(slots[1].sprite);
        // After the wait, a tap 1.3 from beyond reaches neither beyond nor far, which is 2.7 away.
        Run("wait 0.1", At(beyond, 1.3f));
        Assert.True(beyond);
        Run(At(far, 0));
        Assert.Equal("3H", slots[1].sprite.name);
        // Three more cards fill the five slots, so a sixth is refused.
        foreach (var card in new[] { "5H", "6H", "7H" }) Assert.True(GameManager.instance.TryCollect(Spawn(card, Vector3.zero)));
        Assert.False(GameManager.instance.TryCollect(beyond));
    }

    [Fact]
    public void ResultShowsTheHandAndWinRateThenRetryQuitAndHome()
    {
        Run("click Normal");
        var result = Play("AH KH QH JH 10H");
        Assert.Contains("Royal Flush", result);
        Assert.Contains(">99.99%<", result);
        var screen = Run("show");
        Assert.Contains("GodHand: GOD HAND!", screen);
        Assert.Contains("StartRetryText: RETRY", screen);
        // Quit from the result returns to the menu.
        Assert.Contains("[Normal]", Run("click Quit", "show"));
        Assert.Contains("Timer: 20s", Run("click Normal", "click StartRetry", "show"));
        screen = Run("click Home", "show");
        Assert.Contains("[Normal]", screen);
        // Home during a round returns to the menu with no cards left on screen.
        Assert.DoesNotContain("card ", screen);
    }

    [Fact]
    public void HigherScoreBecomesTheBestWithItsHandAndOutlivesARestart()
    {
        Run("click Normal");
        Play("2S 9D 2H 7C 5S");
        // The reload keeps PlayerPrefs, so the best from the first round must survive it.
        Scene.Load();
        Run("click Normal");
        Play("AS KH QD JC 9S");
        var screen = Run("show");
        Assert.Contains("Best: NORMAL BEST: 40.19%", screen);
        // The best hand is stored in a different order from the one in which it was played.
        Assert.Contains("BestSlot1 image: 9D\nBestSlot2 image: 7C\nBestSlot3 image: 5S\nBestSlot4 image: 2S\nBestSlot5 image: 2H", screen);
    }

    [Fact]
    public void NinetyEightUnlocksChallengeModeWithItsOwnTenSecondRoundAndBest()
    {
        Run("click Normal");
        Assert.Contains("CHALLENGE MODE UNLOCKED!", Play("2S 2H 2D 2C 3S"));
        Scene.Load();
        Assert.Contains("Challenge image: ChallengeUnlocked", Run("show"));
        Assert.Contains("Timer: 10s", Run("click Challenge", "click StartRetry", "show"));
        var cards = new HashSet<CardController>();
        // Steps frames for about 7 s of a challenge round and gathers every card seen. All 52 must
        // appear.
        for (float t = 0; t < 7.05f; t += Host.FrameTime)
        {
            Engine.Frame(Host.FrameTime);
            cards.UnionWith(Object.FindObjectsOfType<CardController>());
        }
        Assert.Equal(52, cards.Count);
        // Play clicks StartRetry again, so this is a fresh challenge round.
        Play("AS AH 3D 4C 5S");
        Assert.Contains("Best: CHALLENGE BEST: 40.75%", Run("show"));
    }

    [Fact]
    public void OnlyANewBestIsPostedAsHundredthsRoundedDown()
    {
        Run("click Normal");
        Play("KS KH KD 7C 7S"); // 95.657
        Assert.Equal(9565, Posted());
        // A lower score posts nothing, so the leaderboard keeps the earlier value.
        Play("2S 9D 2H 7C 5S");
        Assert.Equal(9565, Posted());
    }

    [Fact]
    public void RegisterPanelLinksTheAccountNamesItAndOpensTheLeaderboard()
    {
        Run("click Normal");
        Play("2S 9D 2H 7C 5S");
        // An unregistered player who clicks Leaderboard gets the Register panel.
        Assert.Contains("[Register]", Run("click Quit", "click Leaderboard", "show"));
        Assert.DoesNotContain("[Register]", Run("click CloseRegister", "show"));
        var screen = Run("click Leaderboard", "type Email ann@mail.test", "type Password secret1", "type Username ann", "click Register", "show");
        Assert.DoesNotContain("[Register]", screen);
        Assert.Contains("Rank: 1\nName: ann\nWinRate: 40.19%", screen);
        Scene.Load();
        // After the reload, the registration saved in PlayerPrefs makes Leaderboard open the board
        // itself.
        Assert.Contains("[CloseLeaderboard]", Run("click Leaderboard", "show"));
    }

    [Fact]
    public void LeaderboardShowsTheTopScoresWithNamesAndWinRates()
    {
        string unnamed = OtherPlayer("x@mail.test", null, 1234);
        OtherPlayer("bob@mail.test", "Bob", 9876);
        // Setting the flag by hand lets Leaderboard open the board without registering; the reload
        // logs the device back in.
        PlayerPrefs.SetInt("IsRegistered", 1);
        Scene.Load();
        var screen = Run("click Leaderboard", "show");
        Assert.Contains($"Rank: 1\nName: Bob\nWinRate: 98.76%\nRank: 2\nName: {unnamed[..6]}\nWinRate: 12.34%\n", screen);
        Assert.DoesNotContain("Loading", screen);
        // Without a login the request fails, and neither the loading text nor any rows may stay on
        // screen.
        PlayFabClientAPI.ResetTitle(); // no one logged in: the request fails
        screen = Run("click CloseLeaderboard", "click Leaderboard", "show");
        Assert.DoesNotContain("Loading", screen);
        Assert.DoesNotContain("Rank:", screen);
    }

    [Fact]
    public void AccountPanelRegistersLogsInAndUploads()
    {
        // The email typed here stays in its field for the next command.
        Assert.Contains("AccountMessage: 密码太短! (至少6位)", Run("type AccountEmail cat@mail.test", "type AccountPassword 123", "click AccountRegister", "show"));
        Assert.Contains("AccountMessage: 注册成功并已登录!", Run("type AccountPassword secret1", "click AccountRegister", "show"));
        Assert.Equal(1, PlayerPrefs.GetInt("IsRegistered", 0));
        // Clearing prefs and reloading gives a fresh device login. The wrong password must then
        // show the message PlayFab returns.
        PlayerPrefs.DeleteAll();
        Scene.Load();
        Assert.Contains("AccountMessage: Invalid email address or password", Run("type AccountEmail cat@mail.test", "type AccountPassword wrong12", "click Login", "show"));
        Assert.Contains("AccountMessage: 欢迎回来!", Run("type AccountPassword secret1", "click Login", "show"));
        Assert.Equal(1, PlayerPrefs.GetInt("IsRegistered", 0));
        // The value TestUpload reports must be the one on the leaderboard.
        var posted = Regex.Match(Run("click TestUpload", "show"), @"AccountMessage: 已作弊上传: (\d+)").Groups[1].Value;
        Assert.Equal(int.Parse(posted), Posted());
    }

    [Fact]
    public void HandsAreNamedAndScoredInTheirOrder()
    {
        Run("click Normal");
        var hands = new[]
        {
            ("Royal Flush", "AD KD QD JD 10D"), ("Straight Flush", "KS QS JS 10S 9S"), ("Straight Flush", "6C 5C 4C 3C 2C"),
            ("Straight Flush", "AD 2D 3D 4D 5D"), ("Four of a Kind", "AS AH AD AC KS"), ("Four of a Kind", "2S 2H 2D 2C 3S"),
            ("Full House", "AS AH AD KC KS"), ("Flush", "AS KS QS JS 9S"), ("Straight", "AS KH QD JC 10S"),
            ("Straight", "6H 5C 4D 3S 2H"), ("Straight", "AH 2C 3D 4S 5H"), ("Three of a Kind", "AS AH AD KC QS"),
            ("Two Pair", "AS AH KD KC QS"), ("One Pair", "AS AH KD QC JS"), ("High Card", "AS KH QD JC 9S"),
        };
        // Starting at MaxValue lets the first hand pass. Every later hand must score strictly
        // less, so the list runs from best to worst.
        float above = float.MaxValue;
        foreach (var (name, hand) in hands)
        {
            var result = Play(hand);
            Assert.StartsWith($"<size=110%>{name}</size>", result);
            Assert.True(Score(result) < above, $"{hand} scores {Score(result)}, not under {above}");
            above = Score(result);
        }
        // Two cards are too few for a hand and must score 0.
        var notEnough = Play("AS KS");
        Assert.Contains("Not Enough Cards", notEnough);
        Assert.Equal(0f, Score(notEnough));
    }

    [Fact]
    public void ChallengeUnlocksOnlyFromNinetyEightInNormalMode()
    {
        Run("click Normal");
        Assert.DoesNotContain("UNLOCKED", Play("AS AH AD KC KS")); // 95.71
        // The game switches to challenge mode, where even four aces must not unlock anything.
        GameManager.instance.PrepareGame(true);
        Assert.DoesNotContain("UNLOCKED", Play("AS AH AD AC KS"));
        Assert.Contains("[Challenge] not interactable", Run("click Quit", "show"));
    }

    [Fact]
    public void BestIsReplacedByAHigherScoreOfItsOwnMode()
    {
        Run("click Normal");
        Play("2S 9D 2H 7C 5S");
        Play("KS KH KD 7C 7S");
        Assert.Contains("Best: NORMAL BEST: 95.66%", Run("show"));
        GameManager.instance.PrepareGame(true);
        Play("AS AH KD QC JS");
        Assert.Contains("Best: CHALLENGE BEST: 40.83%", Run("show"));
    }

    [Fact]
    public void RegisterChecksEachFieldAndRefusesATakenEmailOrName()
    {
        // Bob is registered with score 0, and the reload logs the device back in before the
        // register attempts.
        OtherPlayer("bob@mail.test", "bob", 0);
        Scene.Load();
        Run("click Leaderboard");
        var cases = new[]
        {
            ("bob", "secret1", "ann", "Invalid Email Address"), ("ann@mail.test", "12345", "ann", "Password must be 6+ chars"),
            ("ann@mail.test", "secret1", "a", "Username too short"), ("bob@mail.test", "secret1", "ann", "Email/Name already taken!"),
            ("ann@mail.test", "secret1", "bob", "Email/Name already taken!"),
        };
        // All three fields are retyped for each case. A taken email and a taken name give the same
        // message.
        foreach (var (email, password, username, message) in cases)
            Assert.Contains($"RegisterError: {message}\n", Run($"type Email {email}", $"type Password {password}", $"type Username {username}", "click Register", "show"));
        // No refused attempt may mark the device as registered.
        Assert.Equal(0, PlayerPrefs.GetInt("IsRegistered", 0));
    }
}
