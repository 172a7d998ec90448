/*
 * Runs one networked race from the lobby panel through matchmaking, countdown, racing and exit,
 * with every side effect routed through the GameState switch in OnGameStateChanged. UI calls
 * (OnCarEnter, EnterRace, OnNicknameEntered) reach ENTERED and connect. Photon matchmaker events
 * then join a room, and once it is full the master client sends the OnRoomReady and StartCountDown
 * RPCs to all clients. Each client spawns its own car in READY and collects remote cars from
 * MultiplayerSpawnController.onPlayerInstantiated into the shared players list, which FixedUpdate
 * and the UpdateLeaderboard coroutine read for HUD, positions and finishing. Returning to NONE
 * restores the sun and the free-roam car, and may lock the race for resetSeconds through
 * unlockTime.
 */
using EVP;
using Photon;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The state field gates the entry points: EnterRace acts only from NONE, FinishRace only from
/// STARTED, EndRace only from FINISHED, StartRace only from COUNTDOWN, and matchmaker events are
/// dropped while NONE.
/// </summary>
public class RaceControllerMultiplayer : PhotonMatchmakerBehaviour
{
    [Serializable]
    public class StringEvent : UnityEvent<string>
    {
    }

    [Serializable]
    public class RaceInfo
    {
        public string raceName = "Race";
        /// <summary>
        /// Compared with each controller's lap counter in IsRacerFinished; 0 behaves like 1,
        /// finishing once lap exceeds 0.
        /// </summary>
        public int laps = 1;
        /// <summary>
        /// Paid in FINISHED when the local player is first (playerPosition 0); failReward is paid
        /// for any other position.
        /// </summary>
        public int winReward = 500;
        public int failReward = 125;

        /// <summary>
        /// Taken in READY unless free is set, and also copied to the lobby payment button.
        /// </summary>
        public int rateCost = 250;
        [Space]
        public bool free = false;

        public Sprite preview;
    }

    [Serializable]
    public class Events
    {
        public UnityEvent onRaceInitialized;
        public UnityEvent onRaceEnter;
        public UnityEvent onRaceStart;
        public UnityEvent onRaceEnd;
        public UnityEvent onRaceExit;
    }

    [Serializable]
    public class MultiplayerEvents
    {
        public UnityEvent onRaceEntered;
        public UnityEvent onNicknameEntered;
        public UnityEvent onConnected;
        public UnityEvent onRoomJoined;
        public UnityEvent onRoomReady;
        public UnityEvent onRaceStart;
        public UnityEvent onRaceEnd;
        public UnityEvent onRaceFailed;
        public UnityEvent onDisconnected;
        public UnityEvent onRaceExit;
    }

    /// <summary>
    /// One racer in the players list. A disconnect only clears connected and keeps the entry, so
    /// the leaderboard still ranks that car and shows its disconnected marker.
    /// </summary>
    public class PlayerHolder
    {
        public string name;
        public Sprite avatar;

        public PhotonPlayerHolder player;

        public EVPSmartAICarController aiController;
        public CarBehaviour behaviour;

        public bool connected = true;
    }

    public enum AIRandomType
    {
        ALL_CARS,
        EXCLUDE_PLAYER_CAR,
        ONLY_PLAYER_CAR,
    }

    /// <summary>
    /// The flow runs NONE, ENTERED (nickname screen), PREPARE (room joined), READY (room full, car
    /// spawned), COUNTDOWN, STARTED, FINISHED, and then back to NONE on exit or disconnect.
    /// </summary>
    public enum GameState
    {
        NONE,
        ENTERED,
        PREPARE,
        READY,
        COUNTDOWN,
        STARTED,
        FINISHED,
        ENDED,
    }

    public RaceInfo info;

    public GameController3 gameController;
    public PlayerMoney money;

    public Transform sunTransform;
    [Space]
    public bool freezeSunPosition = false;
    public bool customSunPosition = false;
    public Vector3 sunPosition;

    [Header("Game")]
    public RoomType raceType;

    /// <summary>
    /// The room is created for opponentsCount + 1 players, and that many leaderboard rows are
    /// shown.
    /// </summary>
    [Space]
    public int opponentsCount = 1;
    /// <summary>
    /// Length of the cooldown after leaving from READY or later; it both delays Reset and sets
    /// unlockTime.
    /// </summary>
    public float resetSeconds = 60f;
    [Space]
    public int countDownSeconds = 5;
    public float hideCountDownSeconds = 1f;
    [Space]
    public Transform spawnPoints;
    public GameObject finishPlane;
    [Space]
    public VehicleCameraController cameraController;
    public MouseOrbitImproved finishCamera;

