// The game's scene, as Unity's scene file would hold it: its objects, their serialized fields, the card
// and row prefabs (inactive objects that stay out of play) and the buttons wired as the inspector would
// wire them. Art is blank placeholder sprites named after what they show.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Build only runs inside Engine.LoadScene, which holds back Awake and OnEnable until it returns,
/// so every field set below is in place before any script wakes; Load then runs one frame so the
/// scripts' Start follows.
/// </summary>
public static class Scene
{
    /// <summary>
    /// Ranks in order from 2 to A; Suit turns them into 13 sprites for each suit, so in diamonds
    /// index 0 is "2D" and index 12 is "AD".
    /// </summary>
    static readonly string[] ranks = { "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K", "A" };

    // Loads the scene and runs its first frame, where the scripts start.
    public static void Load()
    {
        // LoadScene first destroys every object already there and clears the coroutines, so a
        // second Load starts from an empty scene, while PlayFabClientAPI's accounts and
        // PlayerPrefs outlive it.
        Engine.LoadScene(Build);
        Engine.Frame(Host.FrameTime);
    }

    static void Build()
    {
        var camera = Make("Main Camera", null).AddComponent<Camera>();
        camera.transform.position = new Vector3(0, 0, -10);
        // With the stub camera's 1080 x 1920 screen, size 12 gives a view 24 high and 13.5 wide,
        // so world (0, 0) is screen pixel (540, 960), the scale Tap converts through.
        camera.orthographicSize = 12; // cards enter at y = 12 and leave below y = -12

        var gameObj = Make("GameManager", null);
        gameObj.AddComponent<AudioSource>();
        var game = gameObj.AddComponent<GameManager>();
        game.diamonds = Suit("D");
        game.clubs = Suit("C");
        game.hearts = Suit("H");
        game.spades = Suit("S");
        game.cardBackImage = Art("Back");
        // Inactive, so FindObjectsOfType, the physics steps and Update all pass it by and its
        // CardController never wakes; Instantiate copies its components and activates only the
        // copy.
        game.cardPrefab = Make("Card", null, false);
        game.cardPrefab.AddComponent<SpriteRenderer>();
        game.cardPrefab.AddComponent<Rigidbody2D>();
        game.cardPrefab.AddComponent<Collider2D>();
        game.cardPrefab.AddComponent<CardController>();
        game.collectSound = new AudioClip { name = "Collect" };

        var hud = Make("Hud", null).transform;
        // Slot1 to Slot5 in order, so index 0 is Slot1; BestSlot1 to BestSlot5 below follow the
        // same pattern.
        game.handSlots = Enumerable.Range(1, 5).Select(i => Add<Image>("Slot" + i, hud)).ToArray();
        game.timerText = Add<TextMeshProUGUI>("Timer", hud);
        game.resultRetryButton = Add<Button>("StartRetry", hud);
        // A child of the button, so deactivating the button's object also takes its label off the
        // screen.
        Add<TextMeshProUGUI>("StartRetryText", game.resultRetryButton.transform);
        game.resultQuitButton = Add<Button>("Quit", hud);

        game.menuPanel = Make("Menu", null);
        var menu = game.menuPanel.transform;
        game.normalModeBtn = Add<Button>("Normal", menu);
        game.challengeModeBtn = Add<Button>("Challenge", menu);
        game.challengeModeBtn.gameObject.AddComponent<Image>();
        game.tutorialBtn = Add<Button>("Tutorial", menu);
        game.leaderboardBtn = Add<Button>("Leaderboard", menu);
        game.challengeLockedSprite = Art("ChallengeLocked");
        game.challengeUnlockedSprite = Art("ChallengeUnlocked");

        game.tutorialPanel = Make("TutorialPanel", null);
        Add<TextMeshProUGUI>("TutorialText", game.tutorialPanel.transform).text = "Tap five falling cards to make the best poker hand.";
        game.closeTutorialBtn = Add<Button>("CloseTutorial", game.tutorialPanel.transform);

        game.resultPanel = Make("ResultPanel", null);
        var result = game.resultPanel.transform;
        game.centerWinText = Add<TextMeshProUGUI>("Result", result);
        game.highScoreText = Add<TextMeshProUGUI>("Best", result);
        game.highScoreSlots = Enumerable.Range(1, 5).Select(i => Add<Image>("BestSlot" + i, result)).ToArray();
        // Under the result panel, so the effect is on the screen only while both it and the panel
        // are active.
        game.godHandEffectObj = Make("GodHand", result);
        game.godHandEffectObj.AddComponent<TextMeshProUGUI>().text = "GOD HAND!";

        game.registerPanel = Make("RegisterPanel", null);
        var register = game.registerPanel.transform;
        game.emailInput = Add<TMP_InputField>("Email", register);
        game.passwordInput = Add<TMP_InputField>("Password", register);
        game.usernameInput = Add<TMP_InputField>("Username", register);
        game.registerBtn = Add<Button>("Register", register);
        game.closeRegisterBtn = Add<Button>("CloseRegister", register);
        game.registerErrorText = Add<TextMeshProUGUI>("RegisterError", register);

        // Built inactive, so LeaderboardManager neither wakes at load nor gets Start until
        // something activates the panel; the close button below only deactivates it again.
        var boardPanel = Make("LeaderboardPanel", null, false);
        var board = boardPanel.AddComponent<LeaderboardManager>();
        // An inactive template whose three text children stay active themselves; Clone keeps each
        // child's own flag, so an instantiated row shows all three columns.
        board.rowPrefab = Make("Row", null, false);
        foreach (var column in new[] { "Rank", "Name", "WinRate" }) Add<TextMeshProUGUI>(column, board.rowPrefab.transform);
        board.rowsParent = Make("Rows", boardPanel.transform).transform;
        // loadingText takes the GameObject itself, not a text component, and its text is added on
        // it afterwards.
        board.loadingText = Make("Loading", boardPanel.transform);
        board.loadingText.AddComponent<TextMeshProUGUI>().text = "Loading...";
        Add<Button>("CloseLeaderboard", boardPanel.transform).onClick.AddListener(() => boardPanel.SetActive(false));

        var accountPanel = Make("AccountPanel", null);
        var account = accountPanel.AddComponent<PlayFabManager>();
        account.emailInput = Add<TMP_InputField>("AccountEmail", accountPanel.transform);
        account.passwordInput = Add<TMP_InputField>("AccountPassword", accountPanel.transform);
        account.messageText = Add<TextMeshProUGUI>("AccountMessage", accountPanel.transform);
        Add<Button>("AccountRegister", accountPanel.transform).onClick.AddListener(account.RegisterButton);
        Add<Button>("Login", accountPanel.transform).onClick.AddListener(account.LoginButton);
        Add<Button>("TestUpload", accountPanel.transform).onClick.AddListener(account.TestUploadScore);
        // Home calls the GameManager directly, so the account panel needs no script of its own to
        // leave.
        Add<Button>("Home", accountPanel.transform).onClick.AddListener(game.OnHomeClicked);
    }

    static GameObject Make(string name, Transform parent, bool active = true)
    {
        // A new object starts active, so SetActive(false) is what leaves prefabs inactive before
        // any component is attached; while loading, Enable does nothing, so SetActive(true) wakes
        // nothing early.
        var go = new GameObject(name);
        go.transform.parent = parent;
        go.SetActive(active);
        return go;
    }

    /// <summary>
    /// Each call makes its own child object, so every UI element here is one object, named as
    /// given, carrying one component.
    /// </summary>
    static T Add<T>(string name, Transform parent) where T : Component, new() => Make(name, parent).AddComponent<T>();

    static Sprite Art(string name) => new Sprite { name = name };

    /// <summary>
    /// For "H" this gives "2H", "3H" up to "AH", in the order of ranks.
    /// </summary>
    static Sprite[] Suit(string suit) => ranks.Select(r => Art(r + suit)).ToArray();
}
