/*
 * Runs a race against AI opponents as a state machine that moves NONE → PREPARE → COUNTDOWN →
 * STARTED → FINISHED and back to NONE. OnCarEnter fills the race panel and wires its start and
 * exit buttons to EnterRace and ExitRace. PREPARE builds the racers and places them on spawn
 * points; after a preloader delay, COUNTDOWN runs a coroutine that moves to STARTED, where every
 * controller is enabled. While the race runs, FixedUpdate drives the HUD and ends the race once
 * the player finishes, and a coroutine ranks racers by distance. Exiting destroys the opponents,
 * restores the sun, and locks the start button for resetSeconds.
 */
using Analytics;
using EVP;
using OG;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class RaceController : PhotonMatchmakerBehaviour
{
    public enum GameState { NONE, PREPARE, COUNTDOWN, STARTED, FINISHED,ENDED}
    public enum GameType { AI,MULTIPLAYER}
    public enum AIRandomType { ALL_CARS,EXCLUDE_PLAYER_CAR,ONLY_PLAYER_CAR}

    [System.Serializable]
    public class StringEvent : UnityEvent<string> { };

    [System.Serializable]
    public class RaceInfo
    {
        public Sprite preview;

        [Space]
        public bool free;

        public string raceName = "Race";
        public int laps = 1;
        public int winReward = 500;
        public int failReward = 125;
        public int rateCost = 250;
    }

    [System.Serializable]
    public class Events
    {
        public UnityEvent onRaceInitialized;
        public UnityEvent onRaceEnter;
        public UnityEvent onRaceStart;
        public UnityEvent onRaceEnd;
        public UnityEvent onRaceExit;
    }

    [System.Serializable]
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
    /// A struct, so CreateOpponents fills array slots by ref, and playerRacer is a copy of
    /// players[0] taken once all its fields are set.
    /// </summary>
    public struct PlayerHolder
    {
        public string name;
        public Sprite avatar;

        public PhotonPlayerHolder player;

        public EVPSmartAICarController aiController;
        public CarBehaviour behaviour;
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
    public GameType gameType = GameType.AI;
    public RoomType raceType;

    [Space]
    public int opponentsCount = 1;
    public float resetSeconds = 60f;

    [Space]
    public int countDownSeconds = 5;
    public float hideCountDownSeconds = 1f;

    [Space]
    public Transform spawnPoints;
    public GameObject finishPlane;
    public float wrongWayOffset = 10f;

    [Space]
    public VehicleCameraController cameraController;
    public MouseOrbitImproved finishCamera;

    [Header("AI")]
    public AIRandomType randomType = AIRandomType.ALL_CARS;
    public float leaderboardUpdateTime = .2f;

    [Range(0, 1)]
    public float accelerationMod = 1f;
    [Range(0, 1)]
    public float brakeMod = 1f;

    public int waypointPassRangePlayer = 30;
    public int waypointPassRangeOpponent = 5;

    public SAICWaypointsContainer waypoints;

    [Space]
    public Events mainEvents;
    public Events customEvents;

    [Header("UI")]
    public RaceInfoHolder holder;

    [Space]
    public RaceGUI raceUI;

    [Space]
    public Sprite racePreview;

    [Space]
    public float preloaderSeconds = 2f;

    public Color oppponentsTextColor = Color.white;
    public Color playerTextColor = Color.green;

    [Space]
    public UnityEvent onRaceWin;
    public UnityEvent onRaceFailed;

    /// <summary>
    /// Maps a distance to its racer. Keys must be unique, which is why UpdateLeaderboard shifts
    /// tied distances.
    /// </summary>
    Dictionary<float, PlayerHolder> racersByDistance = new Dictionary<float, PlayerHolder>();

    /// <summary>
    /// One row per child of leaderboardContainer, in child order; row i shows position i + 1.
    /// </summary>
    LeaderboardPlayerHolder[] leaderboardPlayers = new LeaderboardPlayerHolder[0];
    /// <summary>
    /// Index 0 is always the player's own car and indexes 1..opponentsCount are spawned opponents.
    /// The array is empty outside a race.
    /// </summary>
    PlayerHolder[] players = new PlayerHolder[0];
    Dictionary<PhotonPlayer, EVPSmartAICarController> playerControllers = new Dictionary<PhotonPlayer, EVPSmartAICarController>();

    GameState state = GameState.NONE;

    Vector3 worldSunPosition;

    DayTimeCycle timeCycle;

    Transform playerCar;
    VehicleStandardInput mobileInput = null;

    PlayerHolder playerRacer;

    /// <summary>
    /// Zero-based: 0 means the player is leading, which decides the win reward and the success or
    /// fail screen.
    /// </summary>
    int playerPosition = 0;
    int countDown;

    /// <summary>
    /// Unscaled time before which the start button stays locked. It is 0 at launch, so the race is
    /// open at first.
    /// </summary>
    float unlockTime = 0f;

    CoroutineHost host;

    /// <summary>
    /// The running leaderboard enumerator, kept so StopCoroutine can stop this same instance; a fresh
    /// UpdateLeaderboard() would not match.
    /// </summary>
    IEnumerator updateLeaderboardCoroutine;

    private void Awake()
    {
        // Coroutines started on host follow that component's lifetime rather than this one's.
        host = GetComponentInParent<CoroutineHost>();

        if (sunTransform)
            timeCycle = sunTransform.GetComponent<DayTimeCycle>();

        if (raceUI.leaderboardContainer)
        {
            leaderboardPlayers = new LeaderboardPlayerHolder[raceUI.leaderboardContainer.childCount];

            for (int i = 0; i < raceUI.leaderboardContainer.childCount; i++)
                leaderboardPlayers[i] = raceUI.leaderboardContainer.GetChild(i).GetComponent<LeaderboardPlayerHolder>();
        }

        updateLeaderboardCoroutine = UpdateLeaderboard();
    }

    private void Start()
    {
        Reset();        
    }

    public void OnCarEnter()
    {
        holder.raceNameText.text = info.raceName;
        holder.previewImage.sprite = info.preview;
        holder.costText.text = info.winReward.ToString();

        // The laps row is shown only for races with more than one lap.
        holder.lapsObject.SetActive(info.laps > 1);
        holder.lapsText.text = info.laps.ToString();

        holder.rateCostText.text = info.rateCost.ToString();
        holder.rateCostObject.SetActive(!info.free);

        holder.paymentButton.cost = info.rateCost;

        holder.onStartButtonClick.RemoveAllListeners();
        holder.onStartButtonClick.AddListener(EnterRace);

        raceUI.onExitButtonClick.RemoveAllListeners();
        raceUI.onExitButtonClick.AddListener(ExitRace);

        // Once unlockTime has passed, start is offered right away. Otherwise the lock panel shows
        // and the timer coroutine runs; it is started by name so that OnCarExit can stop it by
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

    IEnumerator UpdateLockTimer()
    {
        float lockTimer = 0f;
        holder.lockTimerText.text = string.Empty;

        while (unlockTime >= Time.unscaledTime)
        {
            lockTimer = unlockTime - Time.unscaledTime;

            // Minutes and seconds of the time left; for example, 125.4 s gives "02:05".
            holder.lockTimerText.text = string.Format("{0:00}:{1:00}", (int)(lockTimer/60f), (lockTimer % 60f));

            Debug.Log("Seconds " + Time.unscaledTime + " unlock " + unlockTime + " timer " + lockTimer);

            yield return new WaitForSeconds(1f);
        }

        // The loop checks once per second, so the start button can reappear up to a second after
        // unlockTime.
        holder.lockedObject.SetActive(false);
        holder.startButton.SetActive(true);
    }

    void CreateOpponents()
    {
        GameObject[] cars = OGResources.Cars.GetAll();

        // players holds opponentsCount + 1 entries, set in PREPARE, so spawnPoints needs at least
        // that many children, used in child order.
        for (int i = 0; i < players.Length; i++)
        {
            // Slot 0 reuses the player's own car; every other slot gets a fresh clone.
            GameObject car = i == 0 ? playerCar.gameObject : InstantiateOpponent(cars);

            Transform root = car.transform;

            // When a car has a PhotonView, both it and its NetworkCar are turned off for the race.
            if (car.GetComponent<PhotonView>())
            {
                car.GetComponent<PhotonView>().enabled = false;
                car.GetComponent<NetworkCar>().enabled = false;
            }

            // For clones, InstantiateOpponent has already called Destroy on InteractiveHolder, but
            // Unity destroys components at the end of the frame, so this call still finds it.
            car.GetComponent<InteractiveHolder>().ForceTranslate(true);

            // Gasoline is disabled on every racer; leaving the race turns it back on only for the
            // player's car, since the opponents are destroyed.
            car.GetComponent<Gasoline>().enabled = false;

            if (i > 0)
                car.GetComponent<VehicleDamage>().enabled = false;

            InitializePlayerHolder(ref players[i], car, i == 0);

            // Opponent names are drawn with replacement, so two opponents can share a name.
            players[i].name = i > 0 ? RandomNames[Random.Range(0, RandomNames.Length)] : PlayerInfo.Nickname;
            players[i].player = null;

            CarTuningController controller = car.GetComponent<CarTuningController>();
            // Opponents get random tuning that is not saved to prefs; the player's tuning is left
            // alone.
            if (controller && i > 0)
            {
                controller.saveInPrefs = false;
                controller.Randomize();
            }

            Transform spawnPoint = spawnPoints.GetChild(i);

            root.position = spawnPoint.position;
            root.rotation = spawnPoint.rotation;
        }

        playerRacer = players[0];
    }

    void InitializePlayerHolder(ref PlayerHolder h, GameObject car, bool isRealPlayer)
    {
        h.aiController = car.GetComponent<EVPSmartAICarController>();
        h.behaviour = car.GetComponent<CarBehaviour>();

        h.aiController.accelerationMod = accelerationMod;
        h.aiController.brakeMod = brakeMod;

        h.aiController.waypointsContainer = waypoints;
        // The player's car is configured too, marked as user-controlled. Its lap, waypoint and
        // distance values feed the HUD, the finish check and the leaderboard.
        h.aiController.controlledByUser = isRealPlayer;

        // With the defaults, the player passes a waypoint within 30 units and an opponent within
        // 5.
        h.aiController.nextWaypointPassRadius = isRealPlayer ? waypointPassRangePlayer : waypointPassRangeOpponent;

        h.aiController.Reset();
        h.aiController.controller.Reset();

        // Racers' music players stay off during the race; exit turns the player's back on.
        h.behaviour.musicPlayer.gameObject.SetActive(false);
        // Without a DayTimeCycle on sunTransform the lights stay off.
        h.behaviour.FrontLight(timeCycle && timeCycle.currentState == DayTimeCycle.DayState.NIGHT);
    }

    GameObject InstantiateOpponent(GameObject[] cars)
    {
        GameObject result = null;

        // The choice is made again for each opponent.
        switch (randomType)
        {
            case AIRandomType.ALL_CARS:
                {
                    result = Instantiate(cars[Random.Range(0, cars.Length)]);
                    break;
                }
            case AIRandomType.EXCLUDE_PLAYER_CAR:
                {
                    // The index of a car is its CarDataHolder.ID, so the player's model is skipped by ID.
                    int playerCarId = playerCar.GetComponent<CarDataHolder>().ID;
                    // Null entries are also dropped. others must not be empty: Random.Range(0, 0)
                    // returns 0, which has no element in an empty array.
                    GameObject[] others = System.Array.FindAll(cars, c => c && c.GetComponent<CarDataHolder>().ID != playerCarId);
                    result = Instantiate(others[Random.Range(0, others.Length)]);
                    break;
                }
            case AIRandomType.ONLY_PLAYER_CAR:
                {
                    // Relies on the same ID-as-index rule, so every opponent is a copy of the
                    // player's model.
                    result = Instantiate(cars[playerCar.GetComponent<CarDataHolder>().ID]);
                    break;
                }
            default:
                {
                    return null;
                }
        }

        // Clones lose their input, quest part, interaction, spawn place, visuals and view config
        // components.
        if (result)
        {
            if (result.GetComponent<VehicleStandardInput>())
                Destroy(result.GetComponent<VehicleStandardInput>());

            if (result.GetComponent<QuestPart>())
                Destroy(result.GetComponent<QuestPart>());

            if (result.GetComponent<InteractiveHolder>())
                Destroy(result.GetComponent<InteractiveHolder>());

            if (result.GetComponent<SpawnPlacesHolder>())
                Destroy(result.GetComponent<SpawnPlacesHolder>());

            if (result.GetComponent<VehicleVisuals>())
                Destroy(result.GetComponent<VehicleVisuals>());

            if (result.GetComponent<VehicleViewConfig>())
                Destroy(result.GetComponent<VehicleViewConfig>());
        }

        return result;
    }

    void FixedUpdate()
    {
        // Only STARTED does per-frame work; COUNTDOWN waits for its coroutine.
        switch(state)
        {
            case GameState.COUNTDOWN:
                {
                    break;
                }
            case GameState.STARTED:
                {
                    if (!IsRacerFinished(playerRacer.aiController))
                    {
                        // lap is zero-based. In a 3-lap race, lap 0 shows "1 / 3".
                        raceUI.lapsText.text = string.Format("{0} / {1}", playerRacer.aiController.lap + 1, info.laps);
                        raceUI.positionText.text = string.Format("{0} / {1}", playerPosition + 1, players.Length);

                        // The finish plane appears only on the last lap past halfway. With 3 laps
                        // and 40 waypoints, that means lap 2 and currentWaypoint above 20.
                        finishPlane.SetActive(playerRacer.aiController.lap == (info.laps - 1) && playerRacer.aiController.currentWaypoint > (waypoints.waypoints.Count / 2));
                        // Wrong way shows when the distance covered has fallen more than
                        // wrongWayOffset below its maximum; for example, a maximum of 500 with
                        // offset 10 shows it at 489.
                        raceUI.wrongWayUI.SetActive(playerRacer.aiController.totalDistancePassed < (playerRacer.aiController.maxDistancePassed - wrongWayOffset) && playerRacer.aiController.maxDistancePassed > 0f);
                    }
                    else
                        OnGameStateChanged(GameState.FINISHED);

                    break;
                }
        }

        // Any racer that crosses the line during STARTED or FINISHED is stopped: AI off, no
        // throttle or steering, full brake. The enabled check makes this happen once per racer.
        if (state == GameState.STARTED || state == GameState.FINISHED)
        {
            for (int i = 0; i < players.Length; i++)
            {
                if (IsRacerFinished(players[i].aiController) && players[i].aiController.enabled)
                {
                    players[i].aiController.enabled = false;
                    players[i].aiController.controller.throttleInput = 0;
                    players[i].aiController.controller.steerInput = 0;
                    players[i].aiController.controller.brakeInput = 1;
                }
            }
        }
    }

    bool IsRacerFinished(EVPSmartAICarController racer)
    {
        // For example, a 3-lap race is finished at lap 3. A race with 0 laps counts as finished
        // from lap 1 on, so it behaves like a 1-lap race.
        return (info.laps > 0 && racer.lap >= info.laps) || (info.laps == 0 && racer.lap > info.laps);
    }

    void OnGameStateChanged(GameState newState)
    {
        Debug.Log(gameObject.name + " : Race state changed : " + newState);

        switch (newState)
        {
            case GameState.PREPARE:
                {
                    mainEvents.onRaceEnter.Invoke();
                    customEvents.onRaceEnter.Invoke();

                    // Sized here, before CreateOpponents reads the length.
                    players = new PlayerHolder[opponentsCount + 1];

                    playerCar = gameController.GetPlayerCar();
                    mobileInput = playerCar.GetComponent<VehicleStandardInput>();
                    // Player input stays off until STARTED.
                    mobileInput.enabled = false;

                    if (sunTransform && customSunPosition)
                    {
                        // The sun's current rotation is saved so that exiting can restore it.
                        worldSunPosition = sunTransform.rotation.eulerAngles;
                        sunTransform.rotation = Quaternion.Euler(sunPosition);
                    }

                    if (timeCycle)
                    {
                        if (freezeSunPosition)
                            timeCycle.enabled = false;

                        timeCycle.onDayStateChanged += TimeCycle_onDayStateChanged;
                    }

                    finishCamera.target = cameraController.target;

                    // Rows beyond the number of racers are hidden.
                    for (int i = 0; i < raceUI.leaderboardContainer.childCount; i++)
                        leaderboardPlayers[i].gameObject.SetActive(i < (opponentsCount + 1));

                    raceUI.preloaderImage.sprite = racePreview;
                    raceUI.preloaderUI.SetActive(true);
                    
                    // This only schedules a coroutine that waits preloaderSeconds, so the
                    // opponents below are built before COUNTDOWN begins.
                    StartCountDown();

                    CreateOpponents();

                    Analytics.AnalyticsEventTracker.Track(FlurryEvent.SINGPLEPLAYER_RACE_ENTER, new KeyValuePair<string,string>("name",info.raceName));

                    break;
                }
            case GameState.COUNTDOWN:
                {
                    countDown = countDownSeconds;

                    // For example, countDownSeconds 5 shows 5, 4, 3, 2, 1 one second apart, and
                    // then the race starts.
                    host.StartCoroutine(UpdateCountDown());

                    raceUI.preloaderUI.SetActive(false);
                    raceUI.countDownUI.SetActive(true);

                    finishPlane.SetActive(false);

                    MultiplayerSpawnController.onPlayerInstantiated -= MultiplayerSpawnController_onPlayerInstantiated;

                    break;
                }
            case GameState.STARTED:
                {
                    mainEvents.onRaceStart.Invoke();
                    customEvents.onRaceStart.Invoke();

                    if (raceUI.countDownText)
                        raceUI.countDownText.text = "GO";

                    host.StartCoroutine(HideCountDown());

                    // Opponents and the player's own controller are enabled at the same moment.
                    for (int i = 0; i < players.Length; i++)
                        players[i].aiController.enabled = true;

                    mobileInput.enabled = true;

                    raceUI.lapsUI.SetActive(info.laps > 1);
                    // A finished enumerator cannot run again, so each race gets a fresh one.
                    updateLeaderboardCoroutine = UpdateLeaderboard();
                    StartCoroutine(updateLeaderboardCoroutine);

                    break;
                }
            case GameState.FINISHED:
                {
                    mainEvents.onRaceEnd.Invoke();
                    customEvents.onRaceEnd.Invoke();

                    finishPlane.SetActive(false);

                    raceUI.rewardCostText.text = info.winReward.ToString();
                    raceUI.failRewardCostText.text = info.failReward.ToString();

                    // Win or loss uses the last computed position, which can be up to
                    // leaderboardUpdateTime old.
                    raceUI.failUI.SetActive(playerPosition != 0);
                    raceUI.successUI.SetActive(playerPosition == 0);

                    // With no PlayerMoney assigned, no reward is paid.
                    if (money && playerPosition == 0)
                        money.AddMoney(info.winReward);
                    else if (money)
                        money.AddMoney(info.failReward);

                    mobileInput.enabled = false;
                    StopCoroutine(updateLeaderboardCoroutine);

                    Analytics.AnalyticsEventTracker.Track(FlurryEvent.SINGPLEPLAYER_RACE_FINISH, new KeyValuePair<string, string>("name", info.raceName), new KeyValuePair<string, string>("win",playerPosition == 0 ? "yes" : "no"));

                    break;
                }
            case GameState.NONE:
                {
                    mainEvents.onRaceExit.Invoke();
                    customEvents.onRaceExit.Invoke();

                    if (sunTransform && customSunPosition)
                        sunTransform.rotation = Quaternion.Euler(worldSunPosition);

                    if (timeCycle)
                    {
                        if (freezeSunPosition)
                            timeCycle.enabled = true;

                        timeCycle.onDayStateChanged -= TimeCycle_onDayStateChanged;
                    }

                    // The loop starts at 1 so that only the spawned opponents are destroyed, never
                    // the player's car.
                    for (int i = 1; i < players.Length; i++)
                        Destroy(players[i].behaviour.gameObject);

                    players[0].behaviour.enabled = false;
                    players[0].behaviour.musicPlayer.gameObject.SetActive(true);

                    playerRacer.behaviour.GetComponent<Gasoline>().enabled = true;

                    mobileInput.enabled = true;

                    // Emptying players makes FixedUpdate's racer loop do nothing until the next
                    // race.
                    players = new PlayerHolder[0];

                    // The state becomes NONE at once, so re-entry is held back only by the start
                    // button lock in OnCarEnter; after the same resetSeconds, Reset fires
                    // onRaceInitialized.
                    host.StartCoroutine(ResetDelayed());

                    unlockTime = Time.unscaledTime + resetSeconds;

                    break;
                }
        }

        // state is assigned only after the switch, so code reached from a case still sees the
        // previous state.
        state = newState;
    }

    void MultiplayerSpawnController_onPlayerInstantiated(GameObject gameObject, PhotonMessageInfo info)
    {        
    }

    public void OnNicknameEntered()
    {
        PlayerInfo.Nickname = raceUI.nicknameField.text;

        // The nickname is stored before connecting.
        Connect(Build.MultiplayerVersion);
    }

    IEnumerator StartCountDownDelayed()
    {
        yield return new WaitForSeconds(preloaderSeconds);

        OnGameStateChanged(GameState.COUNTDOWN);                
    }

    IEnumerator UpdateCountDown()
    {
        for (int i = countDownSeconds; i >= 1; i--)
        {
            if (raceUI.countDownText)
                raceUI.countDownText.text = i.ToString();

            yield return new WaitForSeconds(1f);
        }

        OnGameStateChanged(GameState.STARTED);
    }

    IEnumerator HideCountDown()
    {
        yield return new WaitForSeconds(hideCountDownSeconds);

        raceUI.countDownUI.SetActive(false);
    }

    public void EnterRace()
    {
        // Each public transition checks its source state: EnterRace needs NONE, StartRace PREPARE,
        // FinishRace STARTED and ExitRace FINISHED.
        if (state != GameState.NONE)
            return;

        OnGameStateChanged(GameState.PREPARE);
    }

    public void StartCountDown()
    {
        StartCoroutine(StartCountDownDelayed());
    }

    [PunRPC]
    public void StartRace()
    {
        // Jumps straight from PREPARE to STARTED and skips COUNTDOWN.
        if (state != GameState.PREPARE)
            return;

        OnGameStateChanged(GameState.STARTED);
    }

    public void FinishRace()
    {
        if (state != GameState.STARTED)
            return;
        
        OnGameStateChanged(GameState.FINISHED);
    }    

    public void ExitRace()
    {
        if (state != GameState.FINISHED)
            return;

        OnGameStateChanged(GameState.NONE);
    }

    void Reset()
    {
        // Because this method is named Reset, Unity also calls it in the editor when the component
        // is added or reset in the inspector.
        mainEvents.onRaceInitialized.Invoke();
        customEvents.onRaceInitialized.Invoke();

        state = GameState.NONE;
    }
    
    IEnumerator ResetDelayed()
    {
        yield return new WaitForSeconds(resetSeconds);

        Debug.Log(gameObject.name + " : " + name + " : Reset");
        Reset();
    }

    IEnumerator UpdateLeaderboard()
    {
        // dist collects this pass's distances, after any tie shifts.
        List<float> dist = new List<float>();
        int index = 0;

        while (!IsRacerFinished(playerRacer.aiController))
        {
            dist.Clear();
            racersByDistance.Clear();

            for (int i = 0; i < players.Length; i++)
            {
                float value = players[i].aiController.totalDistancePassed;

                // Tied distances are shifted back by deltaTime × (i + 1). With all racers at 0 and
                // deltaTime 0.02, the keys become 0, -0.04 and -0.06.
                if(racersByDistance.ContainsKey(value))
                    value -= Time.deltaTime * (i + 1);

                dist.Add(value);
                racersByDistance.Add(value, players[i]);
            }

            // Sorted in ascending order, so row i reads from the end and the largest distance
            // lands on the first row.
            dist.Sort();

            for (int i = 0; i < dist.Count; i++)
            {
                // IndexOf compares the structs by value, which finds the right racer because each
                // holder has its own controller.
                index = System.Array.IndexOf(players, racersByDistance[dist[players.Length - i - 1]]);

                LeaderboardPlayerHolder lph = leaderboardPlayers[i];

                lph.avatar.sprite = players[index].avatar;
                lph.positionText.text = (i + 1).ToString();
                lph.nameText.text = players[index].name;
                lph.disconnectedImage.gameObject.SetActive(false);

                lph.positionText.color = index > 0 ? oppponentsTextColor : playerTextColor;
                lph.nameText.color = index > 0 ? oppponentsTextColor : playerTextColor;

                // Distance is measured from the player: an opponent 20 m ahead shows "-20.0m", and
                // one 20 m behind shows "20.0m".
                float distance = playerRacer.aiController.totalDistancePassed - dist[players.Length - i - 1];

                lph.distantionText.text = index > 0 ? string.Format("{0:0.0}m", distance) : string.Empty;

                // The row that holds the player gives the zero-based playerPosition.
                if (index == 0)
                    playerPosition = i;
            }
            
            yield return new WaitForSeconds(leaderboardUpdateTime);
        }
    }

    private void TimeCycle_onDayStateChanged(DayTimeCycle.DayState state)
    {
        // Headlights follow the day state: on at night, off otherwise.
        for (int i = 0; i < players.Length; i++)
            players[i].behaviour.FrontLight(state == DayTimeCycle.DayState.NIGHT);
    }

    /// <summary>
    /// Pool of names drawn at random for opponents.
    /// </summary>
    static string[] RandomNames = new string[] { "Alex", "Ben", "Dominik", "John", "Anny", "Robert", "Lili", "Brian" };
}
