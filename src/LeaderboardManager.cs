/*
 * Fetches the top ten entries of the PlayFab statistic BestWinRate each time this component is
 * enabled, and rebuilds a list of rows under rowsParent from rowPrefab. GetLeaderboard shows the
 * loading object, clears the old rows and sends the request. OnSuccess or OnError hides the
 * loading object when the answer arrives. OnSuccess writes each entry's rank, name and stored
 * value into the row's text labels, reading the value as a percentage times 100.
 */
using UnityEngine;
using PlayFab;
using UnityEngine.UI;
using TMPro;
using PlayFab.ClientModels;

public class LeaderboardManager : MonoBehaviour
{
    [Header("UI 引用")]
    public GameObject rowPrefab;      // 排行条目的预制体
    public Transform rowsParent;      // 列表的父物体 (Content)
    public GameObject loadingText;    // "加载中..." 的文字，加载完应该隐藏

    void OnEnable()
    {
        Debug.LogWarning("1. 面板已打开，准备拉取排行榜...");

        GetLeaderboard();
    }

    public void GetLeaderboard()
    {
        // 显示加载动画
        if (loadingText) loadingText.SetActive(true);

        // 清理旧的条目
        foreach (Transform child in rowsParent)
        {
            // Destroy takes effect at the end of the frame, so the children stay in place while
            // this loop walks them.
            Destroy(child.gameObject);
        }

        Debug.LogWarning("2. 正在向 PlayFab 发送请求 (BestWinRate)...");

        // 发送请求
        var request = new GetLeaderboardRequest
        {
            StatisticName = "BestWinRate",
            StartPosition = 0,
            MaxResultsCount = 10
        };

        // The call returns at once, and the answer arrives later through OnSuccess or OnError.
        PlayFabClientAPI.GetLeaderboard(request, OnSuccess, OnError);
    }

    void OnSuccess(GetLeaderboardResult result)
    {
        Debug.LogWarning($"3. 请求成功! 共拉取到 {result.Leaderboard.Count} 条数据");

        // 隐藏加载动画
        if (loadingText) loadingText.SetActive(false);

        // An empty result is only logged, and the clear below still runs, so the list ends up
        // empty.
        if (result.Leaderboard.Count == 0)
        {
            Debug.LogWarning("!!! 排行榜数据为空。可能是刚上传还没刷新，或没有玩过挑战模式。");
        }

        // Cleared again: an earlier request's answer may have added rows since GetLeaderboard cleared them
        foreach (Transform child in rowsParent)
        {
            Destroy(child.gameObject);
        }

        foreach (var item in result.Leaderboard)
        {
            GameObject newRow = Instantiate(rowPrefab, rowsParent);

            // 1. 修正大小
            newRow.transform.localScale = Vector3.one;

            // 2. 保持 X 和 Y 不动，但把 Z 强行设为 0！
            Vector3 fixedPos = newRow.transform.localPosition;
            fixedPos.z = 0f; // 解决“消失”问题的关键：强制归零
            
            newRow.transform.localPosition = fixedPos;

            // 3. 同步旋转
            newRow.transform.localRotation = Quaternion.identity;

            // 调试日志
            Debug.Log($"   > 生成数据行: 排名 {item.Position} - 分数 {item.StatValue}");

            // Labels come back in hierarchy order, so the prefab must order them as rank, name,
            // value; with more than three labels, the extra ones are left untouched.
            TextMeshProUGUI[] rowTexts = newRow.GetComponentsInChildren<TextMeshProUGUI>();
            if (rowTexts.Length >= 3)
            {
                // Position is zero-based, so the top entry, Position 0, shows as 1.
                rowTexts[0].text = (item.Position + 1).ToString();
                string name = item.DisplayName;
                // Without a display name, the first six characters of the PlayFab id are shown
                // instead.
                if (string.IsNullOrEmpty(name)) name = item.PlayFabId.Substring(0, 6);
                rowTexts[1].text = name;
                // StatValue holds the rate times 100: 8750 becomes 87.5 and prints as 87.50%.
                float winRate = item.StatValue / 100f;
                rowTexts[2].text = $"{winRate:F2}%";
            }
            else if (rowTexts.Length == 2)
            {
                // A two-label prefab gets the name and the value only, with no rank.
                string name = item.DisplayName;
                if (string.IsNullOrEmpty(name)) name = item.PlayFabId.Substring(0, 6);
                rowTexts[0].text = name;
                float winRate = item.StatValue / 100f;
                rowTexts[1].text = $"{winRate:F2}%";
            }
            else
            {
                Debug.LogError($"[UI 错误] RankItem 里的 Text 组件数量不对！找到了 {rowTexts.Length} 个。");
            }
        }
    }

    void OnError(PlayFabError error)
    {
        Debug.LogError($"4. 获取排行榜失败: {error.GenerateErrorReport()}");
        // On failure, the list stays empty because GetLeaderboard already cleared it.
        if (loadingText) loadingText.SetActive(false);
    }
}
