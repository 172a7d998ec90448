// The host's part: builds in code what the race scene would hold (the editor's work in Unity), and
// gives the player's hands.
using EVP;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The constructor must run before AddRace, because AddRace fills the race point's fields from the
/// parts it builds.
/// </summary>
public class RaceScene
{
    /// <summary>
    /// The six points run in driving order on the ground plane. The lap is the sum of its six
    /// segments: 100 + 70.71 + 70.71 + 100 + 70.71 + 70.71 ≈ 482.8.
    /// </summary>
    public static readonly Vector3[] TrackPoints =
    {
        new Vector3(0, 0, 0), new Vector3(100, 0, 0), new Vector3(150, 0, 50),
        new Vector3(100, 0, 100), new Vector3(0, 0, 100), new Vector3(-50, 0, 50)
    };

    public readonly GameController3 game;
    public readonly PlayerMoney money;
    public readonly RaceGUI ui;
    public readonly RaceInfoHolder info;
    public readonly DayTimeCycle sun;
    public readonly Transform spawnPoints;
    public readonly SAICWaypointsContainer track;
    public readonly CoroutineHost races;
    /// <summary>
    /// Scene objects keyed by the race controller's field names; AddRace copies each match into the
    /// new race point.
    /// </summary>
    readonly Dictionary<string, object> parts;

    /// <summary>
    /// The world with the player's car, the cars' prefabs under Resources "Cars" (ID = index), the
    /// track and the race UI.
    /// </summary>
    public RaceScene(int balance, params string[] carNames)
    {
        // Each prefab's ID is its index in carNames, so Police gets 1, and GetAll would return the
        // prefabs in this order.
        for (int id = 0; id < carNames.Length; id++)
        {
            Resources.Register("Cars/" + carNames[id], CarPrefab(carNames[id], id));
        }
        // The free-roam car is the prefab of PlayerInfo.CurrentCarID, so that ID must be below
        // carNames.Length; with no stored value it is 0, the first name.
        GameObject freeRoamCar = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Cars/" + carNames[PlayerInfo.CurrentCarID]),
            new Vector3(-30, 0, 0), Quaternion.Euler(0, 90, 0));
        var camera = new GameObject("Camera").AddComponent<VehicleCameraController>();
        // Add sets interactiveCars before the object wakes, so GameController3.Start finds this
        // car's ID and makes it the player's.
        game = Add<GameController3>("Game", g => { g.interactiveCars = new[] { freeRoamCar }; g.cameraController = camera; });
        money = new GameObject("Money").AddComponent<PlayerMoney>();
        // AddMoney adds to whatever PlayerPrefs already holds, so the balance equals balance only
        // when no earlier value was saved.
        money.AddMoney(balance);
        // An x angle of 50 is below 180, so DayTimeCycle's Awake, which runs after this setup,
        // starts the state at DAY.
        sun = Add<DayTimeCycle>("Sun", s => s.transform.rotation = Quaternion.Euler(50, 0, 0));

        track = new GameObject("Track").AddComponent<SAICWaypointsContainer>();
        foreach (Vector3 p in TrackPoints)
        {
            // Only a waypoint's position is read when steering and counting progress, so each one
            // gets yaw 0.
            track.waypoints.Add(Place("Waypoint", track.transform, p, 0));
        }
        spawnPoints = new GameObject("Spawn points").transform;
        for (int i = 0; i < 4; i++)
        {
            // Two rows of two facing +x: i = 0..3 gives (-3,-3), (-3,3), (-11,-3), (-11,3).
            Place("Spawn point", spawnPoints, new Vector3(-3 - 8 * (i / 2), 0, i % 2 == 0 ? -3 : 3), 90);
        }

        var rows = new GameObject("Leaderboard").transform;
        for (int i = 0; i < 4; i++)
        {
            // Fill gives each of the four leaderboard rows its own Image and Text components.
            Fill(Add<LeaderboardPlayerHolder>("Row", null, rows));
        }
        // Fill runs after leaderboardContainer is set, so that field keeps the rows object and
        // only the empty fields get new objects.
        ui = Add<RaceGUI>("Race UI", u => { u.leaderboardContainer = rows; Fill(u); });
        var start = new GameObject("Start").AddComponent<PaymentButton>();
        start.money = money;
        // The start button is set before Fill, which would otherwise give startButton and
        // paymentButton fresh objects. When the holder wakes, its Awake links the accepted payment
        // to onStartButtonClick.
        info = Add<RaceInfoHolder>("Race info", h => { h.startButton = start.gameObject; h.paymentButton = start; Fill(h); });
        races = new GameObject("Races").AddComponent<CoroutineHost>();