    [Header("AI")]
    public AIRandomType randomType = AIRandomType.ALL_CARS;
    /// <summary>
    /// How far a racer's total distance may drop below its best before the wrong-way UI shows.
    /// </summary>
    public float wrongWayOffset = 10f;
    public float leaderboardUpdateTime = 0.2f;
    [Range(0f, 1f)]
    public float accelerationMod = 1f;
    [Range(0f, 1f)]
    public float brakeMod = 1f;
    /// <summary>
    /// Pass radius for controllers flagged as user-controlled; the opponent value applies to the
    /// others.
    /// </summary>
    public int waypointPassRangePlayer = 30;
    public int waypointPassRangeOpponent = 5;
    public SAICWaypointsContainer waypoints;

    [Space]
    public Events mainEvents;
    public Events customEvents;
    [Space]
    public MultiplayerEvents multiplayerEvents;

    [Header("UI")]
    public RaceInfoHolder holder;

    [Space]
    public RaceGUI raceUI;

    [Space]
    public Image preloaderImage;
    [Space]
    public float preloaderSeconds = 2f;

    [Space]
    public UnityEvent onRaceWin;
    public UnityEvent onRaceFailed;

    public Color oppponentsTextColor = Color.white;
    public Color playerTextColor = Color.green;

    /// <summary>
    /// Keyed by distance, so UpdateLeaderboard must make equal distances distinct before adding
    /// them.
    /// </summary>
    private Dictionary<float, PlayerHolder> racersByDistance = new Dictionary<float, PlayerHolder>();
    /// <summary>
    /// One row per child of the leaderboard container; row i shows position i + 1.
    /// </summary>
    private LeaderboardPlayerHolder[] leaderboardPlayers = new LeaderboardPlayerHolder[0];

    private List<PlayerHolder> players = new List<PlayerHolder>();

    private Dictionary<PhotonPlayer, EVPSmartAICarController> playerControllers = new Dictionary<PhotonPlayer, EVPSmartAICarController>();

    private GameState state = GameState.NONE;

    private Vector3 worldSunPosition;

    private DayTimeCycle timeCycle;

    private Transform playerCar;
    private VehicleStandardInput mobileInput;

    private PlayerHolder playerRacer;

    /// <summary>
    /// Zero-based; written by UpdateLeaderboard, read for the HUD position text and for the win
    /// check in FINISHED.
    /// </summary>
    private int playerPosition = 0;
    private int countDown;

    /// <summary>
    /// Index of the spawn point child used in READY, fixed when the room is joined.
    /// </summary>
    private int spawnPosition = 0;

    /// <summary>
    /// Compared with Time.unscaledTime; the lobby start button stays hidden until it has passed.
    /// </summary>
    private float unlockTime = 0f;

    /// <summary>
    /// ResetDelayed runs on this parent component, so its lifetime follows that object instead of
    /// this one.
    /// </summary>
    private CoroutineHost host;

    /// <summary>
    /// Kept as a field because StopCoroutine only stops the exact enumerator instance that was
    /// started.
    /// </summary>
    private IEnumerator updateLeaderboardCoroutine;

    private static string[] RandomNames = new string[] { "Alex", "Ben", "Dominik", "John", "Anny", "Robert", "Lili", "Brian" };

    private void Awake()
    {
        host = GetComponentInParent<CoroutineHost>();

        if (sunTransform)
        {
            timeCycle = sunTransform.GetComponent<DayTimeCycle>();
        }

        if (raceUI.leaderboardContainer)
        {
            // Rows are read once here, in child order, so reordering children changes which row
            // shows which position.
            leaderboardPlayers = new LeaderboardPlayerHolder[raceUI.leaderboardContainer.childCount];
            for (int i = 0; i < raceUI.leaderboardContainer.childCount; i++)
            {
                leaderboardPlayers[i] = raceUI.leaderboardContainer.GetChild(i).GetComponent<LeaderboardPlayerHolder>();
            }
        }

        // Gives the STARTED case a non-null enumerator to stop before the first real start.
        updateLeaderboardCoroutine = UpdateLeaderboard();
    }

