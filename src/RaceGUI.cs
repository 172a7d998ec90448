/*
 * Holds the race HUD and menu objects that the race controller writes into; Awake and Reset fire
 * onReset and clear the timer and detail texts.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class RaceGUI : MonoBehaviour
{
    [Header("Preloader")]
    public GameObject preloaderUI;
    public Image preloaderImage;

    [Header("Multiplayer")]
    public GameObject multiplayerUI;
    public GameObject nicknameUI;
    public GameObject searchGameUI;
    [Space]
    public InputField nicknameField;
    public Button enterNicknameButton;
    public Button exitButton;
    [Space]
    public Text loadingText;

    [Header("Countdown")]
    public GameObject countDownUI;
    public Text countDownText;

    [Header("Race")]
    public GameObject raceUI;
    public GameObject lapsUI;
    public Text positionText;
    public Text lapsText;
    public Text timerText;
    public Text rewardText;
    public Text detailText;

    [Space]
    public GameObject rewardUI;

    public GameObject wrongWayUI;

    [Space]
    public Transform leaderboardContainer;

    [Header("Finish")]
    public GameObject finishUI;
    public GameObject failUI;
    public GameObject successUI;
    public Text rewardCostText;
    public Text failRewardCostText;

    [Header("Events")]
    [Space]
    public UnityEvent onReset;
    [HideInInspector]
    public UnityEvent onExitButtonClick;

    private void Awake()
    {
        Reset();
    }

    /// <summary>
    /// Public so it can be called again later, and it also runs once from Awake.
    /// </summary>
    public void Reset()
    {
        onReset.Invoke();

        timerText.text = string.Empty;
        detailText.text = string.Empty;
    }

    public void OnExitButtonClick()
    {
        onExitButtonClick.Invoke();
    }
}