        // Keys must match the race controller's field names exactly. A field with no key keeps its
        // default unless the setup callback sets it.
        parts = new Dictionary<string, object>
        {
            { "gameController", game }, { "money", money }, { "sunTransform", sun.transform }, { "spawnPoints", spawnPoints },
            { "finishPlane", new GameObject("Finish plane") }, { "cameraController", camera },
            { "finishCamera", new GameObject("Finish camera").AddComponent<MouseOrbitImproved>() },
            { "waypoints", track }, { "holder", info }, { "raceUI", ui }
        };
    }

    /// <summary>
    /// A race point under the races' CoroutineHost, joined to the scene's parts by its field names.
    /// </summary>
    public T AddRace<T>(string name, Action<T> setup) where T : Component
    {
        return Add<T>(name, race =>
        {
            // The PhotonView is added while the object is still inactive, so it is already present
            // when the race point's components wake.
            race.gameObject.AddComponent<PhotonView>();
            // Public fields are matched by name alone. If a part's type does not fit the field,
            // SetValue throws.
            foreach (var field in typeof(T).GetFields())
            {
                if (parts.TryGetValue(field.Name, out object part))
                {
                    field.SetValue(race, part);
                }
            }
            // Setup runs last, so it can override any part copied from the dictionary.
            setup(race);
        }, races.transform);
    }

    /// <summary>
    /// The player's hands: throttle, and steering toward the waypoint the car heads for.
    /// </summary>
    public void DrivePlayer(float throttle)
    {
        // This needs GameController3.Start to have run, because the player's car is set there.
        Transform car = game.GetPlayerCar();
        var controller = car.GetComponent<VehicleController>();
        // The target is the waypoint EVPSmartAICarController counts the car toward, so steering
        // and lap counting follow the same index.
        Vector3 to = track.waypoints[car.GetComponent<EVPSmartAICarController>().currentWaypoint].position - car.position;
        // A heading error of 30 degrees or more gives full lock. For a car facing 90 with its
        // target at 135, the input is 45/30, clamped to 1.
        controller.steerInput = Mathf.Clamp(Mathf.DeltaAngle(car.eulerAngles.y, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg) / 30f, -1f, 1f);
        controller.throttleInput = throttle;
    }

    public static GameObject CarPrefab(string name, int id)
    {
        var car = new GameObject(name);
        // The prefab stays inactive. Its copies stay inactive too until something activates them,
        // as SetPlayerCar does for the player's car.
        car.SetActive(false);
        foreach (Type part in new[] { typeof(VehicleController), typeof(VehicleStandardInput), typeof(VehicleDamage), typeof(VehicleVisuals),
            typeof(VehicleViewConfig), typeof(InteractiveHolder), typeof(Gasoline), typeof(CarTuningController), typeof(PhotonView),
            typeof(NetworkCar), typeof(MultiplayerSpawnController) })
        {
            car.AddComponent(part);
        }
        // The AI part starts disabled, so a car's waypoint progress stays at zero until something
        // enables it.
        car.AddComponent<EVPSmartAICarController>().enabled = false;
        var behaviour = car.AddComponent<CarBehaviour>();
        behaviour.musicPlayer = new GameObject("Radio");
        behaviour.musicPlayer.transform.SetParent(car.transform);
        behaviour.frontLights = new GameObject("Front lights");
        behaviour.frontLights.transform.SetParent(car.transform);
        var data = car.AddComponent<CarDataHolder>();
        data.carName = name;
        data.ID = id;
        return car;
    }

    /// <summary>
    /// Adds T to a new inactive object, lets setup fill its fields, then wakes it, as a scene load does.
    /// </summary>
    public static T Add<T>(string name, Action<T> setup, Transform parent = null) where T : Component
    {
        var go = new GameObject(name);
        // The object is inactive while setup runs, so Awake and OnEnable see the filled fields
        // rather than the defaults.
        go.SetActive(false);
        go.transform.SetParent(parent);
        T component = go.AddComponent<T>();
        setup?.Invoke(component);
        // Under an inactive parent the object stays inactive in the hierarchy and wakes only when
        // the parent does.
        go.SetActive(true);
        return component;
    }

    static Transform Place(string name, Transform parent, Vector3 position, float yaw)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent);
        t.position = position;
        t.rotation = Quaternion.Euler(0, yaw, 0);
        return t;
    }

    /// <summary>
    /// Gives each empty UI field its own object, named after the field.
    /// </summary>
    static void Fill(Component holder)
    {
        foreach (var field in holder.GetType().GetFields())
        {
            // A field already holding a live Unity object is kept. The bool test uses Unity's null
            // check, so a destroyed object counts as empty.
            if (field.GetValue(holder) as UnityEngine.Object)
            {
                continue;
            }
            var go = new GameObject(field.Name);
            if (field.FieldType == typeof(GameObject)) field.SetValue(holder, go);
            else if (field.FieldType == typeof(Transform)) field.SetValue(holder, go.transform);
            else if (typeof(Component).IsAssignableFrom(field.FieldType)) field.SetValue(holder, go.AddComponent(field.FieldType));
        }
    }
}