    private void Start()
    {
        Reset();
    }

    /// <summary>
    /// Fills the lobby panel from info and rewires the start and exit buttons. Listeners are
    /// cleared first so repeated visits do not stack handlers.
    /// </summary>
    public void OnCarEnter()
    {
        holder.raceNameText.text = info.raceName;
        holder.previewImage.sprite = info.preview;

        holder.costText.text = info.winReward.ToString();
        holder.lapsObject.SetActive(info.laps > 1);
        holder.lapsText.text = info.laps.ToString();

        holder.rateCostText.text = info.rateCost.ToString();
        holder.rateCostObject.SetActive(!info.free);
        holder.paymentButton.cost = info.rateCost;

        holder.onStartButtonClick.RemoveAllListeners();
        holder.onStartButtonClick.AddListener(EnterRace);

        raceUI.onExitButtonClick.RemoveAllListeners();
        raceUI.onExitButtonClick.AddListener(() => ExitRace(false));

        // During the cooldown the lock object shows instead, and UpdateLockTimer swaps them back
        // when it ends. It is started by name so OnCarExit and ENTERED can stop it by the same
        // name.
        if (unlockTime < Time.unscaledTime)
        {
            holder.startButton.SetActive(true);
            holder.lockedObject.SetActive(false);
        }
        else
        {
            holder.startButton.SetActive(false);
            holder.lockedObject.SetActive(true);
            StartCoroutine("UpdateLockTimer");
        }
    }

    public void OnCarExit()
    {
        StopCoroutine("UpdateLockTimer");
    }

    /// <summary>
    /// Refreshes the remaining cooldown once a second until unlockTime passes, then restores the
    /// start button.
    /// </summary>
    private IEnumerator UpdateLockTimer()
    {
        float lockTimer = 0f;
        holder.lockTimerText.text = string.Empty;

        while (unlockTime >= Time.unscaledTime)
        {
            lockTimer = unlockTime - Time.unscaledTime;
            // Example: 75.4 s left gives minutes 1 and seconds 15.4, which the "00" format rounds,
            // shown as "01:15".
            holder.lockTimerText.text = string.Format("{0:00}:{1:00}", (int)(lockTimer / 60f), (lockTimer % 60f));
            yield return new WaitForSeconds(1f);
        }

        holder.lockedObject.SetActive(false);
        holder.startButton.SetActive(true);
    }

    /// <summary>
    /// Points a car's controller at this race's waypoints and tuning, then resets the controller
    /// and its vehicle controller so they start clean with these values.
    /// </summary>
    private void InitializePlayerHolder(ref PlayerHolder h, GameObject car, bool isRealPlayer)
    {
        h.aiController = car.GetComponent<EVPSmartAICarController>();
        h.behaviour = car.GetComponent<CarBehaviour>();

        h.aiController.accelerationMod = accelerationMod;
        h.aiController.brakeMod = brakeMod;
        h.aiController.waypointsContainer = waypoints;
        h.aiController.controlledByUser = isRealPlayer;
        h.aiController.nextWaypointPassRadius = isRealPlayer ? waypointPassRangePlayer : waypointPassRangeOpponent;
        h.aiController.Reset();
        h.aiController.controller.Reset();

        h.behaviour.musicPlayer.gameObject.SetActive(false);
        // Without a DayTimeCycle on sunTransform the lights stay off.
        h.behaviour.FrontLight(timeCycle && timeCycle.currentState == DayTimeCycle.DayState.NIGHT);
    }

