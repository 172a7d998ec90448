/*
 * Computes race standings for the player's HUD. SetCars stores each car's AI controller and adds a
 * PositionHolder to it. Outside code calls UpdateUI with the player's car, and every updateTime
 * seconds UpdateUI runs RecalculatePositions. That pass ranks the cars by totalDistancePassed,
 * writes each car's position and sets gapTime against the user's neighbour. UpdateUI then fills
 * the position, lap and gap texts, and shows the wrong-way indicator after sustained backward
 * movement. The lap total comes from the GameController required on the same object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(GameController))]
public class Leaderboard : MonoBehaviour {
    [Space]
    public GameObject leaderboardUI;

    [Space]
    public Text positionText;
    public GameObject wrongWayIndicator;
    public bool showLoaderboard = true;

    [Header("Gap time")]
    public Text gapTimeText;

    [Space]
    public Text lapsText;

    [Space]
    public float updateTime = 0.5f;
    public float wrongWayDelay = 2.0f;

    [Space]
    public Color positiveGapColor = Color.green;
    public Color negativeGapColor = Color.red;

    /// <summary>
    /// {0} is the 1-based current lap and {1} the race's lap count, giving for example "2 / 3
    /// laps".
    /// </summary>
    public string lapsFormat = "{0} / {1} laps";

    /// <summary>
    /// In seconds: positive when the user is ahead of the neighbouring car, negative when behind;
    /// it keeps its last value between recalculations.
    /// </summary>
    public float gapTime { get; protected set; }

    [HideInInspector]
    public GameController gameController;

    /// <summary>
    /// Holds a car's 1-based rank, where 1 is the farthest distance; a car left out of a pass keeps
    /// its previous value, which starts at 0.
    /// </summary>
    public class PositionHolder : MonoBehaviour {
        public int Position;
    }

    protected EVPSmartAICarController[] cars = new EVPSmartAICarController[0];
    /// <summary>
    /// Maps each distance back to its car so the sorted distance list can be turned into positions.
    /// </summary>
    protected Dictionary<float, EVPSmartAICarController> carDistances = new Dictionary<float, EVPSmartAICarController>();
    protected List<float> totalDistances = new List<float>();

    float timer;
    float wrongWayTimer;

    void Awake() {
        // Starting at updateTime delays the first ranking by about updateTime seconds.
        timer = updateTime;
        gameController = GetComponent<GameController>();
        wrongWayIndicator.SetActive(false);
    }

    public void SetCars(GameObject[] cars) {
        this.cars = new EVPSmartAICarController[cars.Length];
        for (int i = 0; i < cars.Length; i++) {
            this.cars[i] = cars[i].GetComponent<EVPSmartAICarController>();
            cars[i].AddComponent<PositionHolder>();
        }
    }

    public void UpdateUI(GameObject car) {
        // Counts down until the timer goes negative, then ranks and restarts; with 0.5 at 60 fps
        // that is roughly every 31 frames.
        if (timer >= 0) {
            timer -= Time.deltaTime;
        } else {
            timer = updateTime;
            RecalculatePositions();
        }

        if (!showLoaderboard) {
            ClearGUI();
        } else {
            EVPSmartAICarController controller = car.GetComponent<EVPSmartAICarController>();
            if (positionText && car.GetComponent<PositionHolder>()) {
                // The total is every car given to SetCars, including cars not ranked yet, for
                // example "2 / 5".
                positionText.text = string.Format("{0} / {1}", car.GetComponent<PositionHolder>().Position, cars.Length);
            }

            // Best distance exceeding current distance means the car has lost ground; the
            // indicator appears only after wrongWayDelay seconds of this, and any catch-up resets
            // the timer and hides it.
            if (controller.maxDistancePassed > controller.totalDistancePassed) {
                if (wrongWayTimer > wrongWayDelay && wrongWayIndicator) {
                    wrongWayIndicator.SetActive(true);
                }
                wrongWayTimer += Time.deltaTime;
            } else {
                wrongWayTimer = 0;
                if (wrongWayIndicator) {
                    wrongWayIndicator.SetActive(false);
                }
            }

            if (lapsText) {
                // lap is zero-based, hence the + 1.
                lapsText.text = string.Format(lapsFormat, controller.lap + 1, gameController.laps);
            }

            if (gapTimeText) {
                gapTimeText.color = gapTime >= 0 ? positiveGapColor : negativeGapColor;
                // For example, 1.234 shows "+1.23 sec" in the positive color and -0.5 shows "-0.50
                // sec" in the negative color.
                gapTimeText.text = (gapTime >= 0 ? "+" : string.Empty) + string.Format("{0:0.00} sec", gapTime);
            }
        }
    }

    void RecalculatePositions() {
        EVPSmartAICarController userController = null;
        PositionHolder userPosHolder = null;

        carDistances.Clear();
        totalDistances.Clear();
        foreach (var carController in cars) {
            if (carController.controlledByUser) {
                userController = carController;
                userPosHolder = carController.GetComponent<PositionHolder>();
            }
            // Cars with zero distance are left out of the ranking and the count, so they keep
            // their old position.
            if (carController.totalDistancePassed == 0) {
                continue;
            }
            carDistances.Add(carController.totalDistancePassed, carController);
            totalDistances.Add(carController.totalDistancePassed);
        }

        // The ascending sort with pos counting down gives the largest distance rank 1; distances
        // 50, 120 and 80 sort to 50, 80, 120 and get ranks 3, 2, 1.
        totalDistances.Sort();
        int pos = totalDistances.Count;
        foreach (var td in totalDistances) {
            var carController = carDistances[td];
            var posHolder = carController.GetComponent<PositionHolder>();
            if (posHolder) {
                posHolder.Position = pos;

                // Only a car one place from the user sets gapTime; when both neighbours qualify,
                // the car ahead is sorted later and sets the final value.
                if (userPosHolder && posHolder != userPosHolder && Math.Abs(userPosHolder.Position - pos) == 1) {
                    float distanceGap = userController.totalDistancePassed - carController.totalDistancePassed;
                    // The gap is divided by the speed of whichever car trails: user at 500 and
                    // neighbour at 480 with speed 10 gives +2; user at 480 and neighbour at 500
                    // with user speed 10 gives -2.
                    gapTime = distanceGap >= 0 ? distanceGap / carController.controller.speed : distanceGap / userController.controller.speed;
                }
            }
            pos--;
        }
    }

    /// <summary>
    /// Used when showLoaderboard is off, blanking each text and hiding the wrong-way indicator.
    /// </summary>
    private void ClearGUI() {
        if (positionText) {
            positionText.text = string.Empty;
        }
        if (lapsText) {
            lapsText.text = string.Empty;
        }
        if (gapTimeText) {
            gapTimeText.text = string.Empty;
        }
        if (wrongWayIndicator) {
            wrongWayIndicator.SetActive(false);
        }
    }
}
