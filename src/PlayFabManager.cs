/*
 * Handles email and password sign-up and sign-in with PlayFab, and uploads a score to the
 * BestWinRate statistic. Both a successful registration and a successful login call
 * GameManager.instance.OnPlayFabRegistered when that instance exists, so the game reacts the same
 * way to either. Every request shares OnError, which shows PlayFab's message in messageText.
 */
using System.Collections.Generic;
using UnityEngine;
using PlayFab;
using PlayFab.ClientModels; 
using TMPro;

public class PlayFabManager : MonoBehaviour
{
    [Header("UI 组件")]
    public TMP_InputField emailInput;
    public TMP_InputField passwordInput;
    public TextMeshProUGUI messageText;

    // 注册按钮调用这个
    public void RegisterButton()
    {
        // Passwords shorter than six characters are rejected before any request is sent, and the
        // email is not checked here.
        if (passwordInput.text.Length < 6)
        {
            if(messageText) messageText.text = "密码太短! (至少6位)";
            return;
        }

        var request = new RegisterPlayFabUserRequest
        {
            Email = emailInput.text,
            Password = passwordInput.text,
            RequireBothUsernameAndEmail = false 
        };

        if(messageText) messageText.text = "正在注册...";

        PlayFabClientAPI.RegisterPlayFabUser(request, OnRegisterSuccess, OnError);
    }

    void OnRegisterSuccess(RegisterPlayFabUserResult result)
    {
        if(messageText) messageText.text = "注册成功并已登录!";
        Debug.Log("注册成功!");
        
        // 注册成功 = 登录成功，必须通知 GameManager 刷新状态！
        if (GameManager.instance != null)
        {
            // Registration also signs the player in, so it uses the same hook as login.
            GameManager.instance.OnPlayFabRegistered(); 
        }
    }

    // 登录按钮调用这个
    public void LoginButton()
    {
        var request = new LoginWithEmailAddressRequest
        {
            Email = emailInput.text,
            Password = passwordInput.text
        };

        if(messageText) messageText.text = "正在登录...";

        PlayFabClientAPI.LoginWithEmailAddress(request, OnLoginSuccess, OnError);
    }

    void OnLoginSuccess(LoginResult result)
    {
        if(messageText) messageText.text = "欢迎回来!";
        Debug.Log("登录成功!");
        
        if (GameManager.instance != null)
        {
            GameManager.instance.OnPlayFabRegistered(); 
        }
    }

    // 排行榜上传分数
    public void SendLeaderboard(int score)
    {
        // The value is the win rate times 100, the form that LeaderboardManager divides by 100
        // before showing it.
        var request = new UpdatePlayerStatisticsRequest
        {
            Statistics = new List<StatisticUpdate>
            {
                new StatisticUpdate
                {
                    StatisticName = "BestWinRate",
                    Value = score
                }
            }
        };

        Debug.Log($"正在上传分数: {score}");
        PlayFabClientAPI.UpdatePlayerStatistics(request, OnLeaderboardUpdate, OnError);
    }

    // 测试用：随机分数
    public void TestUploadScore() 
    {
        // Random.Range with int bounds excludes the upper one, so values run from 1000 to 9998,
        // shown on the leaderboard as 10.00% to 99.98%.
        int fakeScore = Random.Range(1000, 9999);
        SendLeaderboard(fakeScore);
        // This message is set right after the request is sent, before its result is known.
        if(messageText) messageText.text = "已作弊上传: " + fakeScore;
    }

    void OnLeaderboardUpdate(UpdatePlayerStatisticsResult result)
    {
        Debug.Log("分数上传成功!");
    }

    void OnError(PlayFabError error)
    {
        // Failures of login, registration and score upload all end up here.
        if(messageText) messageText.text = error.ErrorMessage;
        Debug.LogError(error.GenerateErrorReport());
    }
}