    /// <summary>
    /// Each physics step updates the local HUD while racing and brakes any racer that has finished.
    /// </summary>
    private void FixedUpdate()
    {
        switch (state)
        {
            case GameState.COUNTDOWN:
                break;
            case GameState.STARTED:
                if (!IsRacerFinished(playerRacer.aiController))
                {
                    // lap counts completed laps, so lap 0 is shown as "1 / laps".
                    raceUI.lapsText.text = string.Format("{0} / {1}", playerRacer.aiController.lap + 1, info.laps);
                    raceUI.positionText.text = string.Format("{0} / {1}", playerPosition + 1, players.Count);
                    // The finish plane appears only on the last lap past halfway; with 3 laps and
                    // 40 waypoints that means lap 2 and currentWaypoint above 20.
                    finishPlane.SetActive(playerRacer.aiController.lap == info.laps - 1 && playerRacer.aiController.currentWaypoint > waypoints.waypoints.Count / 2);
                    // Example: best 500, offset 10, current 489 shows wrong way; a
                    // maxDistancePassed of 0 keeps it hidden before any progress.
                    raceUI.wrongWayUI.SetActive(playerRacer.aiController.totalDistancePassed < playerRacer.aiController.maxDistancePassed - wrongWayOffset && playerRacer.aiController.maxDistancePassed > 0f);
                }
                else
                {
                    // state is already FINISHED when the braking loop below runs, so the local car
                    // is stopped in the same step.
                    OnGameStateChanged(GameState.FINISHED);
                }
                break;
        }

        if (state == GameState.STARTED || state == GameState.FINISHED)
        {
            foreach (var racer in players)
            {
                if (racer != null && racer.aiController)
                {
                    // The enabled check makes this run once per racer, leaving the brake held
                    // afterwards.
                    if (IsRacerFinished(racer.aiController) && racer.aiController.enabled)
                    {
                        racer.aiController.enabled = false;
                        racer.aiController.controller.throttleInput = 0f;
                        racer.aiController.controller.steerInput = 0f;
                        racer.aiController.controller.brakeInput = 1f;
                    }
                }
            }
        }
    }

    /// <summary>
    /// With laps 3, a racer is finished once lap reaches 3; with laps 0, once lap exceeds 0; with
    /// negative laps, never.
    /// </summary>
    private bool IsRacerFinished(EVPSmartAICarController racer)
    {
        return (info.laps > 0 && racer.lap >= info.laps) || (info.laps == 0 && racer.lap > info.laps);
    }

    protected override void OnMatchmakerEvent<T>(MatchmakerEventType e, T arg)
    {
        // Dropping events while NONE keeps a late matchmaker callback from re-entering the race
        // flow after exit.
        if (state == GameState.NONE)
        {
            return;
        }

        base.OnMatchmakerEvent(e, arg);

        switch (e)
        {
            case MatchmakerEventType.CONNECTED:
                multiplayerEvents.onConnected.Invoke();
                JoinRace(raceType, info.raceName, (byte)(opponentsCount + 1));
                break;
            case MatchmakerEventType.ROOM_JOINED:
                // The nth player to join takes spawn child n - 1, so the third joiner uses child
                // 2.
                spawnPosition = PhotonNetwork.room.playerCount - 1;

                players.Clear();

                multiplayerEvents.onRoomJoined.Invoke();
                OnGameStateChanged(GameState.PREPARE);
                // Replays a connection event for the local player, so a client that fills the room
                // as the last joiner also runs the full-room check.
                OnMatchmakerEvent(MatchmakerEventType.PLAYER_CONNECTED, PhotonNetwork.player);
                break;
            case MatchmakerEventType.DISCONNECTED:
            case MatchmakerEventType.CONNECTION_LOST:
                multiplayerEvents.onDisconnected.Invoke();
                // The previous state is passed as arg so the NONE case can choose between the
                // cooldown and an immediate Reset.
                OnGameStateChanged(GameState.NONE, state);
                break;
            case MatchmakerEventType.FAIL_TO_JOIN_ROOM:
                break;
            case MatchmakerEventType.PLAYER_DISCONNECTED:
                if (arg is PhotonPlayer)
                {
                    var leftPlayer = arg as PhotonPlayer;
                    for (int i = 0; i < players.Count; i++)
                    {
                        // Matching is by Photon player ID; the entry is only flagged, never
                        // removed.
                        if (players[i].player.Player.ID == leftPlayer.ID)
                        {
                            players[i].connected = false;
                        }
                    }
                }
                break;
            case MatchmakerEventType.PLAYER_CONNECTED:
                // Only the master sends OnRoomReady, and sending it to all via the server gives
                // every client its READY transition.
                if (PhotonNetwork.inRoom && PhotonNetwork.room.playerCount == PhotonNetwork.room.maxPlayers)
                {
                    if (PhotonNetwork.player.isMasterClient)
                    {
                        photonView.RPC("OnRoomReady", PhotonTargets.AllViaServer);
                    }
                }
                break;
        }
    }

