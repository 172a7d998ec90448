using EVP;
using UnityEngine;

/// <summary>
/// A car's progress along the waypoints while enabled. Waypoint 0 is the start: passing the last
/// waypoint completes a lap. Unless the user controls the car, it also drives it toward the waypoint
/// it heads for.
/// </summary>
public class EVPSmartAICarController : MonoBehaviour
{
    public SAICWaypointsContainer waypointsContainer;
    public float nextWaypointPassRadius = 5f;
    public bool controlledByUser;

    [Range(0, 1)]
    public float accelerationMod = 1f;
    [Range(0, 1)]
    public float brakeMod = 1f;

    [Space]
    public float steerAngle = 30f;
    /// <summary>
    /// A turn this sharp at the waypoint ahead is braked for, when it is close and the car is fast.
    /// </summary>
    public float sharpTurnAngle = 60f;
    public float turnSpeed = 12f;

    [HideInInspector]
    public VehicleController controller;

    /// <summary>
    /// The index of the waypoint the car heads for.
    /// </summary>
    [HideInInspector]
    public int currentWaypoint;
    [HideInInspector]
    public int lap;
    /// <summary>
    /// Completed laps' length plus the distance along the path, so it falls when the car drives back.
    /// 0 on the first lap until the car reaches waypoint 0, and never below 0 on the first lap.
    /// </summary>
    [HideInInspector]
    public float totalDistancePassed;
    [HideInInspector]
    public float maxDistancePassed;

    void Awake()
    {
        controller = GetComponent<VehicleController>();
    }

    public void Reset()
    {
        currentWaypoint = 0;
        lap = 0;
        totalDistancePassed = 0f;
        maxDistancePassed = 0f;
    }

    void FixedUpdate()
    {
        if (!waypointsContainer || waypointsContainer.waypoints.Count == 0)
        {
            return;
        }

        var points = waypointsContainer.waypoints;
        if (Vector3.Distance(transform.position, points[currentWaypoint].position) <= nextWaypointPassRadius)
        {
            currentWaypoint++;
            if (currentWaypoint == points.Count)
            {
                currentWaypoint = 0;
                lap++;
            }
        }

        totalDistancePassed = lap > 0 ? lap * LapLength() + DistanceInLap() : currentWaypoint == 0 ? 0f : Mathf.Max(0f, DistanceInLap());
        maxDistancePassed = Mathf.Max(maxDistancePassed, totalDistancePassed);

        if (!controlledByUser)
        {
            Drive();
        }
    }

    void Drive()
    {
        var points = waypointsContainer.waypoints;
        Vector3 target = points[currentWaypoint].position;
        Vector3 next = points[(currentWaypoint + 1) % points.Count].position;
        float heading = Heading(target - transform.position);

        controller.steerInput = Mathf.Clamp(Mathf.DeltaAngle(transform.eulerAngles.y, heading) / steerAngle, -1f, 1f);

        bool sharpTurnComes = Mathf.Abs(Mathf.DeltaAngle(heading, Heading(next - target))) > sharpTurnAngle
            && Vector3.Distance(transform.position, target) < controller.speed * 2f
            && controller.speed > turnSpeed;
        controller.throttleInput = sharpTurnComes ? 0f : accelerationMod;
        controller.brakeInput = sharpTurnComes ? brakeMod : 0f;
    }

    static float Heading(Vector3 direction)
    {
        return Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
    }

    float LapLength()
    {
        var points = waypointsContainer.waypoints;
        float length = 0f;
        for (int i = 0; i < points.Count; i++)
        {
            length += Vector3.Distance(points[i].position, points[(i + 1) % points.Count].position);
        }
        return length;
    }

    /// <summary>
    /// From waypoint 0 to the car's place on the segment it drives: negative on the last segment,
    /// which leads back to waypoint 0.
    /// </summary>
    float DistanceInLap()
    {
        var points = waypointsContainer.waypoints;
        Vector3 from = points[(currentWaypoint + points.Count - 1) % points.Count].position;
        Vector3 to = points[currentWaypoint].position;

        float start = currentWaypoint == 0 ? -Vector3.Distance(from, to) : 0f;
        for (int i = 1; i < currentWaypoint; i++)
        {
            start += Vector3.Distance(points[i - 1].position, points[i].position);
        }
        return start + Vector3.Dot(transform.position - from, (to - from).normalized);
    }
}
