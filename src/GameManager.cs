/*
 * Runs a timed card-catching round in which a shuffled deck of up to 52 cards falls as prefabs,
 * the player grabs up to five by touch or mouse, and the five-card hand is scored as a win-rate
 * percentage. Start wires the menu, result and register buttons and then calls ReturnToMenu.
 * PrepareGame sets the mode's timing, the main button calls StartRound, and Update counts down
 * until EndRound calls ShowResult. ShowResult saves per-mode best scores, best hands and the
 * challenge unlock in PlayerPrefs, and passes new records to PlayFabManager.SendLeaderboard. A
 * device-based PlayFab login runs at startup, and an email and username link must register the
 * player before the leaderboard opens.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PlayFab;
using PlayFab.ClientModels;

[RequireComponent(typeof(AudioSource))]
public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Awake assigns this so other scripts can reach the manager; if a scene has two of them, the
    /// one that wakes last is kept.
    /// </summary>
    public static GameManager instance;

    /// <summary>
    /// Holds one card: suit 0-3 in the order InitializeDeck uses (diamonds, clubs, hearts, spades)
    /// and rank 2-14 with 14 as the ace. Hand entries built by TryCollect leave the sprite null.
    /// </summary>
    [System.Serializable]
    public class CardData
    {
        public int suit;
        public int rank;
        public Sprite sprite;
    }

    [Header("UI - 注册面板")]
    public GameObject registerPanel;        // 注册/绑定账号的弹窗
    public TMP_InputField emailInput;       // 邮箱输入框
    public TMP_InputField passwordInput;    // 密码输入框
    public TMP_InputField usernameInput;    // 用户名输入框
    public Button registerBtn;              // 注册按钮
    public Button closeRegisterBtn;         // 关闭面板按钮
    public TextMeshProUGUI registerErrorText; // 错误提示文本

    [Header("扑克资源")]
    public Sprite[] diamonds; 
    public Sprite[] clubs;    
    public Sprite[] hearts;   
    public Sprite[] spades;   
    public Sprite cardBackImage;

    [Header("生成设置")]
    public GameObject cardPrefab; 
    public AudioClip collectSound; 
    /// <summary>
    /// Cards appear at this world height, at a random X between minus and plus spawnRangeX.
    /// </summary>
    public float spawnY = 12f;
    public float spawnRangeX = 3.5f;

    // Total game duration and buffer for spawning
    private float currentTotalTime = 20f;
    /// <summary>
    /// Spawning is paced to finish this many seconds before the round ends. PrepareGame overwrites
    /// both fields, and these starting values match normal mode.
    /// </summary>
    private float currentEndBuffer = 4f; 

    [Header("界面引用")]
    public Image[] handSlots; 
    public TextMeshProUGUI timerText; 
    public GameObject menuPanel; 
    public GameObject tutorialPanel; 
    public GameObject resultPanel; 
    public TextMeshProUGUI centerWinText; 
    public Button resultRetryButton; 
    public Button resultQuitButton;  
    public TextMeshProUGUI highScoreText; 
    /// <summary>
    /// Shows the saved best hand of the current mode, one slot per key index 0-4 written by
    /// SaveBestHand.
    /// </summary>
    public Image[] highScoreSlots; 

    [Header("主菜单")]
    public Button normalModeBtn;        
    public Button challengeModeBtn;     
    public Button tutorialBtn;          
    public Button closeTutorialBtn;     
    public Button leaderboardBtn;       // 排行榜按钮

    [Header("挑战模式图标设置")]
    public Sprite challengeLockedSprite;    
    public Sprite challengeUnlockedSprite;  

    [Header("操作手感")]
    public float touchRadius = 1.2f; 
    /// <summary>
    /// Minimum seconds between two accepted collects, so a held press over a stack of cards does
    /// not take one card every frame.
    /// </summary>
    public float collectCooldown = 0.1f; 

    [Header("特效")]
    public GameObject godHandEffectObj; 

    // ================= 内部状态 =================
    private bool isPlaying;
    /// <summary>
    /// Counts down from currentTotalTime in Update and can go slightly below zero on the frame
    /// EndRound runs.
    /// </summary>
    private float gameTimeRemaining;
    private AudioSource audioSource;
    private List<CardData> deck = new List<CardData>();
    private List<CardData> myHand = new List<CardData>();
    /// <summary>
    /// Set by SpawnRoutine at its start and used to measure how much of the spawn window has
    /// passed.
    /// </summary>
    private float spawnStartTime;
    private float lastCollectTime;
    /// <summary>
    /// Best scores use the same scale as CalculateHandScore and are mirrored in the BestWinRate_
    /// PlayerPrefs keys.
    /// </summary>
    private float bestWinRateNormal;
    private float bestWinRateChallenge;
    private bool isChallengeUnlocked;
    private bool isCurrentModeChallenge;
    private bool isPlayFabLoggedIn;
    private bool isRegistered; // 是否已注册/绑定账号

    /// <summary>
    /// Saved progress loads before any Start runs, so the ReturnToMenu call in Start already sees
    /// the unlock flag. Missing keys give a zero score, a locked challenge mode and an unregistered
    /// device.
    /// </summary>
    void Awake()
    {
        instance = this;
        audioSource = GetComponent<AudioSource>();
        
        // 读取本地存档
        bestWinRateNormal = PlayerPrefs.GetFloat("BestWinRate_Normal", 0f);
        bestWinRateChallenge = PlayerPrefs.GetFloat("BestWinRate_Challenge", 0f);
        isChallengeUnlocked = PlayerPrefs.GetInt("ChallengeUnlocked", 0) == 1;
        // 读取注册状态
        isRegistered = PlayerPrefs.GetInt("IsRegistered", 0) == 1;
    }

    void Start()
    {
        // Login is asynchronous. The buttons are wired and the menu is shown at once, without
        // waiting for the callback.
        LoginPlayFab();

        if (normalModeBtn != null) normalModeBtn.onClick.AddListener(() => PrepareGame(false));
        if (challengeModeBtn != null) challengeModeBtn.onClick.AddListener(() => PrepareGame(true));
        if (tutorialBtn != null) tutorialBtn.onClick.AddListener(() => tutorialPanel.SetActive(true));
        if (closeTutorialBtn != null) closeTutorialBtn.onClick.AddListener(() => tutorialPanel.SetActive(false));

        if (resultRetryButton != null)
        {
            // Listeners are cleared before adding, so only these handlers run on the shared result
            // buttons. The retry button also serves as the START button.
            resultRetryButton.onClick.RemoveAllListeners();
            resultRetryButton.onClick.AddListener(OnMainButtonClicked);
        }
        if (resultQuitButton != null)
        {
            resultQuitButton.onClick.RemoveAllListeners();
            resultQuitButton.onClick.AddListener(ReturnToMenu);
        }
        
        // 绑定注册面板按钮
        if (registerBtn != null) registerBtn.onClick.AddListener(OnRegisterClicked);
        if (closeRegisterBtn != null) closeRegisterBtn.onClick.AddListener(() => registerPanel.SetActive(false));

        // 排行榜按钮点击监听：智能跳转
        if (leaderboardBtn != null)
        {
            leaderboardBtn.onClick.RemoveAllListeners();
            leaderboardBtn.onClick.AddListener(OnLeaderboardClicked);
        }

        // Puts the UI into its menu state and applies the challenge lock sprite before the first
        // frame.
        ReturnToMenu();
    }

    // ================= [智能排行榜逻辑] =================
    void OnLeaderboardClicked()
    {
        // Registration is judged only by the local flag saved in PlayerPrefs. An unregistered
        // device gets the register panel instead of the leaderboard.
        if (isRegistered)
        {
            // 如果已注册，直接查找并打开排行榜面板
            LeaderboardManager lbManager = FindObjectOfType<LeaderboardManager>(true); // true 包含非激活对象
            // If no LeaderboardManager exists in the scene, the click does nothing.
            if (lbManager != null)
            {
                lbManager.gameObject.SetActive(true);
            }
        }
        else
        {
            // 如果未注册，弹出注册面板
            if (registerPanel != null)
            {
                registerPanel.SetActive(true);
                if (registerErrorText) registerErrorText.text = ""; // 清空旧报错
            }
        }
    }

    // ================= [注册逻辑] =================
    void OnRegisterClicked()
    {
        // 1. 简单校验
        if (emailInput.text.Length < 3 || !emailInput.text.Contains("@")) { ShowError("Invalid Email Address"); return; }
        // Checks run in order and stop at the first failure. For example, "ab" fails the email
        // test before the password is checked. The email test asks only for three characters and
        // an @.
        if (passwordInput.text.Length < 6) { ShowError("Password must be 6+ chars"); return; }
        if (usernameInput.text.Length < 2) { ShowError("Username too short"); return; }

        Debug.Log("开始注册...");

        // 2. 调用 PlayFab 绑定账号
        PlayFabClientAPI.AddUsernamePassword(new AddUsernamePasswordRequest 
        { 
            Username = usernameInput.text, 
            Email = emailInput.text, 
            Password = passwordInput.text 
        }, 
        result => {
            // usernameInput is read again when the callback runs, so whatever the field holds at
            // that moment becomes the display name.
            Debug.Log("账号绑定成功!");
            // The display name is updated only after the username and password were linked
            // successfully. The player is registered from then on, even if this second call fails.
            UpdateDisplayName(usernameInput.text);
        }, 
        error => {
            Debug.LogError("注册失败: " + error.GenerateErrorReport());
            // Only the two taken-address and taken-name codes get a specific message. Any other
            // PlayFab error shows the generic one, and the full report goes to the log.
            if (error.Error == PlayFabErrorCode.EmailAddressNotAvailable || 
                error.Error == PlayFabErrorCode.UsernameNotAvailable) 
                ShowError("Email/Name already taken!");
            else 
                ShowError("Registration Failed.");
        });
    }

    /// <summary>
    /// Second step of registration, called only from the link-success callback. Both outcomes mark
    /// the device registered, but only success closes the panel and opens the leaderboard.
    /// </summary>
    void UpdateDisplayName(string name)
    {
        // 3. 更新昵称
        PlayFabClientAPI.UpdateUserTitleDisplayName(new UpdateUserTitleDisplayNameRequest { DisplayName = name },
            res => 
            { 
                // 更新成功
                OnPlayFabRegistered(); 
                // Order matters here: OnPlayFabRegistered has already set isRegistered, so the
                // following OnLeaderboardClicked opens the leaderboard instead of the register
                // panel again.
                if(registerPanel) registerPanel.SetActive(false);
                // 注册成功后直接打开排行榜
                OnLeaderboardClicked();
            },
            err =>
            {
                Debug.LogError("改名失败: " + err.GenerateErrorReport());
                // The account is linked already, so registering again would fail: mark it registered.
                OnPlayFabRegistered();
                ShowError("Registered, but the name was not set.");
            }
        );
    }

    /// <summary>
    /// Public, so other scripts can report a registration. The flag is saved immediately so it
    /// survives a restart.
    /// </summary>
    public void OnPlayFabRegistered()
    {
        // 标记为已注册
        isRegistered = true;
        PlayerPrefs.SetInt("IsRegistered", 1);
        PlayerPrefs.Save();
        Debug.Log("GameManager: 收到注册成功通知");
    }

    /// <summary>
    /// Writes to the panel's error text when one is assigned, and logs a warning in every case.
    /// </summary>
    void ShowError(string msg)
    {
        if (registerErrorText) registerErrorText.text = msg;
        Debug.LogWarning(msg);
    }

    // ================= [PlayFab 核心逻辑] =================

    void LoginPlayFab()
    {
        // Logs in with the device identifier as a custom ID and creates the account on first run,
        // so the same device maps to the same player without any input.
        PlayFabClientAPI.LoginWithCustomID(new LoginWithCustomIDRequest
        {
            CustomId = SystemInfo.deviceUniqueIdentifier,
            CreateAccount = true,
            InfoRequestParameters = new GetPlayerCombinedInfoRequestParams { GetPlayerProfile = true }
        }, OnLoginSuccess, OnLoginFailure);
    }

    void OnLoginSuccess(LoginResult result)
    {
        isPlayFabLoggedIn = true;
        Debug.Log("PlayFab 匿名登录成功");
    }

    void OnLoginFailure(PlayFabError error)
    {
        Debug.LogError("登录失败: " + error.GenerateErrorReport());
    }

    void UploadScoreToPlayFab(float score)
    {
        // PlayFabManager is looked up at call time. Only a new record reaches this method.
        PlayFabManager manager = FindObjectOfType<PlayFabManager>();
        if (manager != null)
        {
            // The leaderboard takes integers, so the score is scaled by 100 and floored: 97.456
            // becomes 9745, which keeps the two decimals the result screen shows.
            int leaderboardScore = Mathf.FloorToInt(score * 100);
            manager.SendLeaderboard(leaderboardScore);
        }
        else
        {
            Debug.LogWarning("场景中找不到 PlayFabManager，无法上传分数");
        }
    }

    // ================= [本地逻辑] =================

    void Update()
    {
        // Escape quits at any time, in the menu as well as during a round.
        if (Input.GetKeyDown(KeyCode.Escape)) { Application.Quit(); }

        if (!isPlaying) return;
        gameTimeRemaining -= Time.deltaTime;
        if (timerText != null) 
        {
            float t = Mathf.Max(0, gameTimeRemaining);
            // The ceiling shows 0.2 seconds as "1s", so "0s" appears only once time is up. Below
            // five seconds, for example at 4.3, the text turns red.
            timerText.text = string.Format("{0}s", Mathf.CeilToInt(t));
            if (t < 5) timerText.color = Color.red; else timerText.color = Color.white;
        }
        // EndRound clears isPlaying, but HandleInput still runs this frame. TryCollect checks
        // isPlaying, so no card is added after the end.
        if (gameTimeRemaining <= 0) EndRound();
        HandleInput();
    }

    // ================= [流程控制] =================

    void ReturnToMenu() 
    { 
        // Shared by Start, the quit button and OnHomeClicked. It stops spawning and the effect
        // coroutine, removes falling cards and resets every panel to the menu state.
        isPlaying = false; 
        StopAllCoroutines(); 
        CleanupScene();
        
        if (menuPanel) menuPanel.SetActive(true);
        if (resultPanel) resultPanel.SetActive(false);
        if (tutorialPanel) tutorialPanel.SetActive(false);
        if (godHandEffectObj) godHandEffectObj.SetActive(false);

        // Both result buttons are hidden on the menu. PrepareGame shows the retry button again,
        // labelled START.
        if (resultRetryButton) resultRetryButton.gameObject.SetActive(false);
        if (resultQuitButton) resultQuitButton.gameObject.SetActive(false);
        if (registerPanel) registerPanel.SetActive(false);

        // 解锁状态逻辑
        if (isChallengeUnlocked)
        {
            // The lock state sets both the button's interactability and its sprite. The sprite
            // changes only when the matching sprite is assigned.
            if (challengeModeBtn)
            {
                challengeModeBtn.interactable = true;
                Image btnImg = challengeModeBtn.GetComponent<Image>();
                if (btnImg && challengeUnlockedSprite != null) btnImg.sprite = challengeUnlockedSprite;
            }
        }
        else
        {
            if (challengeModeBtn)
            {
                challengeModeBtn.interactable = false;
                Image btnImg = challengeModeBtn.GetComponent<Image>();
                if (btnImg && challengeLockedSprite != null) btnImg.sprite = challengeLockedSprite;
            }
        }

        // The best-score display is cleared here. ShowResult fills it for the mode just played.
        if (highScoreText) highScoreText.text = ""; 
        if (highScoreSlots != null) foreach(var slot in highScoreSlots) slot.gameObject.SetActive(false);
    }

    /// <summary>
    /// Only arms a round: it sets the mode timing, hides the menu and result panels and relabels
    /// the retry button START. The round begins when that button is clicked, through
    /// OnMainButtonClicked.
    /// </summary>
    public void PrepareGame(bool isChallenge) 
    { 
        isCurrentModeChallenge = isChallenge;
        // Challenge gives 10 s with spawning done by 7 s. Normal gives 20 s with spawning done by
        // 16 s.
        if (isChallenge) { currentTotalTime = 10f; currentEndBuffer = 3f; }
        else { currentTotalTime = 20f; currentEndBuffer = 4f; }

        if (menuPanel) menuPanel.SetActive(false); 
        if (resultPanel) resultPanel.SetActive(false);
        
        if (resultRetryButton) {
            resultRetryButton.gameObject.SetActive(true);
            UpdateMainButtonText("START");
        }
        if (resultQuitButton) resultQuitButton.gameObject.SetActive(false);
    }

    void OnMainButtonClicked() 
    { 
        // Used for both START and RETRY. Leftover cards are removed before the new round deals.
        CleanupScene();
        StartRound(); 
    }

    public void OnHomeClicked() { ReturnToMenu(); }

    void CleanupScene()
    {
        // Finds every object in the scene that has a CardController. Destroy takes effect at the
        // end of the frame.
        var cards = FindObjectsOfType<CardController>(); 
        foreach(var card in cards) Destroy(card.gameObject);
    }

    void StartRound()
    {
        // isPlaying is set before SpawnRoutine starts because its loop needs it. The deck is
        // rebuilt and reshuffled every round.
        isPlaying = true; 
        gameTimeRemaining = currentTotalTime;
        myHand.Clear();
        InitializeDeck(); 

        if (resultPanel) resultPanel.SetActive(false);
        if (resultRetryButton) resultRetryButton.gameObject.SetActive(false);
        if (resultQuitButton) resultQuitButton.gameObject.SetActive(false);
        if (godHandEffectObj) godHandEffectObj.SetActive(false);
 
        // Slots are emptied by a null sprite and zero alpha, so TryCollect can refill them
        // starting from index 0.
        foreach (var slot in handSlots) { slot.sprite = null; var c = slot.color; c.a = 0; slot.color = c; }
        StartCoroutine(SpawnRoutine());
    }

    /// <summary>
    /// Spreads the deck over safeSpawnDuration. After each card, the remaining spawn time is split
    /// evenly over the cards still left and then scaled by a random factor.
    /// </summary>
    IEnumerator SpawnRoutine()
    {
        float safeSpawnDuration = currentTotalTime - currentEndBuffer;
        spawnStartTime = Time.time;
        
        while (isPlaying && deck.Count > 0)
        {
            SpawnOneCard();
            if (deck.Count == 0) break;

            float elapsedTime = Time.time - spawnStartTime;
            float timeRemaining = safeSpawnDuration - elapsedTime;
            
            // After the spawn window has passed, the rest of the deck drops at one card per frame
            // until it is empty.
            if (timeRemaining <= 0)
            {
                yield return null; 
                continue;
            }

            // Example in normal mode: 16 s left and 40 cards give a 0.4 s average, so the wait is
            // 0.2-0.6 s. Challenge narrows the factor to 0.9-1.1, which makes the rhythm steadier.
            float avgWaitTime = timeRemaining / deck.Count;
            float randomFactor = isCurrentModeChallenge ? Random.Range(0.9f, 1.1f) : Random.Range(0.5f, 1.5f);
            yield return new WaitForSeconds(avgWaitTime * randomFactor);
        }
    }

    /// <summary>
    /// Deals from the front of the shuffled deck, so the order is random. Init receives the face
    /// and back sprites.
    /// </summary>
    void SpawnOneCard()
    {
        if (deck.Count == 0) return;
        CardData data = deck[0]; deck.RemoveAt(0);
        Vector3 pos = new Vector3(Random.Range(-spawnRangeX, spawnRangeX), spawnY, 0);
        GameObject cardObj = Instantiate(cardPrefab, pos, Quaternion.identity);
        CardController ctrl = cardObj.GetComponent<CardController>();
        if (ctrl != null) ctrl.Init(data.suit, data.rank, data.sprite, cardBackImage);
    }

    /// <summary>
    /// Picks at most one card per frame. The pointer is converted to world space, every collider
    /// within touchRadius is gathered, and the closest one with a CardController is collected and
    /// destroyed.
    /// </summary>
    void HandleInput()
    {
        if (myHand.Count >= 5) return; 
        if (Time.time < lastCollectTime + collectCooldown) return;

        bool touchDetected = false; Vector3 touchPos = Vector3.zero;
        // Touch takes priority over the mouse. A touch counts only in its Began or Moved phase,
        // while a held mouse button keeps collecting once per cooldown.
        if (Input.touchCount > 0) { Touch t = Input.GetTouch(0); if (t.phase == TouchPhase.Began || t.phase == TouchPhase.Moved) { touchDetected = true; touchPos = t.position; } }
        else if (Input.GetMouseButton(0)) { touchDetected = true; touchPos = Input.mousePosition; }
        
        if (touchDetected)
        {
            // The screen point is converted through the main camera, and the z value is dropped
            // when it is assigned to a Vector2.
            Vector2 worldPoint = Camera.main.ScreenToWorldPoint(touchPos);
            Collider2D[] hits = Physics2D.OverlapCircleAll(worldPoint, touchRadius);
            if (hits.Length > 0)
            {
                Collider2D closestHit = null; float minDistance = float.MaxValue;
                foreach (var hit in hits)
                {
                    if (hit.GetComponent<CardController>() == null) continue;
                    // Distance is measured to the card's transform position, not to the edge of
                    // its collider.
                    float dist = Vector2.Distance(worldPoint, hit.transform.position);
                    if (dist < minDistance) { minDistance = dist; closestHit = hit; }
                }
                if (closestHit != null) 
                {
                    CardController card = closestHit.GetComponent<CardController>();
                    // The cooldown restarts and the card is destroyed only when TryCollect accepts
                    // it.
                    if (TryCollect(card)) { lastCollectTime = Time.time; Destroy(closestHit.gameObject); }
                }
            }
        }
    }

    /// <summary>
    /// Public, and refuses while no round is running or the hand is full. The slot index follows
    /// the hand count, so the third card goes to handSlots[2]. The hand keeps only suit and rank,
    /// while the slot shows the card's front sprite.
    /// </summary>
    public bool TryCollect(CardController cardCtrl)
    {
        if (!isPlaying || myHand.Count >= 5) return false;

        if (audioSource && collectSound) audioSource.PlayOneShot(collectSound);
        CardData data = new CardData { suit = cardCtrl.suit, rank = cardCtrl.rank };
        myHand.Add(data);
        int slotIndex = myHand.Count - 1;
        handSlots[slotIndex].sprite = cardCtrl.frontImg;
        Color c = handSlots[slotIndex].color; c.a = 1; handSlots[slotIndex].color = c;
        return true;
    }

    /// <summary>
    /// Runs once when time runs out, because clearing isPlaying stops Update from reaching it
    /// again.
    /// </summary>
    void EndRound() 
    { 
        isPlaying = false; 
        StopAllCoroutines(); 
        CleanupScene();
        ShowResult(); 
    }

    /// <summary>
    /// Scores the hand, with zero for fewer than five cards. It may unlock challenge mode, updates
    /// the mode's best score, best hand and upload on a new record, then writes the result text.
    /// </summary>
    void ShowResult()
    {
        if (resultPanel) resultPanel.SetActive(true);
        
        if (resultRetryButton) {
            resultRetryButton.gameObject.SetActive(true);
            UpdateMainButtonText("RETRY");
        }
        if (resultQuitButton) resultQuitButton.gameObject.SetActive(true);

        string type = ""; float score = 0;
        string unlockMsg = ""; 

        if (myHand.Count < 5) { type = "Not Enough Cards"; score = 0; }
        else score = CalculateHandScore(myHand, out type);

        // 解锁逻辑
        if (!isChallengeUnlocked && !isCurrentModeChallenge && score >= 98f)
        {
            // Unlocking needs a normal-mode score of at least 98, which in CalculateHandScore
            // means four of a kind or better. The flag is saved at once.
            isChallengeUnlocked = true;
            PlayerPrefs.SetInt("ChallengeUnlocked", 1);
            PlayerPrefs.Save();
            unlockMsg = "\n<color=yellow><size=60%>CHALLENGE MODE UNLOCKED!</size></color>";
        }

        bool isNewRecord = false;
        if (isCurrentModeChallenge)
        {
            // Only a strictly higher score counts, so a tie keeps the older best hand, and a zero
            // score never beats the starting 0.
            if (score > bestWinRateChallenge) 
            {
                bestWinRateChallenge = score;
                PlayerPrefs.SetFloat("BestWinRate_Challenge", bestWinRateChallenge);
                SaveBestHand("Challenge");
                isNewRecord = true;
                UploadScoreToPlayFab(bestWinRateChallenge);
            }
            UpdateHighScoreUI(bestWinRateChallenge, "CHALLENGE");
            LoadBestHandUI("Challenge");
        }
        else
        {
            if (score > bestWinRateNormal) 
            {
                bestWinRateNormal = score;
                PlayerPrefs.SetFloat("BestWinRate_Normal", bestWinRateNormal);
                SaveBestHand("Normal");
                isNewRecord = true;
                UploadScoreToPlayFab(bestWinRateNormal);
            }
            UpdateHighScoreUI(bestWinRateNormal, "NORMAL");
            LoadBestHandUI("Normal");
        }

        // The new best score and best-hand keys are written to disk together in this single Save.
        if (isNewRecord) PlayerPrefs.Save();

        // The effect coroutine loops until StopAllCoroutines runs in ReturnToMenu or EndRound.
        if (type == "Royal Flush" || type == "Straight Flush") StartCoroutine(PlayGodEffect());
        
        if (centerWinText) 
            centerWinText.text = string.Format("<size=110%>{0}</size>\n<size=90%>Win Rate</size>\n<size=140%>{1:F2}%</size>{2}", type, score, unlockMsg);
    }

    void UpdateMainButtonText(string text)
    {
        if (resultRetryButton != null)
        {
            // The label is the first TextMeshProUGUI found under the button.
            TextMeshProUGUI btnText = resultRetryButton.GetComponentInChildren<TextMeshProUGUI>();
            if (btnText != null) btnText.text = text;
        }
    }

    /// <summary>
    /// Stores the hand under prefix_BestCard_i_Suit and _Rank for i 0-4, highest rank first, so
    /// LoadBestHandUI shows it in a fixed order. Save is left to ShowResult.
    /// </summary>
    void SaveBestHand(string keyPrefix)
    {
        // 按点数从大到小排序（无视花色）
        var sortedHand = myHand.OrderByDescending(c => c.rank).ToList();
        
        for (int i = 0; i < sortedHand.Count; i++)
        {
            PlayerPrefs.SetInt(keyPrefix + "_BestCard_" + i + "_Suit", sortedHand[i].suit);
            PlayerPrefs.SetInt(keyPrefix + "_BestCard_" + i + "_Rank", sortedHand[i].rank);
        }
    }

    void LoadBestHandUI(string keyPrefix)
    {
        if (highScoreSlots == null) return; 
        
        float currentBest = keyPrefix == "Challenge" ? bestWinRateChallenge : bestWinRateNormal;
        // A best score below 0.001 means nothing has been recorded, so every slot is hidden.
        if (currentBest <= 0.001f) 
        {
            foreach (var slot in highScoreSlots) slot.gameObject.SetActive(false);
            return;
        }

        for (int i = 0; i < 5; i++)
        {
            int suit = PlayerPrefs.GetInt(keyPrefix + "_BestCard_" + i + "_Suit", -1);
            int rank = PlayerPrefs.GetInt(keyPrefix + "_BestCard_" + i + "_Rank", -1);
            
            // A slot whose suit key is missing (-1) is left unchanged.
            if (suit != -1)
            {
                highScoreSlots[i].gameObject.SetActive(true);
                highScoreSlots[i].sprite = GetSpriteBySuitRank(suit, rank);
                Color c = highScoreSlots[i].color; c.a = 1; highScoreSlots[i].color = c;
            }
        }
    }

    void UpdateHighScoreUI(float score, string label) { if (highScoreText != null) highScoreText.text = string.Format("{0} BEST: {1:F2}%", label, score); }

    Sprite GetSpriteBySuitRank(int suit, int rank)
    {
        // Rank 2 maps to index 0 and the ace (14) to index 12. A rank or suit out of range gives a
        // null sprite.
        int index = rank - 2; if (index < 0 || index > 12) return null;
        switch (suit) {
            case 0: return diamonds[index]; case 1: return clubs[index];
            case 2: return hearts[index]; case 3: return spades[index]; default: return null;
        }
    }

    /// <summary>
    /// Rebuilds the deck, then shuffles it in place with a Fisher-Yates pass. Each position i swaps
    /// with a random index from i to the end, because the integer Random.Range excludes only its
    /// upper bound.
    /// </summary>
    void InitializeDeck() { deck.Clear(); AddSuitToDeck(0, diamonds); AddSuitToDeck(1, clubs); AddSuitToDeck(2, hearts); AddSuitToDeck(3, spades); for (int i = 0; i < deck.Count; i++) { var t = deck[i]; int r = Random.Range(i, deck.Count); deck[i] = deck[r]; deck[r] = t; } }
    /// <summary>
    /// Each suit adds 13 cards ranked 2-14, taking the sprite at index i.
    /// </summary>
    void AddSuitToDeck(int s, Sprite[] img) { if(img==null)return; for (int i = 0; i < 13; i++) { CardData card = new CardData(); card.suit = s; card.rank = i + 2; card.sprite = img[i]; deck.Add(card); } }
    /// <summary>
    /// Draws the touch radius in the editor, at the world origin rather than at the pointer.
    /// </summary>
    void OnDrawGizmos() { Gizmos.color = Color.yellow; Gizmos.DrawWireSphere(Vector3.zero, touchRadius); }

    IEnumerator PlayGodEffect()
    {
        if (!godHandEffectObj) yield break;
        godHandEffectObj.SetActive(true);
        // First phase lasts 0.4 s. Scale follows sin(p·0.7π)·1.2, peaks at 1.2 near p≈0.71 and
        // ends near 0.97, then snaps to 1.
        var txt = godHandEffectObj.GetComponent<TextMeshProUGUI>(); float timer = 0; float duration = 0.4f;  while (timer < duration) { timer += Time.deltaTime; float p = timer / duration; float scale = Mathf.Sin(p * Mathf.PI * 0.7f) * 1.2f; godHandEffectObj.transform.localScale = Vector3.one * scale; yield return null; }
        godHandEffectObj.transform.localScale = Vector3.one;
         // Endless pulse whose timer runs five times faster than real time, so one cycle takes
         // about 1.26 s. Colour moves between gold and white and scale swings within 1±0.05, but
         // only when the object has a TextMeshProUGUI.
         timer = 0; while (true) { timer += Time.deltaTime * 5; if(txt) { txt.color = Color.Lerp(new Color(1f, 0.84f, 0f), Color.white, (Mathf.Sin(timer) + 1) * 0.5f); godHandEffectObj.transform.localScale = Vector3.one * (1f + Mathf.Sin(timer) * 0.05f); } yield return null; }
    }

    /// 花色只在部分牌型中作为最后的平局区分
    float CalculateHandScore(List<CardData> hand, out string handName)
    {
        // Expects exactly five cards, and ShowResult calls it only then. sorted, highest rank
        // first, supplies the straight's top card and the suit tie-break.
        var sorted = hand.OrderByDescending(c => c.rank).ToList();
        // A flush needs one suit group holding all five cards.
        bool isFlush = hand.GroupBy(c => c.suit).Any(g => g.Count() == 5);
        // A straight needs five distinct ranks that span exactly four, for example 9-5=4.
        bool isStraight = sorted.Select(c => c.rank).Distinct().Count() == 5 && 
                          sorted.Max(c => c.rank) - sorted.Min(c => c.rank) == 4;

        if (!isStraight)
        {
            // The ace-low straight A-5-4-3-2 is caught here, because the max-minus-min test above
            // gives 14 - 2 = 12 and misses it. The ace plays low here, so it moves behind the two
            // and the five, the straight's top card, comes to sorted[0].
            bool isAceLowStraight = (sorted[0].rank == 14) && 
                                    (sorted[1].rank == 5 && sorted[2].rank == 4 && sorted[3].rank == 3 && sorted[4].rank == 2);
            if (isAceLowStraight) { isStraight = true; sorted.Add(sorted[0]); sorted.RemoveAt(0); }
        }

        // 花色分，仅用于破除最后的平局
        float suitScore = sorted[0].suit * 0.0001f;

        // 高牌汇聚公式
        float baseHighCard = 0f;
        float baseMultiplier = 1f;
        for (int i = 0; i < 5; i++)
        {
            // Each lower card weighs 0.015 times the one above. A-K-9-5-3 gives 14 + 0.195 + 0.002
            // + … ≈ 14.197, so the top card dominates.
            baseHighCard += sorted[i].rank * baseMultiplier;
            baseMultiplier *= 0.015f; 
        }

        // 按照「张数(多优先) -> 点数(大优先)」进行分组
        var groups = hand.GroupBy(c => c.rank)
                         .OrderByDescending(g => g.Count())
                         .ThenByDescending(g => g.Key)
                         .ToList();

        // 牌型判定与绝对防堆叠打分（封顶坎 + 分级步长）
        if (isFlush && isStraight && sorted[0].rank == 14 && sorted[4].rank == 10)
        {
            // Spades (suit 3) scores exactly 100. Other suits score 99.99 plus at most 0.0002.
            handName = "Royal Flush";
            return sorted[0].suit == 3 ? 100f : 99.99f + suitScore;
        }
        else if (isFlush && isStraight)
        {
            handName = "Straight Flush";
            // Stays between about 99.25 for a five-high and 99.66 for a king-high, below any
            // royal.
            return 99f + (baseHighCard / 20f) + suitScore;
        }
        else if (groups[0].Count() == 4)
        {
            // Quad aces with a king kicker give 98 + 0.7 + 0.013 = 98.713.
            handName = "Four of a Kind";
            // 98坎 + 点数组(0.05/0.001)
            return 98f + (groups[0].Key * 0.05f) + (groups[1].Key * 0.001f);
        }
        else if (groups[0].Count() == 3 && groups[1].Count() == 2)
        {
            // groups[0] is the three-card rank and groups[1] the pair. Kings full of fives give 95
            // + 0.65 + 0.005 = 95.655.
            handName = "Full House";
            // 95坎 + 点数组(0.05/0.001)
            return 95f + (groups[0].Key * 0.05f) + (groups[1].Key * 0.001f);
        }
        else if (isFlush)
        {
            // Ranges from about 90.35 for 7-5-4-3-2 to 90.71 for A-K-Q-J-9.
            handName = "Flush";
            return 90f + (baseHighCard / 20f) + suitScore;
        }
        else if (isStraight)
        {
            // After the ace is moved, a five-high straight scores 85.25 and an ace-high 85.70,
            // plus the suit score.
            handName = "Straight";
            // 顺子内部点数段位间距严格0.05
            return 85f + (sorted[0].rank * 0.05f) + suitScore;
        }
        else if (groups[0].Count() == 3)
        {
            // groups[1] and groups[2] are the two kickers, higher first, because groups of equal
            // size are ordered by rank.
            handName = "Three of a Kind";
            // 75坎 + 点数组(0.05/0.001/0.00001)
            return 75f + (groups[0].Key * 0.05f) + (groups[1].Key * 0.001f) + (groups[2].Key * 0.00001f);
        }
        else if (groups[0].Count() == 2 && groups[1].Count() == 2)
        {
            // The higher pair comes first, then the lower pair, then the single kicker in
            // groups[2].
            handName = "Two Pair";
            // 60坎 + 点数组(0.05/0.001/0.00001)
            return 60f + (groups[0].Key * 0.05f) + (groups[1].Key * 0.001f) + (groups[2].Key * 0.00001f);
        }
        else if (groups[0].Count() == 2)
        {
            // Pair of jacks with A-9-4 gives 40 + 0.55 + 0.14 + 0.0009 + 0.000004 ≈ 40.691.
            handName = "One Pair";
            // 40坎 + 对子(0.05) + 踢脚牌(0.01/0.0001/0.000001)
            float kickers = (groups[1].Key * 0.01f) + (groups[2].Key * 0.0001f) + (groups[3].Key * 0.000001f);
            return 40f + (groups[0].Key * 0.05f) + kickers;
        }
        else
        {
            // Runs from about 14.7 for 7-5-4-3-2 up to 19.46 for A-K-9-5-3, which is 10 + 14.197 /
            // 1.5.
            handName = "High Card";
            return 10f + (baseHighCard / 1.5f) + suitScore;
        }
    }
}