    private void OnGameStateChanged(GameState newState)
    {
        OnGameStateChanged<object>(newState, null);
    }

    /// <summary>
    /// Each case runs while state still holds the old value, and state is set only at the end; the
    /// NONE case relies on this to read the previous state.
    /// </summary>
    private void OnGameStateChanged<T>(GameState newState, T arg)
    {
        Debug.Log(name + " : Race state changed : " + newState.ToString() + ", arg : " + arg);

        switch (newState)
        {
            case GameState.ENTERED:
                mainEvents.onRaceEnter.Invoke();
                customEvents.onRaceEnter.Invoke();
                multiplayerEvents.onRaceEntered.Invoke();

                raceUI.nicknameField.text = PlayerInfo.Nickname;
                StopCoroutine("UpdateLockTimer");
                break;
            case GameState.PREPARE:
                if (sunTransform && customSunPosition)
                {
                    worldSunPosition = sunTransform.rotation.eulerAngles;
                    sunTransform.rotation = Quaternion.Euler(sunPosition);
                }
                if (timeCycle)
                {
                    if (freezeSunPosition)
                    {
                        timeCycle.enabled = false;
                    }
                    timeCycle.onDayStateChanged += TimeCycle_onDayStateChanged;
                }

                // Rows beyond the room size are hidden; with one opponent only rows 0 and 1 stay
                // visible.
                for (int i = 0; i < raceUI.leaderboardContainer.childCount; i++)
                {
                    leaderboardPlayers[i].gameObject.SetActive(i < (opponentsCount + 1));
                }

                players.Clear();

                // Subscribed in PREPARE so remote cars spawned before this client reaches READY
                // are still captured, and kept until NONE, so a car whose message comes after the
                // master's countdown is too.
                MultiplayerSpawnController.onPlayerInstantiated += MultiplayerSpawnController_onPlayerInstantiated;
                break;
            case GameState.READY:
                // The entry fee is taken once the room is full, before the race car is spawned. A
                // free race takes none.
                if (!info.free)
                {
                    money.GetMoney(info.rateCost);
                }

                multiplayerEvents.onRoomReady.Invoke();

                // The car prefab comes from the global car list at the index of the current car's
                // ID, and is spawned at this client's spawn point.
                int currentCarId = gameController.GetPlayerCar().GetComponent<CarDataHolder>().ID;
                var spawnPoint = spawnPoints.GetChild(spawnPosition);
                var car = PhotonNetwork.Instantiate("Cars/" + OG.OGResources.Cars.GetAll()[currentCarId].name, spawnPoint.position, spawnPoint.rotation, 0);

                // The networked car replaces the current player car, and the camera target it gets
                // is handed to the finish camera.
                gameController.SetPlayerCar(car, true);

                playerCar = gameController.GetPlayerCar();
                finishCamera.target = cameraController.target;

                // The local racer is added here, which is why the spawn handler skips local
                // senders.
                PlayerHolder player = new PlayerHolder();
                InitializePlayer(ref player, car, PhotonNetwork.player);

                players.Add(player);
                playerRacer = player;

                mobileInput = playerCar.GetComponent<VehicleStandardInput>();
                // Input stays off until STARTED. Continuous forward and reverse follows the
                // inverse of manual transmission, and is true when there is no input manager.
                mobileInput.enabled = false;
                mobileInput.continuousForwardAndReverse = gameController.inputManager != null ? !gameController.inputManager.ManualTransmission : true;

                if (PhotonNetwork.player.isMasterClient)
                {
                    // Closing the room keeps new players out once the countdown is sent to every
                    // client.
                    PhotonNetwork.room.open = false;
                    photonView.RPC("StartCountDown", PhotonTargets.AllViaServer);
                }

                break;
            case GameState.COUNTDOWN:
                // Every client runs its own countdown, and each sends StartRace when it ends.
                countDown = countDownSeconds;
                StartCoroutine(UpdateCountDown());
                raceUI.countDownUI.SetActive(true);
                finishPlane.SetActive(false);

                Analytics.AnalyticsEventTracker.Track(Analytics.FlurryEvent.MULTIPLAYER_RACE_START, new KeyValuePair<string, string>("name", info.raceName));
                break;
            case GameState.STARTED:
                mainEvents.onRaceStart.Invoke();
                customEvents.onRaceStart.Invoke();
                multiplayerEvents.onRaceStart.Invoke();

                StopCoroutine(UpdateCountDown());
                StartCoroutine(HideCountDown());
                if (raceUI.countDownText)
                {
                    raceUI.countDownText.text = "GO";
                }

                // Every racer's controller is enabled together here, including the local car,
                // whose controller is flagged as user-controlled.
                foreach (var racer in players)
                {
                    racer.aiController.enabled = true;
                }

                mobileInput.enabled = true;

                raceUI.lapsUI.SetActive(info.laps > 1);

                // A fresh enumerator is made after stopping the old one, so a previous leaderboard
                // loop cannot keep running beside the new one.
                StopCoroutine(updateLeaderboardCoroutine);
                updateLeaderboardCoroutine = UpdateLeaderboard();
                StartCoroutine(updateLeaderboardCoroutine);

                break;
            case GameState.FINISHED:
                mainEvents.onRaceEnd.Invoke();
                customEvents.onRaceEnd.Invoke();
                multiplayerEvents.onRaceEnd.Invoke();

                finishPlane.SetActive(false);

                raceUI.rewardCostText.text = info.winReward.ToString();
                raceUI.failRewardCostText.text = info.failReward.ToString();
                // Success or failure rests on playerPosition as last written by UpdateLeaderboard.
                raceUI.failUI.SetActive(playerPosition != 0);
                raceUI.successUI.SetActive(playerPosition == 0);

                if (money && playerPosition == 0)
                {
                    money.AddMoney(info.winReward);
                }
                else
                {
                    money.AddMoney(info.failReward);
                }

                mobileInput.enabled = false;

                StopCoroutine(updateLeaderboardCoroutine);

                Analytics.AnalyticsEventTracker.Track(Analytics.FlurryEvent.MULTIPLAYER_RACE_FINISH, new KeyValuePair<string, string>("name", info.raceName), new KeyValuePair<string, string>("win", playerPosition == 0 ? "yes" : "no"));
                break;
            case GameState.NONE:
                mainEvents.onRaceExit.Invoke();
                customEvents.onRaceExit.Invoke();
                multiplayerEvents.onRaceExit.Invoke();

                // Left at the nickname step, the race never saved the world's sun.
                if (sunTransform && customSunPosition && state != GameState.ENTERED)
                {
                    sunTransform.rotation = Quaternion.Euler(worldSunPosition);
                }
                if (timeCycle)
                {
                    if (freezeSunPosition)
                    {
                        timeCycle.enabled = true;
                    }
                    timeCycle.onDayStateChanged -= TimeCycle_onDayStateChanged;
                }

                // Finds the free-roam car with the current car ID, moves it to the race car's pose
                // and destroys the race car, so the player carries on from where the race ended.
                int carID = PlayerInfo.CurrentCarID;
                Transform freeRoamCar = null;
                for (int i = 0; i < gameController.interactiveCars.Length; i++)
                {
                    var carData = gameController.interactiveCars[i].GetComponent<CarDataHolder>();
                    if (carData.ID == carID)
                    {
                        freeRoamCar = gameController.interactiveCars[i].transform;
                        break;
                    }
                }

                if (freeRoamCar && playerCar)
                {
                    freeRoamCar.position = playerCar.position;
                    freeRoamCar.rotation = playerCar.rotation;

                    Destroy(playerCar.gameObject);
                }

                gameController.SetPlayerCar(freeRoamCar.gameObject, false);

                players.Clear();
                MultiplayerSpawnController.onPlayerInstantiated -= MultiplayerSpawnController_onPlayerInstantiated;

                // Leaving from READY or later starts the resetSeconds cooldown, because the fee,
                // if any, was taken and a car spawned. Earlier states reset at once. A
                // non-GameState arg does neither.
                if (arg is GameState)
                {
                    // The arg goes through object because T is generic and cannot be cast to
                    // GameState directly.
                    switch ((GameState)(object)arg)
                    {
                        case GameState.READY:
                        case GameState.COUNTDOWN:
                        case GameState.STARTED:
                        case GameState.FINISHED:
                            host.StartCoroutine(ResetDelayed());
                            unlockTime = Time.unscaledTime + resetSeconds;
                            break;
                        default:
                            Reset();
                            break;
                    }
                }
                break;
        }

        state = newState;
    }

