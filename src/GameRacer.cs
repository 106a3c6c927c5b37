// Keeps a MatchScene rider's GamePlayer in step with its bike: device readings for the current
// rider, handed-on race data for the others.
using DorvoMex.Race;
using TELVERIAGameKit;
using TELVERIAGameKit.Entites;
using UnityEngine;

public class GameRacer : MonoBehaviour
{
    public MatchScene scene;
    public GamePlayer Player;

    private BikeControl bike;
    private RouteManager route;
    private bool isCurrent;
    /// <summary>
    /// Counts down the second between records; it starts at 1, so the first record comes after one
    /// second of riding.
    /// </summary>
    private float recordTimer = 1f;
    /// <summary>
    /// Set once data for this rider has arrived; until then a remote rider is not moved.
    /// </summary>
    private bool hasTarget;
    private Vector3 targetPosition;
    private Vector3 targetForward;

    void Start()
    {
        bike = GetComponent<BikeControl>();
        route = GetComponent<RouteManager>();
        route.RouteManagerEvent += Route_RouteManagerEvent;
        // Decided once at Start, so Player, its user and GameDataManager's CurrentPlayer must all
        // be set by then.
        isCurrent = Player.user.userId == GameDataManager.getInstance().CurrentPlayer.userId;
        if (!isCurrent)
        {
            // Only other riders listen for handed-on data; the current rider is driven by the
            // device.
            scene.handlePlayerGameData += OnPlayerGameData;
        }
    }

    void OnDestroy()
    {
        route.RouteManagerEvent -= Route_RouteManagerEvent;
        if (!isCurrent)
        {
            scene.handlePlayerGameData -= OnPlayerGameData;
        }
    }

    void Route_RouteManagerEvent(object sender, RouteManagerEventArgs e)
    {
        scene.updateUserBeacon();
    }

    void OnPlayerGameData(Game3DData data)
    {
        // Every racer receives every rider's data and keeps only its own.
        if (data.userId != Player.user.userId)
        {
            return;
        }
        hasTarget = true;
        targetPosition = data.position;
        targetForward = data.forward;
        Player.speed = data.speed;
        Player.cadence = data.cadence;
        Player.steer = data.steer;
        Player.distance = data.distance;
        Player.user.distance = data.distance;
    }

    void Update()
    {
        if (isCurrent)
        {
            UpdateCurrent();
        }
        else if (hasTarget)
        {
            // Eases toward the last received position, closing a 10 × deltaTime share of the gap
            // each frame, about a sixth at 60 fps.
            transform.position = Vector3.Lerp(transform.position, targetPosition, Time.deltaTime * 10f);
            // A zero forward vector has no direction, so it is skipped.
            if (targetForward.sqrMagnitude > 0)
            {
                transform.forward = targetForward;
            }
            Player.position = transform.position;
        }
    }

    private void UpdateCurrent()
    {
        GameDataManager data = GameDataManager.getInstance();
        // Throttle is 0.4 × speed × 0.0036: a speed of 30 gives 0.0432.
        bike.ChangeBikeData(0.4f * data.Speed * 0.0036f, data.Speed, data.Cadence);
        Player.speed = data.Speed;
        Player.cadence = data.Cadence;
        // While the bike is stopped only speed and cadence follow the device; position, distance,
        // time and records hold still.
        if (bike.Stopped)
        {
            return;
        }
        Player.position = transform.position;
        Player.distance = route.distance;
        Player.raceTime = scene.RaceTime;
        Player.user.loopTime = route.loopTime;

        recordTimer -= Time.deltaTime;
        if (recordTimer <= 0)
        {
            // Adding instead of resetting keeps the one-second rhythm: overshooting by 0.02 s
            // leaves 0.98 s until the next record.
            recordTimer += 1f;
            Record(data);
            scene.updateUserBeacon();
        }
    }

    private void Record(GameDataManager data)
    {
        // Speed samples and peak come from the bike's deviceSpeed, while cadence, power and heart
        // come from GameDataManager; cadence is truncated to int for its total and peak.
        Player.speedRecords.Add(bike.deviceSpeed);
        Player.cadRecords.Add(data.Cadence);
        Player.powerRecords.Add(data.Power);
        Player.heartRatingRecords.Add(data.Heart);
        Player.cadCount += (int)data.Cadence;
        Player.powerCount += data.Power;
        Player.heartCount += data.Heart;
        Player.speedCount += data.Speed;
        Player.maxSpeed = Mathf.Max(Player.maxSpeed, bike.deviceSpeed);
        Player.maxCad = Mathf.Max(Player.maxCad, (int)bike.cad);
        Player.maxPower = Mathf.Max(Player.maxPower, data.Power);
        Player.maxHeart = Mathf.Max(Player.maxHeart, data.Heart);
    }
}
