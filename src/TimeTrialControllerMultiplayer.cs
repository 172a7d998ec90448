/*
 * Runs a networked Photon time-trial race. Entering the race asks for a nickname and then
 * connects. The client joins a room for opponentsCount + 1 players, and when the room fills the
 * master client sends RPCs for room readiness, coin placement and the countdown. One GameState
 * field drives the flow: OnGameStateChanged runs the entry actions for the new state and only then
 * stores it, so each case can still read the previous state. Matchmaker events, RPCs and
 * coroutines (countdown, race timer, leaderboard) request state changes. Leaving swaps the race
 * car back to the free-roam car and, if the race had reached READY, locks entry for resetSeconds.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using EVP;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine.Events;

/// <summary>
/// Base matchmaker events are handled by PhotonMatchmakerBehaviour first and then mapped to race
/// states in OnMatchmakerEvent.
/// </summary>
public class TimeTrialControllerMultiplayer : PhotonMatchmakerBehaviour
{
	[System.Serializable]
	public class RaceInfo
	{
		public Sprite preview;
		public string raceName = "Race";
		[Space]
		public bool free;
		/// <summary>
		/// With 0, IsRacerFinished counts the race as done once the car's lap counter goes above 0.
		/// </summary>
		public int laps = 1;
		/// <summary>
		/// Read only by the entry panel, as the upper end of the "0 - winReward" text; the reward
		/// actually paid is the sum of captured coins.
		/// </summary>
		public int winReward = 500;
		/// <summary>
		/// Taken from money when the race reaches READY, and set as the payment button cost, unless
		/// free is set.
		/// </summary>
		public int rateCost = 250;
	}
	[System.Serializable]
	public class StringEvent : UnityEvent<string> { }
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
	/// A race normally moves NONE, ENTERED (nickname), PREPARE (room joined), READY (room full),
	/// COUNTDOWN, STARTED, FINISHED, and then back to NONE.
	/// </summary>
	public enum GameState
	{
		NONE, ENTERED, PREPARE, READY, COUNTDOWN, STARTED, FINISHED, ENDED
	}
	public enum AIRandomType
	{
		ALL_CARS,
		EXCLUDE_PLAYER_CAR,
		ONLY_PLAYER_CAR
	}
	/// <summary>
	/// One entry per racer in the room, local or remote; connected is cleared when a
	/// PLAYER_DISCONNECTED event names its ID and only drives the leaderboard's disconnected icon.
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

	public RaceInfo info;
	public GameController3 gameController;
	public PlayerMoney money;
	public Transform sunTransform;
	[Space()]
	public bool freezeSunPosition = false;
	public bool customSunPosition = false;
	public Vector3 sunPosition;
	[Header("Game")]
	public RoomType raceType;
	[Space()]
	public Transform spawnPoints;
	[Space()]
	public int opponentsCount = 1;
	/// <summary>
	/// After leaving a race that reached READY or later, the start button stays locked and Reset is
	/// delayed for this many seconds.
	/// </summary>
	public int resetSeconds = 60;
	[Space()]
	public Transform coinsSpawnPoints;
	public Transform coinsContainer;
	public GameObject staticCoin;
	[Space()]
	public int defaultCoinReward = 500;
	public int staticCoinReward = 1000;
	public Transform respawnSections;
	[Space()]
	public VehicleCameraController cameraController;
	public MouseOrbitImproved finishCamera;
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
	/// <summary>
	/// Seconds from STARTED until the race timer sends FinishRace; it is also the divisor for the
	/// timer colour.
	/// </summary>
	[Space]
	public int raceTime = 60;
	public Gradient timerColorGradient;
	public int countDownSeconds = 4;
	public float hideCountDownSeconds = 1.0f;
	public Color oppponentsTextColor = Color.white;
	public Color playerTextColor = Color.green;
	public float leaderboardUpdateTime = 0.2f;
	[Space()]
	public float preloaderSeconds = 2.0f;
	[Space()]
	public StringEvent onRewardChanged;
	[Space()]
	public UnityEvent onRaceWin;
	public UnityEvent onRaceFailed;

	/// <summary>
	/// Written only at the end of OnGameStateChanged and in Reset, so guards in RPCs compare
	/// against the last completed transition.
	/// </summary>
	private GameState state = GameState.NONE;
	private Vector3 worldSunPosition;
	private DayTimeCycle timeCycle;
	private Transform playerCar;
	private VehicleStandardInput mobileInput;
	/// <summary>
	/// Keyed by distance travelled and rebuilt on every leaderboard tick, so racers with equal
	/// distances need distinct keys.
	/// </summary>
	private Dictionary<float, PlayerHolder> racersByDistance = new Dictionary<float, PlayerHolder>();
	private LeaderboardPlayerHolder[] leaderboardPlayers = new LeaderboardPlayerHolder[0];

	private List<PlayerHolder> players = new List<PlayerHolder>();
	private PlayerHolder playerRacer;
	/// <summary>
	/// Zero-based leaderboard row of the local racer, set by UpdateLeaderboard and reported as
	/// "win" when it is 0.
	/// </summary>
	private int playerPosition;
	private int countDown;
	/// <summary>
	/// Remaining coins including the static coin; CalculateAvailableCoins recounts it from active
	/// objects after every capture RPC.
	/// </summary>
	private int coinsCount;
	private Dictionary<PhotonPlayer, EVPSmartAICarController> playerControllers = new Dictionary<PhotonPlayer, EVPSmartAICarController>();
	/// <summary>
	/// Index into spawnPoints, taken from the room's player count at join time; for example, the
	/// third player to join spawns at child 2.
	/// </summary>
	private int spawnPosition;
	/// <summary>
	/// Runs ResetDelayed in place of this component.
	/// </summary>
	private CoroutineHost host;
	private int reward;
	private float raceEndTime;
	/// <summary>
	/// Unscaled time before which the start button is hidden and the lock timer shows.
	/// </summary>
	private float unlockTime;

	#region MonoBehaviour

	/// <summary>
	/// Collects the leaderboard row components by child index and creates a first leaderboard
	/// enumerator, so STARTED always has an instance to stop.
	/// </summary>
	private void Awake()
	{
		host = GetComponentInParent<CoroutineHost>();
		if (sunTransform) {
			timeCycle = sunTransform.GetComponent<DayTimeCycle>();
		}
		// Without a container, leaderboardPlayers stays an empty array.
		if (raceUI.leaderboardContainer) {
			leaderboardPlayers = new LeaderboardPlayerHolder[raceUI.leaderboardContainer.childCount];
			for (int i = 0; i < raceUI.leaderboardContainer.childCount; i++) {
				leaderboardPlayers [i] = raceUI.leaderboardContainer.GetChild (i).GetComponent<LeaderboardPlayerHolder> ();
			}
		}
		updateLeaderboardCoroutine = UpdateLeaderboard ();
	}
	private void Start()
	{
		Reset ();
	}
	/// <summary>
	/// Resets the vehicle controller, then moves the car to the chosen respawn section; an index
	/// outside respawnSections keeps the car's own transform, so only the controller is reset.
	/// </summary>
	public void OnCarRespawn(int sectionIndex)
	{
		playerRacer.aiController.controller.Reset ();
		Transform t = playerRacer.aiController.transform;
		Transform respawnPoint = t;
		if (sectionIndex >= 0 && sectionIndex < respawnSections.childCount) {
			respawnPoint = respawnSections.GetChild (sectionIndex);
		}
		t.position = respawnPoint.position;
		t.rotation = respawnPoint.rotation;
	}
	public void OnCarEnter()
	{
		holder.raceNameText.text = info.raceName;
		holder.previewImage.sprite = info.preview;
		holder.costText.text = string.Format("{0} - {1}", 0, info.winReward);
		holder.lapsObject.SetActive(info.laps > 1);
		holder.lapsText.text = info.laps.ToString();
		holder.rateCostText.text = info.rateCost.ToString();
		holder.rateCostObject.SetActive(!info.free);
		holder.paymentButton.cost = info.rateCost;

		// Listeners are removed first so that entering the trigger again does not stack extra
		// EnterRace or ExitRace calls.
		holder.onStartButtonClick.RemoveAllListeners ();
		holder.onStartButtonClick.AddListener (EnterRace);

		raceUI.onExitButtonClick.RemoveAllListeners ();
		raceUI.onExitButtonClick.AddListener (() => 
		{
			ExitRace(false);
		});

		// Shows the start button if the post-race lock has expired; otherwise shows the lock panel
		// and a countdown until it does.
		if (unlockTime < Time.unscaledTime) {
			holder.startButton.SetActive (true);
			holder.lockedObject.SetActive (false);
		} else {
			holder.startButton.SetActive (false);
			holder.lockedObject.SetActive (true);
			StartCoroutine ("UpdateLockTimer");
		}
	}
	public void OnCarExit()
	{
		StopCoroutine ("UpdateLockTimer");
	}
	/// <summary>
	/// Refreshes the remaining lock time once a second, then swaps the lock panel for the start
	/// button. For example, 75.4 seconds left shows "01:15".
	/// </summary>
	private IEnumerator UpdateLockTimer()
	{
		float lockTimer = 0.0f;

		holder.lockTimerText.text = string.Empty;

		while (unlockTime >= Time.unscaledTime) 
		{
			lockTimer = unlockTime - Time.unscaledTime;

			holder.lockTimerText.text = string.Format ("{0:00}:{1:00}", (int)(lockTimer / 60), lockTimer % 60);

			yield return new WaitForSeconds (1.0f);
		}

		holder.lockedObject.SetActive (false);
		holder.startButton.SetActive (true);
	}
	#endregion

	/// <summary>
	/// Resets both AI and vehicle controllers, mutes the car's music object and sets its front
	/// lights to match a night state of the day cycle.
	/// </summary>
	private void InitializePlayerHolder(ref PlayerHolder h, GameObject car, bool isRealPlayer)
	{
		h.aiController = car.GetComponent<EVPSmartAICarController>();
		h.behaviour = car.GetComponent<CarBehaviour> ();
		h.aiController.Reset();
		h.aiController.controller.Reset();
		h.behaviour.musicPlayer.gameObject.SetActive (false);
		h.behaviour.FrontLight(timeCycle && timeCycle.currentState == DayTimeCycle.DayState.NIGHT);
	}

	private void FixedUpdate()
	{
		if (state != GameState.STARTED)
			return;
	}
	private void OnGUI()
	{
		if (state != GameState.STARTED)
			return;
		// The total is the coin container's children plus one for the static coin.
		raceUI.detailText.text = string.Format ("{0} / {1}", coinsCount, coinsContainer.childCount + 1);
	}

	/// <summary>
	/// With laps = 3, a racer is finished at lap 3 or above; with laps = 0, at lap 1 or above. A
	/// negative value never finishes.
	/// </summary>
	private bool IsRacerFinished(EVPSmartAICarController racer)
	{
		return (info.laps > 0 && racer.lap >= info.laps) || (info.laps == 0 && racer.lap > info.laps);
	}

	#region PUN

	/// <summary>
	/// Events are ignored while NONE, so the race reacts only after EnterRace.
	/// </summary>
	protected override void OnMatchmakerEvent<T>(MatchmakerEventType e, T arg)
	{
		if (state == GameState.NONE) {
			return;
		}
		base.OnMatchmakerEvent(e,arg);

		switch (e) {
		case MatchmakerEventType.CONNECTED:
			multiplayerEvents.onConnected.Invoke ();
			JoinRace (raceType, info.raceName, (byte)(opponentsCount + 1));
			break;
		case MatchmakerEventType.ROOM_JOINED:
			// The joiner's own count makes this zero-based, e.g. the first player in the room gets
			// index 0.
			spawnPosition = PhotonNetwork.room.playerCount - 1;
			players.Clear ();
			multiplayerEvents.onRoomJoined.Invoke();
			// Re-runs the PLAYER_CONNECTED check for the local player, so the joiner that fills
			// the room can also trigger readiness if it is master.
			OnMatchmakerEvent<PhotonPlayer> (MatchmakerEventType.PLAYER_CONNECTED, PhotonNetwork.player);

			OnGameStateChanged (GameState.PREPARE);

			break;
		case MatchmakerEventType.DISCONNECTED:
		case MatchmakerEventType.CONNECTION_LOST:
			multiplayerEvents.onDisconnected.Invoke ();
			// The old state is passed as the argument so the NONE case can choose between an
			// immediate and a delayed reset.
			OnGameStateChanged(GameState.NONE, state);
			break;
		case MatchmakerEventType.FAIL_TO_JOIN_ROOM:
			break;
		case MatchmakerEventType.PLAYER_DISCONNECTED:
			if (arg is PhotonPlayer) {
				PhotonPlayer leftPlayer = arg as PhotonPlayer;
				for (int i = 0; i < players.Count; i++) {
					if (players [i].player.Player.ID == leftPlayer.ID) {
						players [i].connected = false;
					}
				}
			}
			break;
		case MatchmakerEventType.PLAYER_CONNECTED:
			// Only the master, and only once the room is full, tells every client that the room is
			// ready.
			if (PhotonNetwork.inRoom && PhotonNetwork.room.playerCount == PhotonNetwork.room.maxPlayers && PhotonNetwork.player.isMasterClient) {
				PhotonNetwork.RPC (photonView, "OnRoomReady", PhotonTargets.AllViaServer, false);
			}
			break;
		}
	}

	private void OnGameStateChanged(GameState newState)
	{
		OnGameStateChanged<object> (newState, null);
	}
	/// <summary>
	/// Each case runs the entry actions for newState; state is assigned only after the switch, so
	/// the NONE case still sees which state was left.
	/// </summary>
	private void OnGameStateChanged<T>(GameState newState, T arg)
	{
		Debug.Log(gameObject.name + " : Race state changed : " + newState.ToString()+", arg : "+arg);

		switch (newState) {
		case GameState.ENTERED:

			mainEvents.onRaceEnter.Invoke ();
			customEvents.onRaceEnter.Invoke ();
			multiplayerEvents.onRaceEntered.Invoke ();

			raceUI.nicknameField.text = PlayerInfo.Nickname;

			break;
		case GameState.PREPARE:
				
			// The world's sun rotation is saved before the race's own rotation replaces it; the
			// NONE case restores it.
			if (sunTransform && customSunPosition) {
				worldSunPosition = sunTransform.rotation.eulerAngles;
				sunTransform.rotation = Quaternion.Euler (sunPosition);
			}
			if (timeCycle) {
				if (freezeSunPosition) {
					timeCycle.enabled = false;
				}
				timeCycle.onDayStateChanged += TimeCycle_onDayStateChanged;
			}

			// Shows only the rows needed for opponentsCount + 1 racers.
			for (int i = 0; i < raceUI.leaderboardContainer.childCount; i++) {
				leaderboardPlayers [i].gameObject.SetActive (i < opponentsCount + 1);
			}

			players.Clear ();

			// Remote cars are registered from PREPARE until NONE, where this handler is removed, so
			// a car whose message comes after the master's countdown is too.
			MultiplayerSpawnController.onPlayerInstantiated += MultiplayerSpawnController_onPlayerInstantiated;
			
			break;
		case GameState.READY:

			multiplayerEvents.onRoomReady.Invoke ();

			// The current car's ID indexes the shared car list to find the prefab name, and
			// PhotonNetwork.Instantiate spawns it under "Cars/" for every client.
			int id = gameController.GetPlayerCar ().GetComponent<CarDataHolder> ().ID;

			Transform spawnPoint = spawnPoints.GetChild (spawnPosition);

			GameObject car = PhotonNetwork.Instantiate ("Cars/" + OG.OGResources.Cars.GetAll () [id].name, spawnPoint.position, spawnPoint.rotation, 0);

			gameController.SetPlayerCar (car, true);

			playerCar = gameController.GetPlayerCar ();

			finishCamera.target = cameraController.target;

			PlayerHolder ph = new PlayerHolder ();
			InitializePlayer (ref ph, car, PhotonNetwork.player);
			players.Add (ph);
			playerRacer = ph;

			mobileInput = playerCar.GetComponent<VehicleStandardInput> ();
			// Input stays off until STARTED. Without an input manager, continuous forward and
			// reverse is on.
			mobileInput.enabled = false;
			mobileInput.continuousForwardAndReverse = gameController.inputManager != null ? !gameController.inputManager.ManualTransmission : true;

			// The master closes the room to late joiners and starts the countdown on all clients.
			if (PhotonNetwork.player.isMasterClient) {
				PhotonNetwork.room.open = false;
				PhotonNetwork.RPC (photonView, "StartCountDown", PhotonTargets.AllViaServer, false);
			}

			reward = 0;
			// Coin container children plus the static coin.
			coinsCount = coinsContainer.childCount + 1;
			// A free race takes no fee.
			if (!info.free)
				money.GetMoney (info.rateCost);
			raceUI.lapsUI.SetActive(false);
			raceUI.lapsText.text = string.Empty;
			raceUI.rewardText.text = reward.ToString ();
					
			// Only the master picks coin spots and broadcasts them, so every client places the
			// same coins. Each coin gets a distinct index: only the spots already picked are
			// retried, so coinsSpawnPoints needs at least as many children as coinsContainer.
			if (PhotonNetwork.player.isMasterClient) {
				// Slots not yet filled hold 0, but Take(i) checks only the indices already chosen,
				// so 0 is still a valid first pick.
				int[] positions = new int[coinsContainer.childCount];
				int pos = 0;
				for (int i = 0; i < coinsContainer.childCount; i++) {
					do {
						pos = UnityEngine.Random.Range (0, coinsSpawnPoints.childCount);
					} while(positions.Take(i).Contains(pos));
					positions [i] = pos;
				}
				PhotonNetwork.RPC (photonView, "OnCreateCoins", PhotonTargets.AllViaServer, false, new object[] { positions });
			}

			break;
		case GameState.COUNTDOWN:

			StopCoroutine ("UpdateLockTimer");

			// The countdown coroutine sends StartRace when it ends; the race does not start here.
			countDown = countDownSeconds;
			StartCoroutine (UpdateCountDown ());

			raceUI.countDownUI.SetActive (true);

			Analytics.AnalyticsEventTracker.Track (Analytics.FlurryEvent.MULTIPLAYER_RACE_START,
				new KeyValuePair<string, string> ("name", info.raceName),
				new KeyValuePair<string, string> ("win", playerPosition == 0 ? "yes" : "no"));
			
			break;
		case GameState.STARTED:

			mainEvents.onRaceStart.Invoke ();
			customEvents.onRaceStart.Invoke ();
			multiplayerEvents.onRaceStart.Invoke ();

			StopCoroutine (UpdateCountDown ());
			StartCoroutine (HideCountDown ());
			if (raceUI.countDownText) {
				raceUI.countDownText.text = "GO";
			}

			mobileInput.enabled = true;

			// The timer works in unscaled time, so it keeps running if Time.timeScale changes.
			raceEndTime = Time.unscaledTime + raceTime;
			StartCoroutine (UpdateRaceTimer ());

			// A finished enumerator cannot be run again, so a fresh one is created for each race.
			StopCoroutine (updateLeaderboardCoroutine);
			updateLeaderboardCoroutine = UpdateLeaderboard ();
			StartCoroutine (updateLeaderboardCoroutine);

			break;
		case GameState.FINISHED:

			mainEvents.onRaceEnd.Invoke ();
			customEvents.onRaceEnd.Invoke ();
			multiplayerEvents.onRaceEnd.Invoke ();
			raceUI.rewardCostText.text = reward.ToString ();
			raceUI.failUI.SetActive(false);
			raceUI.successUI.SetActive(true);

			// Player input is switched off and the car is braked to a stop.
			mobileInput.enabled = false;

			playerRacer.aiController.controller.throttleInput = 0;
			playerRacer.aiController.controller.brakeInput = 1;

			// Pays the coin rewards gathered in this race.
			money.AddMoney(reward);

			StopCoroutine (updateLeaderboardCoroutine);

			Analytics.AnalyticsEventTracker.Track (Analytics.FlurryEvent.MULTIPLAYER_RACE_FINISH,
				new KeyValuePair<string, string> ("name", info.raceName),
				new KeyValuePair<string, string> ("win", playerPosition == 0 ? "yes" : "no"));
			break;
		case GameState.NONE:
			mainEvents.onRaceExit.Invoke ();
			customEvents.onRaceExit.Invoke ();
			multiplayerEvents.onRaceExit.Invoke ();

			// Left at the nickname step, the race never saved the world's sun.
			if (sunTransform && customSunPosition && state != GameState.ENTERED) {
				sunTransform.rotation = Quaternion.Euler (worldSunPosition);
			}
			if (timeCycle) {
				if (freezeSunPosition) {
					timeCycle.enabled = true;
				}
				timeCycle.onDayStateChanged -= TimeCycle_onDayStateChanged;
			}

			// Finds the free-roam car with the player's current car ID, moves it to where the race
			// car is, and destroys the race car.
			int carID = PlayerInfo.CurrentCarID;
			Transform freeRoamCar = null;
			for (int i = 0; i < gameController.interactiveCars.Length; i++) {
				CarDataHolder cdh = gameController.interactiveCars [i].GetComponent<CarDataHolder> ();
				if (cdh.ID == carID) {
					freeRoamCar = gameController.interactiveCars [i].transform;
					break;
				}
			}
			if (freeRoamCar && playerCar) {
				freeRoamCar.position = playerCar.position;
				freeRoamCar.rotation = playerCar.rotation;
				Destroy (playerCar.gameObject);
			}
			gameController.SetPlayerCar (freeRoamCar.gameObject, false);

			players.Clear ();
			MultiplayerSpawnController.onPlayerInstantiated -= MultiplayerSpawnController_onPlayerInstantiated;

			// Only a GameState argument triggers a reset: leaving from READY or later delays Reset
			// and locks entry for resetSeconds, and any earlier state resets at once.
			if (arg is GameState) {
				GameState gs = (GameState)(object)arg;
				switch (gs) {
				case GameState.READY:
				case GameState.COUNTDOWN:
				case GameState.STARTED:
				case GameState.FINISHED:
					host.StartCoroutine (ResetDelayed ());
					unlockTime = Time.unscaledTime + resetSeconds;
					break;
				default:
					Reset ();
					break;
				}
			}

			break;
		}

		state = newState;
	}
	/// <summary>
	/// Registers each remote racer's car once per sender ID. The local car is skipped here because
	/// READY adds it directly. The parameters hide the component's gameObject and info members.
	/// </summary>
	private void MultiplayerSpawnController_onPlayerInstantiated(GameObject gameObject, PhotonMessageInfo info)
	{
		if (!info.sender.isLocal) {
			bool alreadyRegistered = false;
			foreach (var item in players) {
				if (item.player != null && item.player.Player.ID == info.sender.ID) {
					alreadyRegistered = true;
				}
			}
			if (!alreadyRegistered) {
				PlayerHolder ph = new PlayerHolder ();
				InitializePlayer (ref ph, gameObject, info.sender);
				players.Add (ph);
			}
		}
	}
	/// <summary>
	/// Fills the holder from the car, then attaches the Photon player and copies its nickname as
	/// the display name.
	/// </summary>
	private void InitializePlayer(ref PlayerHolder h, GameObject car, PhotonPlayer player)
	{
		InitializePlayerHolder (ref h, car, true);
		h.connected = true;
		h.player = PhotonPlayerHolder.With(player);
		h.name = h.player.Nickname;
	}

	#endregion

	/// <summary>
	/// While any Photon connection state holds, it disconnects; otherwise it goes to NONE directly
	/// and passes the old state.
	/// </summary>
	public void ExitRace(bool reset)
	{
		if (state != GameState.NONE) {
			
			if (PhotonNetwork.connected || PhotonNetwork.connectedAndReady || PhotonNetwork.connecting) {
				Disconnect ();
			} else {
				OnGameStateChanged (GameState.NONE, state);
			}
		}
	}

	public void OnNicknameEntered()
	{
		multiplayerEvents.onNicknameEntered.Invoke ();

		// The nickname, car ID and serialized tuning are saved to the local Photon player before
		// Connect, whose CONNECTED event then calls JoinRace.
		PlayerInfo.Nickname = raceUI.nicknameField.text;
		PhotonPlayerHolder playerHolder = PhotonPlayerHolder.With (PhotonNetwork.player);
		playerHolder.Nickname = PlayerInfo.Nickname;
		playerHolder.Car = PlayerInfo.CurrentCarID;
		playerHolder.TuningState = gameController.GetPlayerCar ().GetComponent<CarTuningController> ().SerializeTuningState();
		playerHolder.Save ();
		Connect (Build.MultiplayerVersion);

		Analytics.AnalyticsEventTracker.Track (Analytics.FlurryEvent.MULTIPLAYER_RACE_ENTER,
			new KeyValuePair<string, string> ("name", info.raceName));
	}

	#region Counts
	private IEnumerator StartCountDownDelayed()
	{
		yield return new WaitForSeconds (preloaderSeconds);
		OnGameStateChanged (GameState.COUNTDOWN);
	}
	/// <summary>
	/// Shows countDownSeconds down to 1, one second each, then asks all clients to start; every
	/// client sends this, and StartRace's guard keeps only the first.
	/// </summary>
	private IEnumerator UpdateCountDown()
	{
		for (int i = countDownSeconds; i >= 1; i--) {
			if (raceUI.countDownText) {
				raceUI.countDownText.text = i.ToString ();
			}
			yield return new WaitForSeconds (1.0f);
		}
		PhotonNetwork.RPC (photonView, "StartRace", PhotonTargets.AllViaServer, false);
	}
	/// <summary>
	/// Updates every half second. The colour runs from gradient position 1 down to 0; for example,
	/// 30 seconds left of a 60-second race evaluates 0.5. Once the time runs out it sends
	/// FinishRace, which only acts while STARTED.
	/// </summary>
	private IEnumerator UpdateRaceTimer()
	{
		float timer = raceEndTime - Time.unscaledTime;
		while (timer >= 0) {

			raceUI.timerText.text = string.Format ("{0:00}:{1:00}", (int)(timer / 60), timer % 60);
			raceUI.timerText.color = timerColorGradient.Evaluate (timer / raceTime);
			yield return new WaitForSeconds (0.5f);
			timer = raceEndTime - Time.unscaledTime;
		}

		PhotonNetwork.RPC (photonView, "FinishRace", PhotonTargets.AllViaServer, false);
	}
	private IEnumerator HideCountDown()
	{
		yield return new WaitForSeconds (hideCountDownSeconds);
		raceUI.countDownUI.SetActive (false);
	}
	#endregion

	/// <summary>
	/// Only possible from NONE; rewires the nickname button so one click calls OnNicknameEntered
	/// once.
	/// </summary>
	public void EnterRace()
	{
		if (state != GameState.NONE)
			return;

		raceUI.enterNicknameButton.onClick.RemoveAllListeners ();
		raceUI.enterNicknameButton.onClick.AddListener (OnNicknameEntered);

		OnGameStateChanged (GameState.ENTERED);
	}

	#region PHOTON_RPCS

	/// <summary>
	/// Places coin i at spawn point positions[i]. Positions beyond the container size are ignored
	/// and out-of-range spawn indices are skipped. The static coin is always shown.
	/// </summary>
	[PunRPC]
	public void OnCreateCoins(int[] positions)
	{
		int count = positions != null ? Mathf.Min (positions.Length, coinsContainer.childCount) : 0;
		for (int i = 0; i < count; i++) {
			int p = positions [i];
			if (p < 0 || p >= coinsSpawnPoints.childCount)
				continue;
			Transform coin = coinsContainer.GetChild (i);
			coin.position = coinsSpawnPoints.GetChild (p).position;
			coin.gameObject.SetActive (true);
		}
		staticCoin.SetActive (true);
	}

	[PunRPC]
	public void StartCountDown()
	{
		OnGameStateChanged (GameState.COUNTDOWN);
	}
	[PunRPC]
	public void StartRace()
	{
		// Every client sends StartRace when its own countdown ends. Only the first one starts the
		// race.
		if (state != GameState.COUNTDOWN)
			return;
		OnGameStateChanged (GameState.STARTED);
	}

	/// <summary>
	/// Sent by the master when the room is full.
	/// </summary>
	[PunRPC]
	void OnRoomReady()
	{
		OnGameStateChanged (GameState.READY);
	}
	/// <summary>
	/// Can arrive once from every client's timer; only the first, while STARTED, finishes the race.
	/// </summary>
	[PunRPC]
	public void FinishRace()
	{
		if (state != GameState.STARTED)
			return;
		OnGameStateChanged (GameState.FINISHED);
	}
	/// <summary>
	/// Only acts from FINISHED, and leaves the same way ExitRace does.
	/// </summary>
	public void EndRace()
	{
		if (state != GameState.FINISHED)
			return;

		if (PhotonNetwork.connected || PhotonNetwork.connectedAndReady || PhotonNetwork.connecting) {
			Disconnect ();
		} else {
			OnGameStateChanged (GameState.NONE, state);
		}
	}

	#endregion

	/// <summary>
	/// Raises the initialized events and returns to NONE without running the NONE exit actions.
	/// </summary>
	private void Reset()
	{
		mainEvents.onRaceInitialized.Invoke ();
		customEvents.onRaceInitialized.Invoke ();
		state = GameState.NONE;
	}

	/// <summary>
	/// Runs on host after the exit, so entry reopens resetSeconds later.
	/// </summary>
	private IEnumerator ResetDelayed()
	{
		yield return new WaitForSeconds (resetSeconds);
		Debug.Log(gameObject.name+" : "+name + " : Reset");
		Reset ();
	}

	private static string[] RandomNames = {"Alex", "Ben", "Dominik", "John", "Anny", "Robert", "Lili", "Brian"};

	/// <summary>
	/// Re-ranks every leaderboardUpdateTime seconds until the local racer finishes.
	/// </summary>
	private IEnumerator UpdateLeaderboard()
	{
		List<float> dist = new List<float> ();
		while (!IsRacerFinished(playerRacer.aiController)) {

			dist.Clear ();
			racersByDistance.Clear ();

			for (int i = 0; i < players.Count; i++) 
			{
				float distance = players[i].aiController.totalDistancePassed;
				if (racersByDistance.ContainsKey (distance)) {
					// A tied distance is nudged down to get a unique key; for example, two racers
					// at 100 with deltaTime 0.02 give 100 and 99.96.
					distance -= Time.deltaTime*(i+1);
				}
				dist.Add (distance);
				racersByDistance.Add (distance, players[i]);
			}

			// The list is sorted ascending and read from the end, so row 0 gets the racer with the
			// largest distance.
			dist.Sort ();

			for (int i = 0; i < dist.Count; i++) {
				
				PlayerHolder racer = racersByDistance [dist [players.Count - i - 1]];

				bool isLocalPlayer = racer.player.Player != null && racer.player.Player.isLocal;

				LeaderboardPlayerHolder lph = leaderboardPlayers [i];
				lph.avatar.sprite = racer.avatar;
				lph.positionText.text = (i + 1).ToString ();
				lph.nameText.text = racer.name;		
				lph.disconnectedImage.gameObject.SetActive (!racer.connected && !isLocalPlayer);
				lph.positionText.color = isLocalPlayer ? playerTextColor : oppponentsTextColor;
				lph.nameText.color = isLocalPlayer ? playerTextColor : oppponentsTextColor;
				// Local distance minus the row racer's distance. The local row is blank, and a
				// racer 30 m ahead of the local player shows "-30.0m".
				float distance = playerRacer.aiController.totalDistancePassed - dist [players.Count - i - 1];

				lph.distantionText.text = distance != 0 ? string.Format ("{0:0.0}m", distance) : string.Empty;

				if(isLocalPlayer)
					playerPosition = i;

			}

			yield return new WaitForSeconds (leaderboardUpdateTime);
		}

	}

	private IEnumerator updateLeaderboardCoroutine;

	/// <summary>
	/// Sends childCount as the index, which OnCoinCaptured maps to the static coin.
	/// </summary>
	public void OnStaticCoinCapture()
	{		
		reward += staticCoinReward;
		onRewardChanged.Invoke (reward.ToString ());

		coinsCount--;

		PhotonNetwork.RPC (photonView, "OnCoinCaptured", PhotonTargets.All, false, coinsContainer.childCount);
	}
	/// <summary>
	/// Adds the reward locally and tells every client to hide coin index.
	/// </summary>
	public void OnCoinCapture(int index)
	{
		reward += defaultCoinReward;
		onRewardChanged.Invoke (reward.ToString ());

		coinsCount--;

		PhotonNetwork.RPC (photonView, "OnCoinCaptured", PhotonTargets.All, false, index);
	}
	/// <summary>
	/// A negative index is ignored. Indices inside the container hide that coin, and any larger
	/// index hides the static coin. coinsCount is then recounted from active objects.
	/// </summary>
	[PunRPC]
	public void OnCoinCaptured(int index)
	{		
		if (index < 0)
			return;
		if (index < coinsContainer.childCount) {
			coinsContainer.GetChild (index).gameObject.SetActive (false);
		} else {
			staticCoin.SetActive (false);
		}
		CalculateAvailableCoins ();
	}

	private void CalculateAvailableCoins()
	{
		int sum = 0;
		for (int i = 0; i < coinsContainer.childCount; i++) {
			if (coinsContainer.GetChild (i).gameObject.activeSelf) {
				sum++;
			}
		}
		if (staticCoin.activeSelf)
			sum++;

		coinsCount = sum;
	}

	/// <summary>
	/// Switches front lights on for every registered racer when night begins, and off for any other
	/// day state.
	/// </summary>
	private void TimeCycle_onDayStateChanged(DayTimeCycle.DayState state)
	{
		foreach (var item in players) {
			if (item.behaviour) {
				item.behaviour.FrontLight (state == DayTimeCycle.DayState.NIGHT);
			}
		}
	}

	/// <summary>
	/// Joins raceType, the race name and opponentsCount with underscores, e.g.
	/// "&lt;type&gt;_Race_1".
	/// </summary>
	private string GetPrefsTag()
	{
		return string.Format ("{0}_{1}_{2}", raceType, info.raceName, opponentsCount);
	}
}