    /// <summary>
    /// Registers remote cars as they are instantiated; the local car is skipped because READY
    /// already added it, and a sender whose ID is already listed is ignored.
    /// </summary>
    private void MultiplayerSpawnController_onPlayerInstantiated(GameObject gameObject, PhotonMessageInfo info)
    {
        if (!info.sender.isLocal)
        {
            bool alreadyRegistered = false;
            foreach (var racer in players)
            {
                if (racer.player != null && racer.player.Player.ID == info.sender.ID)
                {
                    alreadyRegistered = true;
                }
            }
            if (!alreadyRegistered)
            {
                PlayerHolder player = new PlayerHolder();
                InitializePlayer(ref player, gameObject, info.sender);
                players.Add(player);
            }
        }
    }

    /// <summary>
    /// Every racer set up here, remote ones too, is flagged as user-controlled; its display name
    /// comes from the nickname stored on its Photon player.
    /// </summary>
    private void InitializePlayer(ref PlayerHolder h, GameObject car, PhotonPlayer player)
    {
        InitializePlayerHolder(ref h, car, true);
        h.connected = true;
        h.player = PhotonPlayerHolder.With(player);
        h.name = h.player.Nickname;
    }

    /// <summary>
    /// When connected it only calls Disconnect, leaving the NONE transition to the DISCONNECTED or
    /// CONNECTION_LOST case; offline it goes to NONE directly, passing the current state as arg.
    /// </summary>
    public void ExitRace(bool reset)
    {
        if (state != GameState.NONE)
        {
            if (PhotonNetwork.connected || PhotonNetwork.connectedAndReady || PhotonNetwork.connecting)
            {
                Disconnect();
            }
            else
            {
                OnGameStateChanged(GameState.NONE, state);
            }
        }
    }

