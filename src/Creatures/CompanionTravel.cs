/*
 * Lets a tamed companion ride the boat its friend is on and follow that friend through portals.
 * The ride is stored as two ZDO values, a ship id and a ship-local seat. Only the client whose
 * local player is the friend makes the choices, claiming ownership before it writes. Every client
 * reads those values each frame in SyncLocalState and then freezes or releases the body, its AI
 * and its collisions. While riding, the owner pins the body to the seat in LateUpdate, and static
 * helpers let other code skip movement or take the ship-relative position.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JalveVio.Creatures;

/// The owner keeps the travel decision: it boards the ship the player is riding,
/// leaves when the player steps off, and tells everyone else what it holds.
/// Everyone else finds out by reading that state, so the buddy is drawn the same on
/// the owner's screen and a viewer's, in every pose.
internal sealed class CompanionTravel : MonoBehaviour
{
    // The ZDO keys stay in the ValneToCompanions_ form they were written under. The
    // companion's ZDO carried them before the mod was renamed, and changing them
    // would take back the seat a buddy was sitting in, on a boat already out at sea.
    private const string ShipKey = "ValneToCompanions_rideShip";
    private const string SeatKey = "ValneToCompanions_rideSeat";

    /// <summary>
    /// Timings are in seconds of Time.time and ranges in metres. BoardRange is measured from the
    /// companion to the boat, and WaitRange from the friend to the ship being left.
    /// </summary>
    private const float BoardRange = 25f;
    private const float BoardDelay = 0.75f;
    private const float LeaveDelay = 2f;
    private const float WaitRange = 20f;
    private const float MissingShipGrace = 3f;
    private const float CheckInterval = 1f;
    private const float SeatSpacing = 0.9f;
    /// <summary>
    /// Two seats whose flat distance is under this count as the same place, both in
    /// ResolveSeatConflict and when keeping seats off the mast.
    /// </summary>
    private const float SeatConflict = 0.6f;
    internal const float PortalRange = 30f;

    /// <summary>
    /// Colliders whose collisions with this companion were turned off, so Release can turn exactly
    /// those back on.
    /// </summary>
    private readonly List<Collider> _ignored = new();
    private ZNetView _nview;
    private Character _character;
    private MonsterAI _ai;
    private Rigidbody _body;
    private ZSyncAnimation _zanim;
    private Animator _animator;
    private CreatureBrain _brain;

    private Ship _ship;
    private bool _applied;
    /// <summary>
    /// Rigidbody kinematic flag from before Apply, put back by Release.
    /// </summary>
    private bool _wasKinematic;
    private string _pose;
    private bool _poseChecked;
    /// <summary>
    /// These hold the Time.time at which a condition began, or -1 when it does not hold. Each delay
    /// is measured against them.
    /// </summary>
    private float _friendOnShipSince = -1f;
    private float _friendOffShipSince = -1f;
    private float _shipMissingSince = -1f;
    private float _nextCheck;

    /// <summary>
    /// Only instances that passed the checks in Awake are listed. Seat picking, conflict checks and
    /// portal travel go through this list.
    /// </summary>
    private static readonly List<CompanionTravel> s_all = new();
    /// <summary>
    /// Deck spots per ship, keyed by Unity instance id, so the raycast grid in SeatsOf runs once
    /// per ship object.
    /// </summary>
    private static readonly Dictionary<int, List<Vector3>> s_seats = new();
    private static int s_groundMask;

    /// <summary>
    /// Writes the character's private m_maxAirAltitude field, which Release resets.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, float> s_maxAirAltitude =
        AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    private static readonly int s_forwardSpeed = ZSyncAnimation.GetHash("forward_speed");
    private static readonly int s_sidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");
    private static readonly int s_turnSpeed = ZSyncAnimation.GetHash("turn_speed");
    private static readonly int s_onGround = ZSyncAnimation.GetHash("onGround");
    private static readonly int s_inWater = ZSyncAnimation.GetHash("inWater");
    private static readonly int s_falling = ZSyncAnimation.GetHash("falling");

    /// <summary>
    /// Looked up lazily, because the brain may not be found when Awake runs. A null result is
    /// looked up again on the next read.
    /// </summary>
    private CreatureBrain Brain => _brain != null ? _brain : _brain = GetComponent<CreatureBrain>();

    private bool IsOwner => _nview != null && _nview.IsValid() && _nview.IsOwner();

    private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

    /// <summary>
    /// ZDOID.None when the ZDO is missing or nothing was stored. So IsRiding is false on a client
    /// that has no valid view.
    /// </summary>
    internal ZDOID RideShip => Zdo?.GetZDOID(ShipKey) ?? ZDOID.None;

    internal Vector3 RideSeat => Zdo?.GetVec3(SeatKey, Vector3.zero) ?? Vector3.zero;

    internal bool IsRiding => !RideShip.IsNone();

    /// The sitting or sleeping pose the animator has, when it has one.
    internal string Pose
    {
        get
        {
            // Scanned once, and only after an animator exists. "sitting" is tried before
            // "sleeping", so an animator with both bools sits. With neither, Pose stays null and
            // the companion just stands still aboard.
            if (!_poseChecked && _animator != null)
            {
                _poseChecked = true;
                foreach (string name in new[] { "sitting", "sleeping" })
                    foreach (AnimatorControllerParameter parameter in _animator.parameters)
                        if (parameter.type == AnimatorControllerParameterType.Bool && parameter.name == name)
                        {
                            _pose = name;
                            return _pose;
                        }
            }
            return _pose;
        }
    }

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _character = GetComponent<Character>();
        _ai = GetComponent<MonsterAI>();
        _body = GetComponent<Rigidbody>();
        _zanim = GetComponent<ZSyncAnimation>();
        _animator = GetComponentInChildren<Animator>();
        // Without a valid view, a character and an AI, nothing here can work. The component
        // disables itself and never joins s_all.
        if (_nview == null || !_nview.IsValid() || _character == null || _ai == null)
        {
            enabled = false;
            return;
        }
        s_all.Add(this);
    }

    private void OnDestroy()
    {
        s_all.Remove(this);
        // Hands back physics, collisions and AI if the object is destroyed mid-ride.
        if (_applied)
            Release();
    }

    private Player Friend
    {
        get
        {
            long id = Brain != null ? Brain.FriendId : 0L;
            // A FriendId of 0 means no friend. A friend who is not loaded on this client also
            // gives null.
            return id == 0L ? null : Player.GetPlayer(id);
        }
    }

    private bool Follows(Player friend) =>
        friend != null && _ai.GetFollowTarget() == friend.gameObject;

    private void Update()
    {
        SyncLocalState();

        Player player = Player.m_localPlayer;
        Player friend = Friend;
        // Only the friend's own client decides. Other clients just mirror the ZDO in
        // SyncLocalState.
        if (friend != null && friend == player && !_character.IsDead())
        {
            DecideAsFriend(friend);
        }
        else if (IsOwner && IsRiding && _ship == null && _shipMissingSince >= 0f &&
                 Time.time - _shipMissingSince > MissingShipGrace)
        {
            // The ship sank or was broken while the buddy is away, leave a saved
            // position behind instead of one nobody can edit.
            SetRide(ZDOID.None, Vector3.zero);
        }

        // Once a second while riding, newly arrived players are added to the collision ignore
        // list. The owner also makes sure no other companion shares its seat.
        if (_applied && Time.time >= _nextCheck)
        {
            _nextCheck = Time.time + CheckInterval;
            IgnorePlayersAboard();
            if (IsOwner)
                ResolveSeatConflict();
        }
    }

    /// Finds the ship from the ZDO and turns the motion off or on. Every client runs
    /// this, not only the owner, so the state comes from the ZDO, not from their own
    /// player reference.
    private void SyncLocalState()
    {
        ZDOID id = RideShip;
        Ship ship = null;
        if (!id.IsNone() && ZNetScene.instance != null)
        {
            GameObject found = ZNetScene.instance.FindInstance(id);
            ship = found != null ? found.GetComponent<Ship>() : null;
        }
        // The missing timer starts on the first frame a stored ship can't be found. It keeps that
        // first time while the ship stays missing and goes back to -1 once the ship is found or
        // the ride is cleared.
        _shipMissingSince = !id.IsNone() && ship == null
            ? _shipMissingSince < 0f ? Time.time : _shipMissingSince
            : -1f;

        // Nothing to do when the same ship is already applied, or when nothing is applied and no
        // ship was found.
        if (ship == _ship && _applied == (ship != null))
            return;

        // Changing ships releases the old one before applying the new one, so the saved kinematic
        // flag and the ignore list never mix two ships.
        if (_applied)
            Release();
        if (ship != null)
            Apply(ship);
    }

    private void Apply(Ship ship)
    {
        _ship = ship;
        _applied = true;

        // Kinematic so that physics can't push the body off its seat. The old flag is saved first
        // so Release can restore it.
        if (_body != null)
        {
            _wasKinematic = _body.isKinematic;
            _body.linearVelocity = Vector3.zero;
            _body.isKinematic = true;
        }
        SetIgnore(ship.GetComponentsInChildren<Collider>(true), true);
        IgnorePlayersAboard();

        // Movement commands go only to the owner, but the AI is switched off on every client.
        if (IsOwner)
        {
            _ai.StopMoving();
            _character.SetMoveDir(Vector3.zero);
        }
        _ai.enabled = false;
        Hold();
    }

    private void Release()
    {
        // A copy is passed because the list is cleared right after.
        SetIgnore(_ignored.ToArray(), false);
        _ignored.Clear();

        if (_body != null)
        {
            // Velocity is zeroed only on a non-kinematic body, so it does not fly off with speed
            // left over from before.
            _body.isKinematic = _wasKinematic;
            if (!_body.isKinematic)
                _body.linearVelocity = Vector3.zero;
        }

        if (IsOwner)
        {
            // The owner sets the pose bool through ZSyncAnimation, so clearing it here lets
            // viewers see the companion stand up as well.
            if (Pose != null && _zanim != null)
                _zanim.SetBool(Pose, false);
            // Turning the AI back on must not immediately see a big fall.
            s_maxAirAltitude(_character) = transform.position.y;
        }

        _ai.enabled = true;
        _ship = null;
        _applied = false;
    }

    // Stop the buoyancy, falling and water physics, which only the owner runs and
    // which would try to undo everything under the boat.
    private void LateUpdate()
    {
        if (_applied && IsOwner && _ship != null)
            Hold();
    }

    private void Hold()
    {
        // Only the owner moves the body. Viewers get the position through the ZDO.
        if (_ship == null || !IsOwner)
            return;
        Transform deck = _ship.transform;
        // RideSeat is ship-local, so the body moves and turns with the hull. It always faces the
        // ship's forward direction.
        Vector3 position = deck.TransformPoint(RideSeat);
        Quaternion rotation = deck.rotation;
        transform.SetPositionAndRotation(position, rotation);
        if (_body != null)
        {
            _body.position = position;
            _body.rotation = rotation;
        }
    }

    /// Movement short-circuit. Sits on the ship, otherwise still.
    internal static bool SkipMotion(Character character)
    {
        // Returns true only while the ride is applied, after writing a still, grounded animation
        // state.
        CompanionTravel travel = character.GetComponent<CompanionTravel>();
        if (travel == null || !travel._applied)
            return false;

        ZSyncAnimation zanim = travel._zanim;
        if (zanim != null)
        {
            zanim.SetFloat(s_forwardSpeed, 0f);
            zanim.SetFloat(s_sidewaySpeed, 0f);
            zanim.SetFloat(s_turnSpeed, 0f);
            // Grounded, dry and not falling, so the animator shows neither swimming nor a fall
            // while the boat rolls.
            zanim.SetBool(s_onGround, true);
            zanim.SetBool(s_inWater, false);
            zanim.SetBool(s_falling, false);
            if (travel.Pose != null)
                zanim.SetBool(travel.Pose, true);
        }
        return true;
    }

    /// What this buddy is standing on, for ZNetView's own attachment. Returns false
    /// when it is not riding, which keeps it on its own transform settings instead.
    internal static bool TryGetRelativePosition(Character character, out ZDOID parent, out Vector3 position,
        out Quaternion rotation)
    {
        CompanionTravel travel = character.GetComponent<CompanionTravel>();
        parent = ZDOID.None;
        position = Vector3.zero;
        rotation = Quaternion.identity;
        // The position is ship-local. Rotation stays identity, which means the same rotation as
        // the ship.
        if (travel == null || !travel._applied || travel._ship == null)
            return false;

        parent = travel.RideShip;
        position = travel.RideSeat;
        return true;
    }

    private void DecideAsFriend(Player friend)
    {
        // With boat travel turned off, a companion already aboard is put beside its friend at
        // once.
        if (!Settings.TravelBoats)
        {
            if (IsRiding)
                Leave(friend, true);
            return;
        }

        // The steered ship comes first and then the one stood on.
        Ship boat = friend.GetControlledShip() ?? friend.GetStandingOnShip();

        if (IsRiding)
        {
            // The friend is still on this ship, so the leave timer is reset.
            if (boat != null && boat == _ship)
            {
                _friendOffShipSince = -1f;
                return;
            }
            if (_friendOffShipSince < 0f)
                _friendOffShipSince = Time.time;
            // The friend has to be off this ship for LeaveDelay seconds (2) before anything
            // happens, so a short hop or a misread frame does not unseat the companion.
            if (Time.time - _friendOffShipSince < LeaveDelay)
                return;

            // The friend moved to another boat. The companion changes ships only when that boat is
            // within BoardRange. Otherwise it stays where it is and checks again next frame.
            if (boat != null)
            {
                if (Vector3.Distance(transform.position, boat.transform.position) <= BoardRange)
                    Board(boat);
                return;
            }

            // The companion gets off when the ship isn't loaded here or the friend is within
            // WaitRange (20 m) of it. A friend farther away, for example swimming off, leaves it
            // aboard to wait.
            if (_ship == null || Vector3.Distance(friend.transform.position, _ship.transform.position) <= WaitRange)
                Leave(friend, true);
            return;
        }

        // Boarding needs the friend on a boat and the companion following that friend. Otherwise
        // the boarding timer is reset.
        if (boat == null || !Follows(friend))
        {
            _friendOnShipSince = -1f;
            return;
        }
        if (_friendOnShipSince < 0f)
            _friendOnShipSince = Time.time;
        // Example: the friend steps aboard at t=10. From t=10.75 on, the companion boards on the
        // first frame it is within 25 m of the boat.
        if (Time.time - _friendOnShipSince >= BoardDelay &&
            Vector3.Distance(transform.position, boat.transform.position) <= BoardRange)
        {
            Board(boat);
        }
    }

    private void Board(Ship ship)
    {
        ZNetView shipView = ship.GetComponent<ZNetView>();
        if (shipView == null || !shipView.IsValid())
            return;

        // SetRide writes only for the owner, so ownership is claimed before the seat is chosen and
        // stored.
        if (!IsOwner)
            _nview.ClaimOwnership();

        _friendOffShipSince = -1f;
        _friendOnShipSince = -1f;
        SetRide(shipView.GetZDO().m_uid, ChooseSeat(ship));
        // Applies the ride on this frame instead of waiting for the next Update.
        SyncLocalState();
    }

    private void Leave(Player friend, bool beside)
    {
        if (!IsOwner)
            _nview.ClaimOwnership();

        _friendOnShipSince = -1f;
        _friendOffShipSince = -1f;
        SetRide(ZDOID.None, Vector3.zero);
        SyncLocalState();
        // The companion is placed after SyncLocalState has released it, when the body is no longer
        // kinematic and held on the ship.
        if (beside && friend != null)
            PlaceBeside(friend);
    }

    private void SetRide(ZDOID ship, Vector3 seat)
    {
        ZDO zdo = Zdo;
        // A companion that isn't owned here does not write. The ride stays as it was.
        if (zdo == null || !IsOwner)
            return;
        zdo.Set(ShipKey, ship);
        zdo.Set(SeatKey, seat);
    }

    // ------------------------------------------------------------ seats

    private Vector3 ChooseSeat(Ship ship)
    {
        List<Vector3> spots = SeatsOf(ship);
        // A ship with no usable deck spot gets one metre above its origin.
        if (spots.Count == 0)
            return new Vector3(0f, 1f, 0f);

        List<Vector3> taken = TakenSpots(ship, this);
        Vector3 best = spots[0];
        float bestScore = float.MinValue;
        // The spot farthest from any taken place wins, and a later spot has to be more than 0.05 m
        // clearer to replace it, so ties keep the spot nearer the middle. With nothing taken,
        // every clearance is MaxValue and the loop stops after the first, most central spot.
        for (int i = 0; i < spots.Count; i++)
        {
            float clearance = float.MaxValue;
            foreach (Vector3 spot in taken)
                clearance = Mathf.Min(clearance, FlatDistance(spots[i], spot));
            if (clearance > bestScore + 0.05f)
            {
                bestScore = clearance;
                best = spots[i];
            }
            if (taken.Count == 0)
                break;
        }
        return best;
    }

    /// <summary>
    /// Returns ship-local places already used: other companions' stored seats on this ship, players
    /// inside a deck-sized box, and helm and chair attach points. The companion being seated is
    /// left out.
    /// </summary>
    private static List<Vector3> TakenSpots(Ship ship, CompanionTravel except)
    {
        List<Vector3> taken = new();
        ZNetView view = ship.GetComponent<ZNetView>();
        ZDOID id = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
        foreach (CompanionTravel other in s_all)
        {
            // When the ship has no valid ZDO, id is None and no companion seat is counted.
            if (other != null && other != except && !id.IsNone() && other.RideShip == id)
                taken.Add(other.RideSeat);
        }

        Transform deck = ship.transform;
        foreach (Player player in Player.GetAllPlayers())
        {
            Vector3 local = deck.InverseTransformPoint(player.transform.position);
            // The box is ship-local: within 4 m sideways, within 15 m along the hull, and 2 m
            // below to 4 m above the origin.
            if (Mathf.Abs(local.x) < 4f && Mathf.Abs(local.z) < 15f && local.y > -2f && local.y < 4f)
                taken.Add(local);
        }
        foreach (ShipControlls controls in ship.GetComponentsInChildren<ShipControlls>(true))
            taken.Add(deck.InverseTransformPoint(controls.m_attachPoint != null
                ? controls.m_attachPoint.position : controls.transform.position));
        foreach (Chair chair in ship.GetComponentsInChildren<Chair>(true))
            taken.Add(deck.InverseTransformPoint(chair.m_attachPoint != null
                ? chair.m_attachPoint.position : chair.transform.position));
        return taken;
    }

    /// The places on the top of the deck, in ship-local coordinates. Found by casting
    /// downward against the ship's own colliders, so any Odin hull works. A place is
    /// only taken where its neighbours are the same height and there is more deck
    /// there than a single point, so the edge and the gaps between planks are skipped.
    private static List<Vector3> SeatsOf(Ship ship)
    {
        int key = ship.GetInstanceID();
        if (s_seats.TryGetValue(key, out List<Vector3> cached))
            return cached;

        Transform deck = ship.transform;
        List<Collider> colliders = new();
        // Triggers and disabled colliders are left out, so the deck scan only hits solid parts.
        foreach (Collider collider in ship.GetComponentsInChildren<Collider>(true))
            if (collider != null && !collider.isTrigger && collider.enabled)
                colliders.Add(collider);

        Vector3? mast = ship.m_mastObject != null
            ? deck.InverseTransformPoint(ship.m_mastObject.transform.position) : null;

        const float Step = 0.3f;
        Dictionary<Vector2Int, float> heights = new();
        // The grid has 21 by 91 points 0.3 m apart, covering x from -3 to 3 and z from -13.5 to
        // 13.5 in ship-local space.
        for (int ix = -10; ix <= 10; ix++)
            for (int iz = -45; iz <= 45; iz++)
                if (DeckAt(deck, colliders, ix * Step, iz * Step, out float y))
                    heights[new Vector2Int(ix, iz)] = y;

        List<Vector3> spots = new();
        foreach (KeyValuePair<Vector2Int, float> cell in heights)
        {
            bool flushWithNeighbours = true;
            // A 3 by 5 block of grid points centred on the cell has to be deck within 0.25 m of
            // its height. That is 0.6 m across and 1.2 m along the hull.
            for (int dx = -1; dx <= 1 && flushWithNeighbours; dx++)
                for (int dz = -2; dz <= 2 && flushWithNeighbours; dz++)
                {
                    float y;
                    flushWithNeighbours = heights.TryGetValue(
                        new Vector2Int(cell.Key.x + dx, cell.Key.y + dz), out y) &&
                        Mathf.Abs(y - cell.Value) < 0.25f;
                }
            Vector3 position = new(cell.Key.x * Step, cell.Value, cell.Key.y * Step);
            if (flushWithNeighbours && (!mast.HasValue || FlatDistance(position, mast.Value) > SeatConflict))
                spots.Add(position);
        }

        // The middle of the deck first, and never the same place twice.
        spots.Sort((a, b) => (Mathf.Abs(a.x) * 3f + Mathf.Abs(a.z))
            .CompareTo(Mathf.Abs(b.x) * 3f + Mathf.Abs(b.z)));
        List<Vector3> picked = new();
        foreach (Vector3 spot in spots)
        {
            bool farEnough = true;
            foreach (Vector3 other in picked)
                if (FlatDistance(other, spot) < SeatSpacing) { farEnough = false; break; }
            // Spots are kept in sorted order if no kept spot is within SeatSpacing (0.9 m), and
            // each is lifted 0.05 m so the companion does not sink into the planks.
            if (farEnough)
                picked.Add(spot + Vector3.up * 0.05f);
        }

        s_seats[key] = picked;
        return picked;
    }

    private static bool DeckAt(Transform deck, List<Collider> colliders, float x, float z, out float height)
    {
        // The ray starts 3 m above the point in ship-local space and runs 6 m along the ship's
        // down direction, so it reaches 3 m below the origin.
        Ray ray = new(deck.TransformPoint(new Vector3(x, 3f, z)), -deck.up);
        float nearest = float.MaxValue;
        RaycastHit hit = default;
        foreach (Collider collider in colliders)
        {
            RaycastHit candidate;
            // Each collider is tested on its own and the closest hit is kept, which is the top
            // surface.
            if (collider.Raycast(ray, out candidate, 6f) && candidate.distance < nearest)
            {
                nearest = candidate.distance;
                hit = candidate;
            }
        }
        height = 0f;
        // A normal whose dot product with the deck's up is under 0.8 marks a slope of more than
        // about 37 degrees, such as a rail or hull side, and the point is rejected.
        if (nearest == float.MaxValue || Vector3.Dot(hit.normal, deck.up) < 0.8f)
            return false;
        height = deck.InverseTransformPoint(hit.point).y;
        return height > -1.5f && height < 2.5f;
    }

    /// Two of the mod's own companions can be told the same saved seat. The one with
    /// the lower UID keeps it; the other picks a free place.
    private void ResolveSeatConflict()
    {
        ZDOID id = RideShip;
        if (id.IsNone() || _ship == null)
            return;
        ZDOID ours = Zdo.m_uid;
        Vector3 seat = RideSeat;
        foreach (CompanionTravel other in s_all)
        {
            if (other == null || other == this || other.RideShip != id)
                continue;
            if (FlatDistance(other.RideSeat, seat) >= SeatConflict)
                continue;
            ZDO otherZdo = other.Zdo;
            // Only the companion whose UID is greater moves. The other keeps its seat, so the two
            // do not both leave one place.
            if (otherZdo != null && ours.CompareTo(otherZdo.m_uid) > 0)
            {
                SetRide(id, ChooseSeat(_ship));
                return;
            }
        }
    }

    private static float FlatDistance(Vector3 a, Vector3 b) =>
        new Vector2(a.x - b.x, a.z - b.z).magnitude;

    // ------------------------------------------------------------ no bumping

    private void IgnorePlayersAboard()
    {
        if (_ship == null)
            return;
        foreach (Player player in Player.GetAllPlayers())
        {
            // Players within WaitRange of the ship's origin are ignored. They stay ignored until
            // Release, even after they walk away.
            if (player != null && Vector3.Distance(player.transform.position, _ship.transform.position) < WaitRange)
                SetIgnore(player.GetComponentsInChildren<Collider>(true), true);
        }
    }

    private void SetIgnore(Collider[] others, bool ignore)
    {
        Collider[] own = GetComponentsInChildren<Collider>(true);
        foreach (Collider other in others)
        {
            if (other == null || other.isTrigger)
                continue;
            // A collider already ignored is skipped, so calling this every second only adds
            // newcomers.
            if (ignore && _ignored.Contains(other))
                continue;
            // Every solid collider of the companion is paired with each solid collider given.
            foreach (Collider c in own)
                if (c != null && !c.isTrigger)
                    Physics.IgnoreCollision(c, other, ignore);
            if (ignore)
                _ignored.Add(other);
        }
    }

    private void PlaceBeside(Player friend)
    {
        if (friend == null)
            return;

        // The spot is 1.5 m behind the friend and 0.5 m to their right, facing the way the friend
        // faces.
        Vector3 aside = friend.transform.position - friend.transform.forward * 1.5f + friend.transform.right * 0.5f;
        MoveTo(GroundAt(aside, friend.transform.position.y), friend.transform.rotation);
    }

    private static Vector3 GroundAt(Vector3 position, float referenceHeight)
    {
        // The mask is built once on first use, and only from named layers.
        if (s_groundMask == 0)
            s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        // The ray starts 3 m above the reference height and reaches 10 m down, so ground up to 7 m
        // below the reference is found. Triggers are ignored, and the point is lifted 0.1 m.
        if (Physics.Raycast(new Vector3(position.x, referenceHeight + 3f, position.z),
                Vector3.down, out RaycastHit hit, 10f, s_groundMask, QueryTriggerInteraction.Ignore))
        {
            return hit.point + Vector3.up * 0.1f;
        }
        // When nothing is hit, the companion is placed at the reference height.
        return new Vector3(position.x, referenceHeight, position.z);
    }

    private void MoveTo(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (_body != null)
        {
            _body.position = position;
            _body.rotation = rotation;
            if (!_body.isKinematic)
                _body.linearVelocity = Vector3.zero;
        }
        // The ZDO position is written too, so other clients and a teleport that follows see the
        // new place.
        Zdo?.SetPosition(position);
    }

    /// A portal takes the companion the short way. It stops being aboard first, and
    /// its saved position goes to the portal, so the vanilla teleport that follows
    /// takes it as well, instead of leaving it where it was standing.
    internal static void OnTeleport(Player player, Vector3 target, Quaternion rotation)
    {
        if (!Settings.TravelPortals || player == null)
            return;

        long id = player.GetPlayerID();
        int index = 0;
        // A copy is walked because Leave and MoveTo run inside the loop.
        foreach (CompanionTravel travel in s_all.ToArray())
        {
            if (travel == null || travel.Brain == null || travel.Brain.FriendId != id || travel._character.IsDead())
                continue;
            // Only companions of this player count, and only those following or riding within
            // PortalRange (30 m) of the player.
            if (!travel.Follows(player) && !travel.IsRiding)
                continue;
            if (Vector3.Distance(travel.transform.position, player.transform.position) > PortalRange)
                continue;

            if (travel.IsRiding)
                travel.Leave(player, false);
            else if (!travel.IsOwner)
                travel._nview.ClaimOwnership();

            // Companions fan out behind the portal exit, taking turns on either side. Index 0 is
            // at 180 degrees, 1 at 155, 2 at 205, 3 at 130 and 4 at 230.
            float side = 180f + (index % 2 == 0 ? 1f : -1f) * 25f * ((index + 1) / 2);
            // Each group of four is 0.5 m farther out: indices 0 to 3 are 1.5 m from the target
            // and 4 to 7 are 2 m.
            Vector3 offset = rotation * Quaternion.Euler(0f, side, 0f) * Vector3.forward *
                             (1.5f + 0.5f * (index / 4));
            travel.MoveTo(target + offset + Vector3.up * 0.2f, rotation);
            index++;
        }
    }

    internal string Diagnose()
    {
        // A one-line status text: riding or not, the seat, the spot count, the pose and which
        // client holds the companion.
        if (!IsRiding)
            return "not riding (pose on ships: " + (Pose ?? "none, it stands still") + ")";
        int seats = _ship != null ? SeatsOf(_ship).Count : 0;
        Vector3 seat = RideSeat;
        return $"riding {(_ship != null ? _ship.name : "a ship not loaded here")} " +
               $"at ({seat.x:0.0}, {seat.y:0.0}, {seat.z:0.0}) " +
               $"of {seats} spots, pose {Pose ?? "none"}, held {(IsOwner ? "here" : "by another player")}";
    }
}
