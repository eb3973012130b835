/*
 * Drives a grabbable zombie valuable that, on the host or in single player, picks the nearest
 * ringing SoulBell within range, lines up behind other zombies answering the same bell and walks
 * there along a NavMesh path, while every client animates a hop from the motion it observes.
 * Zombies share a static Active list and a per-bell queue that is rebuilt and re-sorted by
 * distance to the sound whenever the bell's pulse sequence changes. Each zombie follows the
 * nearest valid member ahead of it rather than the bell itself. A new pulse first makes every
 * zombie stop and turn toward its goal, in line order, before walking resumes. Each zombie also
 * spawns one companion bell after level generation, using room custom properties under a
 * per-object pair key to reserve, record and later clear that spawn across host changes.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;

namespace ZombieTransportation
{
    [RequireComponent(typeof(PhysGrabObject), typeof(Rigidbody))]
    public sealed class ZombieValuable : MonoBehaviour, IPunInstantiateMagicCallback
    {
        // Generic netcode hook for prefabs with one dedicated PhotonView.
        public void OnPhotonInstantiate(PhotonMessageInfo info)
        {
            // Every client builds the same identity key from the view ID, so a later host can find
            // the pair key stored under it.
            identityKey = "ZT.Identity.v1." + info.photonView.ViewID;
            // Only the host that created the object mints a pair key; other clients keep
            // companionKey null until EnsurePairedBell reads it from the room.
            if (!PhotonNetwork.IsMasterClient || info.Sender != PhotonNetwork.LocalPlayer || PhotonNetwork.CurrentRoom == null)
                return;

            // A fresh GUID keeps pair keys unique even when a PhotonView ID is reused later.
            companionKey = "ZT.Pair.v1." + System.Guid.NewGuid().ToString("N");
            PhotonNetwork.CurrentRoom.SetCustomProperties(
                new Hashtable { { identityKey, companionKey } });
        }

        /// <summary>
        /// Drops the bell's shared queue; a zombie still targeting that bell gets a new queue
        /// rebuilt on its next GetQueue call.
        /// </summary>
        internal static void ForgetBell(SoulBell bell)
        {
            Queues.Remove(bell);
        }

        private void OnDestroy()
        {
            // Only the host that created the pair should clear its reservation.
            if (!GameManager.Multiplayer() || !PhotonNetwork.IsMasterClient ||
                PhotonNetwork.CurrentRoom == null || companionKey == null)
                return;

            // Writing null to a room property removes that key, dropping the reservation or
            // recorded companion view ID.
            var properties = new Hashtable { { companionKey, null } };
            // Clear this object's identity only if it still points at our pair;
            // a replacement identity may already reuse the same PhotonView ID.
            if (identityKey != null &&
                PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(identityKey, out object value) &&
                value as string == companionKey)
                properties[identityKey] = null;
            PhotonNetwork.CurrentRoom.SetCustomProperties(properties);
        }

        /// <summary>
        /// Walking speed in units per second; each physics step moves at most followSpeed times
        /// fixedDeltaTime.
        /// </summary>
        [SerializeField][Min(0.1f)] private float followSpeed = 1.6f;
        /// <summary>
        /// Bells farther than this are neither chosen nor kept; comparisons use squared distances.
        /// </summary>
        [SerializeField][Min(0.5f)] private float hearingRange = 16f;
        /// <summary>
        /// How close the head of the line gets to the bell's sound; followers use QueueSpacing
        /// instead.
        /// </summary>
        [SerializeField][Min(0.5f)] private float stopDistance = 1.7f;

        /// <summary>
        /// Seconds per hop cycle; the shared clock divided by this gives the hop phase.
        /// </summary>
        [SerializeField][Min(0.1f)] private float hopDuration = 0.62f;
        [SerializeField][Range(0f, 0.3f)] private float hopHeight = 0.12f;
        [SerializeField] private Transform visualRoot;
        /// <summary>
        /// Receives the per-object scale variation; falls back to visualRoot in Awake.
        /// </summary>
        [SerializeField] private Transform sizeRoot;
        [SerializeField] private Transform waist;
        [SerializeField] private Transform talisman;
        /// <summary>
        /// Companion bell prefab; in multiplayer it is loaded by name from the Valuables resource
        /// path.
        /// </summary>
        [SerializeField] private GameObject pairedBell;

        /// <summary>
        /// Every enabled zombie; queue rebuilds scan this list.
        /// </summary>
        private static readonly List<ZombieValuable> Active = new List<ZombieValuable>();
        // A stable per-bell queue separates zombies that follow the same bell.
        private static readonly Dictionary<SoulBell, QueueState> Queues =
            new Dictionary<SoulBell, QueueState>();
        /// <summary>
        /// sequence is the bell pulse the member list was built for; members are kept
        /// nearest-to-sound first.
        /// </summary>
        private sealed class QueueState
        {
            internal int sequence;
            internal readonly List<ZombieValuable> members = new List<ZombieValuable>();
        }
        private const float ResponseTurnSpeed = 360f;
        /// <summary>
        /// A pulse counts as answered once facing is within this many degrees.
        /// </summary>
        private const float ResponseReadyAngle = 8f;
        /// <summary>
        /// Distance a follower keeps from the zombie ahead of it.
        /// </summary>
        private const float QueueSpacing = 1.25f;

        /// <summary>
        /// Names the room property holding the companion's reservation or view ID.
        /// </summary>
        private string companionKey;
        private string identityKey;
        private bool pairedSpawned;
        /// <summary>
        /// Spawn tries are capped at three; nextPairAttempt is the unscaled time before which no
        /// try is made.
        /// </summary>
        private int pairAttempts;
        private double nextPairAttempt;
        private bool pairWarningLogged;
        /// <summary>
        /// Set by a new pulse and cleared once the zombie faces its destination; walking waits
        /// while it is set.
        /// </summary>
        private bool respondingToBell;

        private PhysGrabObject grab;
        private Rigidbody body;
        private PhotonView view;
        private SoulBell target;
        private NavMeshPath path;
        /// <summary>
        /// Current path corners, with corner indexing the next one to reach; null means no route
        /// this step.
        /// </summary>
        private Vector3[] corners;
        private int corner;
        private float nextPath;
        private Vector3 visualOrigin;
        private Vector3 sizeOriginScale;
        private Quaternion waistOrigin;
        private Quaternion talismanOrigin;
        private Vector3 previousPosition;
        /// <summary>
        /// phase is the hop cycle position in [0,1); blend fades the hop pose between 0 and 1.
        /// </summary>
        private float phase;
        private float blend;
        private bool variationApplied;
        private int observedPulseSequence;
        /// <summary>
        /// Starting at int.MinValue makes the first comparison in FixedUpdate differ from 0 or a
        /// queue ID, so the first step with a target counts as a new pulse.
        /// </summary>
        private int predecessorId = int.MinValue;
        private float responseDelay;

        private void Awake()
        {
            grab = GetComponent<PhysGrabObject>();
            body = GetComponent<Rigidbody>();
            view = GetComponent<PhotonView>();
            path = new NavMeshPath();
            // Without these the zombie can neither move nor read grab state, so the component
            // switches itself off.
            if (!grab || !body)
            {
                Debug.LogError("[Zombie Transportation] Zombie requires grab and Rigidbody components.");
                enabled = false;
                return;
            }

            // Rest values are captured once so animation and scale variation apply relative to
            // them and OnDisable can restore them.
            if (visualRoot)
                visualOrigin = visualRoot.localPosition;
            if (!sizeRoot)
                sizeRoot = visualRoot;
            if (sizeRoot)
                sizeOriginScale = sizeRoot.localScale;
            if (waist)
                waistOrigin = waist.localRotation;
            if (talisman)
                talismanOrigin = talisman.localRotation;
            // Seeds LateUpdate's motion measurement so the first frame sees no jump.
            previousPosition = transform.position;
        }

        private void OnEnable()
        {
            // Keeps a re-enabled zombie from appearing twice in queue rebuilds.
            if (!Active.Contains(this))
                Active.Add(this);
        }

        private void FixedUpdate()
        {
            // Movement is simulated only on the host or in single player, and the route is dropped
            // whenever the object is unspawned, dead or held.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !grab.spawned || grab.dead || grab.grabbed)
            {
                ClearRoute();
                return;
            }

            // Companion spawning runs before targeting, so it proceeds even when no bell is
            // ringing.
            EnsurePairedBell();

            // Losing the target resets all pulse bookkeeping so the next bell starts as a fresh
            // pulse.
            if (!Valid(target))
            {
                target = null;
                observedPulseSequence = 0;
                predecessorId = int.MinValue;
                respondingToBell = false;
                responseDelay = 0f;
                target = ChooseBell();
                corners = null;
                nextPath = 0f;
            }

            if (!target)
            {
                ClearRoute();
                return;
            }

            // GetQueue may rebuild and reorder the list, so the predecessor is looked up
            // afterwards.
            QueueState queue = GetQueue(target);
            ZombieValuable predecessor = FindPredecessor(queue);
            int expectedPredecessor = predecessor ? predecessor.QueueId() : 0;
            // A pulse counts as new on first sight, when the bell's pulse sequence changes or when
            // the zombie ahead changes.
            bool newPulse = observedPulseSequence != queue.sequence ||
                            expectedPredecessor != predecessorId;
            observedPulseSequence = queue.sequence;
            predecessorId = expectedPredecessor;
            // A new pulse restarts the answer: a short wait of 0.06 s, about three steps at a 0.02
            // s fixed step, then stop and face.
            if (newPulse)
            {
                respondingToBell = true;
                responseDelay = 0.06f;
                corners = null;
            }
            if (responseDelay > 0f)
            {
                responseDelay -= Time.fixedDeltaTime;
                return;
            }

            Vector3 soundPosition = target.SoundPosition;
            // Followers aim at the body of the zombie ahead rather than at the sound, forming a
            // line.
            Vector3 destination = predecessor
                ? predecessor.body.position
                : soundPosition;

            if (respondingToBell)
            {
                // Waiting for the zombie ahead to finish turning makes a pulse ripple down the
                // line in order.
                if (predecessor && predecessor.respondingToBell)
                {
                    corners = null;
                    return;
                }

                // Answering a pulse means stopping where heard and facing it.
                if (!StandAndFace(destination))
                {
                    corners = null;
                    return;
                }
                respondingToBell = false;
            }

            // Example: a follower 1.2 units from the zombie ahead stays put because 1.2 is within
            // 1.25.
            float stopRange = predecessor ? QueueSpacing : stopDistance;
            if (Vector3.Distance(body.position, destination) <= stopRange)
            {
                corners = null;
                return;
            }

            // Paths are recomputed at most every 0.3 s; both ends must snap to the NavMesh within
            // 1.5 units and only complete paths are kept, otherwise the zombie stands still until
            // the next try.
            if (Time.time >= nextPath)
            {
                nextPath = Time.time + 0.3f;
                corners = null;
                if (NavMesh.SamplePosition(body.position, out NavMeshHit start, 1.5f, NavMesh.AllAreas) &&
                    NavMesh.SamplePosition(destination, out NavMeshHit end, 1.5f, NavMesh.AllAreas) &&
                    NavMesh.CalculatePath(start.position, end.position, NavMesh.AllAreas, path) &&
                    path.status == NavMeshPathStatus.PathComplete)
                {
                    corners = path.corners;
                    // Corner 0 is the start point itself, so following begins at corner 1.
                    corner = 1;
                }
            }

            // Corners nearer than 0.2 are skipped, but never the last one, so the zombie keeps
            // heading for the final point.
            while (corners != null && corner < corners.Length - 1 &&
                   Vector3.Distance(body.position, corners[corner]) < 0.2f)
                corner++;

            if (corners == null || corner >= corners.Length)
                return;

            // Example: with followSpeed 1.6 and a 0.02 s step, the body moves at most 0.032 units
            // per step.
            Vector3 next = Vector3.MoveTowards(
                body.position, corners[corner], followSpeed * Time.fixedDeltaTime);
            // Only the horizontal step sets facing, so slopes do not tilt the zombie.
            Vector3 step = next - body.position;
            step.y = 0f;

            // While walking, keep the item kinematic and indestructible briefly.
            grab.OverrideKinematic(0.1f);
            grab.OverrideIndestructible(0.15f);
            body.MovePosition(next);
            // The threshold avoids LookRotation on a near-zero vector; turning is capped at 300
            // degrees per second.
            if (step.sqrMagnitude > 0.00001f)
                body.MoveRotation(Quaternion.RotateTowards(
                    body.rotation, Quaternion.LookRotation(step), 300f * Time.fixedDeltaTime));
        }

        /// <summary>
        /// The angle is measured before this step's turn. Example: 30 degrees off, turning 7.2
        /// degrees per 0.02 s step, it reads 30, 22.8, 15.6 and 8.4, and reports ready on the fifth
        /// step at 1.2.
        /// </summary>
        private bool StandAndFace(Vector3 destination)
        {
            Vector3 direction = destination - body.position;
            direction.y = 0f;
            // A destination straight above or below counts as already faced.
            if (direction.sqrMagnitude <= 0.00001f)
                return true;

            Quaternion facing = Quaternion.LookRotation(direction, Vector3.up);
            float angle = Quaternion.Angle(body.rotation, facing);
            // Turning on the spot uses the same overrides as walking.
            grab.OverrideKinematic(0.1f);
            grab.OverrideIndestructible(0.15f);
            body.MoveRotation(
                Quaternion.RotateTowards(
                    body.rotation, facing, ResponseTurnSpeed * Time.fixedDeltaTime));
            return angle <= ResponseReadyAngle;
        }

        private QueueState GetQueue(SoulBell bell)
        {
            // The first zombie to hear a bell creates its queue; the others reuse that state.
            if (!Queues.TryGetValue(bell, out QueueState state))
            {
                state = new QueueState();
                Queues.Add(bell, state);
            }

            // New or changed pulse: recount current listeners.
            if (state.sequence != bell.PulseSequence || !state.members.Contains(this))
                RebuildQueue(state, bell);
            return state;
        }

        /// <summary>
        /// One zombie's rebuild serves all listeners, because the others then see a matching
        /// sequence and, if listed, skip rebuilding.
        /// </summary>
        private static void RebuildQueue(QueueState state, SoulBell bell)
        {
            state.sequence = bell.PulseSequence;
            state.members.Clear();
            foreach (ZombieValuable zombie in Active)
            {
                // Membership follows each zombie's own choice, so one keeping a different valid
                // bell is left out.
                if (zombie && zombie.WouldChoose(bell))
                    state.members.Add(zombie);
            }

            Vector3 sound = bell.SoundPosition;
            // Equal distances fall back to QueueId so the order does not depend on the order of
            // the Active list.
            state.members.Sort((left, right) =>
            {
                int distance = (left.body.position - sound).sqrMagnitude
                               .CompareTo(
                                   (right.body.position - sound).sqrMagnitude);
                return distance == 0 ? left.QueueId().CompareTo(right.QueueId()) : distance;
            });
        }

        private ZombieValuable FindPredecessor(QueueState state)
        {
            // Walks back from this zombie's slot, skipping members destroyed, grabbed or now
            // choosing another bell; if this zombie is absent, IndexOf returns -1 and the loop
            // never runs.
            for (int index = state.members.IndexOf(this) - 1; index >= 0; index--)
            {
                ZombieValuable zombie = state.members[index];
                if (zombie && zombie.WouldChoose(target))
                    return zombie;
            }
            return null;
        }

        private bool WouldChoose(SoulBell bell)
        {
            // Because ChooseBell keeps a valid target, a zombie already following a bell stays
            // with it even when another is nearer.
            return grab && grab.spawned && !grab.dead && !grab.grabbed &&
                   ChooseBell() == bell;
        }

        private SoulBell ChooseBell()
        {
            // Preserve the chosen bell while it remains valid.
            if (Valid(target))
                return target;

            SoulBell nearest = null;
            // Starting from the squared hearing range means only bells inside range can win.
            float nearestDistance = hearingRange * hearingRange;
            int nearestId = int.MaxValue;
            foreach (SoulBell bell in SoulBell.Active)
            {
                if (!Valid(bell))
                    continue;
                float distance = (bell.SoundPosition - body.position).sqrMagnitude;
                PhotonView bellView = bell.GetComponent<PhotonView>();
                // Bells without a network ID use the Unity instance ID for tie-breaks.
                int bellId = bellView && bellView.ViewID != 0
                    ? bellView.ViewID
                    : bell.GetInstanceID();
                // Distances within 0.0001 count as equal and the lower ID wins, so near-ties do
                // not depend on the order of SoulBell.Active.
                if (distance < nearestDistance ||
                    Mathf.Abs(distance - nearestDistance) < 0.0001f && bellId < nearestId)
                {
                    nearest = bell;
                    nearestDistance = distance;
                    nearestId = bellId;
                }
            }
            return nearest;
        }

        private int QueueId()
        {
            return view && view.ViewID != 0
                ? view.ViewID
                : GetInstanceID();
        }

        private void ApplyBodyVariation()
        {
            // Applied once; in multiplayer it waits for a view ID so every client computes the
            // same scale.
            if (variationApplied || !sizeRoot)
                return;

            int stableId;
            if (GameManager.Multiplayer())
            {
                if (!view || view.ViewID == 0)
                    return;
                stableId = view.ViewID;
            }
            else
            {
                stableId = Mathf.Abs(GetInstanceID());
            }

            // A bounded, deterministic per-object scale (0.93-1.08) on a
            // neutral parent. No material or child mutation.
            float u = Mathf.Repeat(Mathf.Sin(stableId * 12.9898f) * 43758.5453f, 1f);
            // u is a fraction in [0,1) derived from the ID; height and width move oppositely, e.g.
            // u = 0 gives height 0.93 with width 1.06, and u near 1 gives about 1.08 with 0.92.
            float height = Mathf.Lerp(0.93f, 1.08f, u);
            float width = Mathf.Lerp(1.06f, 0.92f, u);
            sizeRoot.localScale = Vector3.Scale(
                sizeOriginScale, new Vector3(width, height, width));
            variationApplied = true;
        }

        private void EnsurePairedBell()
        {
            // Runs each host step until a companion is known, and only after level generation has
            // finished.
            if (pairedSpawned || !pairedBell || !LevelGenerator.Instance ||
                !LevelGenerator.Instance.Generated)
                return;

            double now = Time.unscaledTimeAsDouble;
            if (now < nextPairAttempt || pairAttempts >= 3)
                return;

            bool multiplayer = GameManager.Multiplayer();
            string key = null;
            Room room = PhotonNetwork.CurrentRoom;
            if (multiplayer)
            {
                // In multiplayer only the current host with a valid view ID spawns.
                if (!view || view.ViewID == 0 || room == null || !PhotonNetwork.IsMasterClient)
                    return;

                // Fall back to the room's stored pair key for this identity.
                if (string.IsNullOrEmpty(companionKey) &&
                    identityKey != null &&
                    room.CustomProperties.TryGetValue(identityKey, out object assignedKey))
                    companionKey = assignedKey as string;
                if (string.IsNullOrEmpty(companionKey))
                    return;
                key = companionKey;

                // A live bell already carrying this key means the companion exists; its view ID is
                // recorded as a positive value.
                foreach (SoulBell bell in SoulBell.Active)
                {
                    if (!bell || bell.CompanionKey != key)
                        continue;
                    pairedSpawned = true;
                    room.SetCustomProperties(new Hashtable { { key, bell.GetComponent<PhotonView>().ViewID } });
                    return;
                }

                // Stored values: a positive int is the companion's view ID, a negative int is a
                // reservation by the actor with that number, and no entry means nothing is
                // reserved.
                if (room.CustomProperties.TryGetValue(key, out object reserved) && reserved is int existingId &&
                    existingId != 0)
                {
                    if (existingId > 0)
                    {
                        pairedSpawned = true;
                        return;
                    }
                    // Another actor's reservation, such as a previous host's, may have spawned an
                    // unseen bell, so this host never spawns over it and returns without using an
                    // attempt.
                    if (existingId != -PhotonNetwork.LocalPlayer.ActorNumber)
                    {
                        if (!pairWarningLogged)
                        {
                            pairWarningLogged = true;
                            Debug.LogWarning(
                                "[Zombie Transportation] Unresolved companion reservation after host change; duplicate spawn prevented for " +
                                view.ViewID);
                        }
                        return;
                    }
                }
                // Reserving as the negated actor number, e.g. -2 for actor 2, lets a later host
                // tell an unfinished spawn from a finished one; a refused write retries after a
                // second without using an attempt.
                if (!room.SetCustomProperties(
                    new Hashtable { { key, -PhotonNetwork.LocalPlayer.ActorNumber } }))
                {
                    nextPairAttempt = now + 1.0d;
                    return;
                }
            }

            pairAttempts++;
            nextPairAttempt = now + 1.0d;

            // Try the preferred side; snap the new sibling to ground below it
            // if there is any.
            Vector3 position = body.position + transform.right * 0.85f + Vector3.up * 0.3f;
            if (Physics.Raycast(position, Vector3.down, out RaycastHit hit, 2f, LayerMask.GetMask("Default")))
                position = hit.point + Vector3.up * 0.25f;

            GameObject created;
            try
            {
                // In multiplayer the pair key is passed as instantiation data; single player makes
                // a local copy with no key.
                created = multiplayer
                    ? PhotonNetwork.InstantiateRoomObject(
                        "Valuables/" + pairedBell.name, position, Quaternion.identity,
                        0, new object[] { "ZT.Pair.v1", key })
                    : Instantiate(pairedBell, position, Quaternion.identity);
            }
            catch (System.Exception exception)
            {
                // The spawn may still have happened; stop automatic retries.
                pairAttempts = 3;
                Debug.LogError("[Zombie Transportation] Companion spawn outcome uncertain; automatic retry stopped. " + exception);
                return;
            }
            // A null result still uses an attempt, so tries continue a second apart until three
            // are spent.
            if (!created)
            {
                Debug.LogWarning("[Zombie Transportation] Companion spawn returned null (attempt " + pairAttempts + "/3).");
                return;
            }
            pairedSpawned = true;
            // The positive view ID replaces this host's reservation, marking the spawn complete
            // for any later host.
            if (multiplayer)
                room.SetCustomProperties(new Hashtable { { key, created.GetComponent<PhotonView>().ViewID } });
        }

        /// <summary>
        /// The distance check drops a target once the bell or the zombie leaves hearing range.
        /// </summary>
        private bool Valid(SoulBell bell)
        {
            return bell && bell.isActiveAndEnabled && bell.IsRinging &&
                   (bell.SoundPosition - body.position).sqrMagnitude <= hearingRange * hearingRange;
        }

        /// <summary>
        /// Also resets pulse bookkeeping so reacquiring a bell counts as a new pulse.
        /// </summary>
        private void ClearRoute()
        {
            target = null;
            corners = null;
            respondingToBell = false;
            observedPulseSequence = 0;
            predecessorId = int.MinValue;
            responseDelay = 0f;
        }

        /// <summary>
        /// Runs on every client, so the hop follows each client's observed motion.
        /// </summary>
        private void LateUpdate()
        {
            ApplyBodyVariation();
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 movement = transform.position - previousPosition;
            previousPosition = transform.position;
            movement.y = 0f;
            // Moving means horizontal speed above 0.12 units per second with a per-frame
            // displacement under 1 unit, so teleports do not start a hop.
            bool moving = !grab.grabbed && !grab.dead && movement.magnitude / dt > 0.12f && movement.magnitude < 1f;

            if (moving)
            {
                // Every client derives the same hop phase from the room clock.
                double timelineTime = GameManager.Multiplayer()
                    ? PhotonNetwork.Time
                    : Time.timeAsDouble;
                // Example: with hopDuration 0.62 and a clock of 10.0 s, 10 / 0.62 = 16.13, so
                // phase is 0.13 on every client reading that time.
                phase = (float)(timelineTime / Mathf.Max(hopDuration, 0.01f) % 1d);
            }
            else if (blend > 0.01f)
            {
                // Local easing is only for that damped-to-zero transition.
                phase = Mathf.Repeat(phase + dt / hopDuration, 1f);
            }

            // blend changes by 5 per second, so a full fade between still and hopping takes 0.2 s.
            blend = Mathf.MoveTowards(blend, moving ? 1f : 0f, dt * 5f);
            if (visualRoot)
                visualRoot.localPosition = visualOrigin + Vector3.up * (HopPose.Height(phase) * hopHeight * blend);
            if (waist)
                waist.localRotation = waistOrigin * Quaternion.Euler(HopPose.Waist(phase) * blend, 0f, 0f);
            if (talisman)
                talisman.localRotation = talismanOrigin * Quaternion.Euler(Mathf.Sin(phase * Mathf.PI * 2f) * 12f * blend, 0f, 0f);
        }

        private void OnDisable()
        {
            Active.Remove(this);
            // With no zombies left the queue table is emptied, dropping entries for bells no
            // longer followed.
            if (Active.Count == 0)
                Queues.Clear();
            ClearRoute();
            blend = phase = 0f;
            if (visualRoot) visualRoot.localPosition = visualOrigin;
            if (waist) waist.localRotation = waistOrigin;
            if (talisman) talisman.localRotation = talismanOrigin;
        }
    }
}