    /// <summary>
    /// Stores nickname, car ID and tuning state on the local Photon player before connecting; the
    /// CONNECTED event then joins the race room.
    /// </summary>
    public void OnNicknameEntered()
    {
        multiplayerEvents.onNicknameEntered.Invoke();

        PlayerInfo.Nickname = raceUI.nicknameField.text;

        var playerHolder = PhotonPlayerHolder.With(PhotonNetwork.player);
        playerHolder.Nickname = PlayerInfo.Nickname;
        playerHolder.Car = PlayerInfo.CurrentCarID;
        playerHolder.TuningState = gameController.GetPlayerCar().GetComponent<CarTuningController>().SerializeTuningState();
        playerHolder.Save();

        Analytics.AnalyticsEventTracker.Track(Analytics.FlurryEvent.MULTIPLAYER_RACE_ENTER, new KeyValuePair<string, string>("name", info.raceName));

        Connect(Build.MultiplayerVersion);
    }

    /// <summary>
    /// Waits preloaderSeconds, then enters COUNTDOWN.
    /// </summary>
    private IEnumerator StartCountDownDelayed()
    {
        yield return new WaitForSeconds(preloaderSeconds);

        OnGameStateChanged(GameState.COUNTDOWN);
    }

    /// <summary>
    /// With countDownSeconds 5 it shows 5, 4, 3, 2, 1 one second apart, then sends StartRace; with
    /// 0 or less it sends at once.
    /// </summary>
    private IEnumerator UpdateCountDown()
    {
        int count = countDownSeconds;
        while (count >= 1)
        {
            if (raceUI.countDownText != null)
            {
                raceUI.countDownText.text = count.ToString();
            }

            yield return new WaitForSeconds(1f);
            count--;
        }
        photonView.RPC("StartRace", PhotonTargets.AllViaServer);
    }

    /// <summary>
    /// Keeps the "GO" text on screen for hideCountDownSeconds after the start.
    /// </summary>
    private IEnumerator HideCountDown()
    {
        yield return new WaitForSeconds(hideCountDownSeconds);

        raceUI.countDownUI.SetActive(false);
    }

    /// <summary>
    /// Only acts from NONE; it rewires the nickname button so the next step is OnNicknameEntered.
    /// </summary>
    public void EnterRace()
    {
        Debug.Log("Enter race " + state);
        if (state != GameState.NONE)
        {
            return;
        }

        raceUI.enterNicknameButton.onClick.RemoveAllListeners();
        raceUI.enterNicknameButton.onClick.AddListener(OnNicknameEntered);

        OnGameStateChanged(GameState.ENTERED);
    }

    [PunRPC]
    public void StartCountDown()
    {
        OnGameStateChanged(GameState.COUNTDOWN);
    }

    [PunRPC]
    public void StartRace()
    {
        // Every client sends StartRace when its own countdown ends. Only the first one starts the
        // race.
        if (state != GameState.COUNTDOWN)
        {
            return;
        }

        OnGameStateChanged(GameState.STARTED);
    }

    [PunRPC]
    private void OnRoomReady()
    {
        OnGameStateChanged(GameState.READY);
    }

    public void FinishRace()
    {
        if (state != GameState.STARTED)
        {
            return;
        }

        OnGameStateChanged(GameState.FINISHED);
    }

    public void EndRace()
    {
        if (state != GameState.FINISHED)
        {
            return;
        }

        if (PhotonNetwork.connected || PhotonNetwork.connectedAndReady || PhotonNetwork.connecting)
        {
            Disconnect();
        }
        else
        {
            OnGameStateChanged(GameState.NONE, state);
        }
    }

    /// <summary>
    /// Sets state directly without OnGameStateChanged, so no exit events fire; only the initialized
    /// events run.
    /// </summary>
    private void Reset()
    {
        mainEvents.onRaceInitialized.Invoke();
        customEvents.onRaceInitialized.Invoke();

        state = GameState.NONE;
    }

    /// <summary>
    /// Waits the same resetSeconds that was added to unlockTime before re-initializing.
    /// </summary>
    private IEnumerator ResetDelayed()
    {
        yield return new WaitForSeconds(resetSeconds);

        Debug.Log(gameObject.name + " : " + name + " : Reset");
        Reset();
    }

    /// <summary>
    /// Ranks racers by total distance every leaderboardUpdateTime until the local racer finishes.
    /// </summary>
    private IEnumerator UpdateLeaderboard()
    {
        List<float> dist = new List<float>();

        while (!IsRacerFinished(playerRacer.aiController))
        {
            dist.Clear();
            racersByDistance.Clear();
            for (int i = 0; i < players.Count; i++)
            {
                float distance = players[i].aiController.totalDistancePassed;
                if (racersByDistance.ContainsKey(distance))
                {
                    // Tie-break: two racers at 120, with the second at i = 1, key it as 120 - 2 *
                    // deltaTime, ranking it just behind.
                    distance -= Time.deltaTime * (i + 1);
                }
                dist.Add(distance);
                racersByDistance.Add(distance, players[i]);
            }

            // Sorted ascending, so reading from the end puts the largest distance in row 0, which
            // is position 1.
            dist.Sort();

            for (int i = 0; i < dist.Count; i++)
            {
                PlayerHolder racer = racersByDistance[dist[players.Count - i - 1]];
                bool isLocalPlayer = racer.player.Player != null && racer.player.Player.isLocal;
                var lph = leaderboardPlayers[i];

                lph.avatar.sprite = racer.avatar;
                lph.positionText.text = (i + 1).ToString();
                lph.nameText.text = racer.name;
                lph.disconnectedImage.gameObject.SetActive(!racer.connected && !isLocalPlayer);

                lph.positionText.color = isLocalPlayer ? playerTextColor : oppponentsTextColor;
                lph.nameText.color = isLocalPlayer ? playerTextColor : oppponentsTextColor;

                // Gap from the local racer: local 300 against a leader at 320 shows "-20.0m", and
                // the local row, at gap 0, stays blank.
                float distance = playerRacer.aiController.totalDistancePassed - dist[players.Count - i - 1];
                lph.distantionText.text = distance != 0f ? string.Format("{0:0.0}m", distance) : string.Empty;

                if (isLocalPlayer)
                {
                    // The local racer's row index becomes playerPosition for the HUD and the win
                    // check.
                    playerPosition = i;
                }
            }

            yield return new WaitForSeconds(leaderboardUpdateTime);
        }
    }

    /// <summary>
    /// Switches every racer's front lights when the day state changes; it is subscribed in PREPARE
    /// and removed in NONE.
    /// </summary>
    private void TimeCycle_onDayStateChanged(DayTimeCycle.DayState state)
    {
        foreach (var racer in players)
        {
            if (racer.behaviour)
            {
                racer.behaviour.FrontLight(state == DayTimeCycle.DayState.NIGHT);
            }
        }
    }
}
