/*
 * Drives a grabbable, networked bell. The local player holding it swings it sideways, and
 * SwingDetector turns each fast crossing into a pulse. The master client, or single player,
 * accepts the pulse through BellPulseGate, picks a clip from a short rhythm phrase, sets the ring
 * end time and sends it to everyone. Each peer applies pulses through RingPulseLogic, where
 * PulseStateOrder drops stale or out-of-order state. The master also streams the same state
 * through OnPhotonSerializeView without sound. A change of master wipes all pulse state, so the
 * new master's sequence numbers start from 0.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace ZombieTransportation
{
    /// <summary>
    /// Awake still disables the bell if either required component is missing.
    /// </summary>
    [RequireComponent(typeof(PhysGrabObject), typeof(PhotonView))]
    public sealed class SoulBell : MonoBehaviour, IPunObservable
    {
        /// <summary>
        /// Lateral offset in the holder's local x that counts as being on a side. The bell must
        /// pass +threshold on one side and −threshold on the other to form a swing.
        /// </summary>
        [SerializeField, Min(0.02f)] private float swingThreshold = 0.10f;
        /// <summary>
        /// Crossings slower than this give no pulse. Strength reaches 1 at three times this speed.
        /// </summary>
        [SerializeField, Min(0.05f)] private float minimumSwingSpeed = 0.55f;
        /// <summary>
        /// Local swing cooldown. The master gate uses the same value with a 0.05 s floor.
        /// </summary>
        [SerializeField, Min(0.05f)] private float swingCooldown = 0.14f;
        [SerializeField, Min(0.1f)] private float ringDuration = 0.65f;
        [SerializeField, Min(1f)] private float hearingRange = 16f;
        [SerializeField] private AudioSource ringAudio;
        [SerializeField] private Transform bellVisual;
        [SerializeField] private AudioClip[] ringClips;
        [SerializeField] private AudioClip commandClip;
        private PhysGrabObject grab;
        private PhotonView view;
        private readonly SwingDetector swingDetector = new SwingDetector();
        private readonly BellPulseGate pulseGate = new BellPulseGate();
        private Quaternion visualRotation;
        /// <summary>
        /// Holder of the last authorized pulse on the master. The master sends it in the serialized
        /// stream, and clients overwrite it from that stream.
        /// </summary>
        private int activeHolderId;
        /// <summary>
        /// Local player currently swinging. A change resets the detector.
        /// </summary>
        private int localHolderId;
        /// <summary>
        /// End of the current ring in Clock time, so every peer compares it on the same timebase.
        /// </summary>
        private double ringUntil;
        /// <summary>
        /// Incremented by the master for each authorized pulse. Receivers keep the highest value
        /// they have seen.
        /// </summary>
        private int stateSequence;
        /// <summary>
        /// Last sequence that played audio, so a repeated sequence stays silent.
        /// </summary>
        private int lastAudioSequence;
        private float ringStrength;
        private int rhythmPattern = -1;
        /// <summary>
        /// Starting at the pattern length forces a new phrase on the first clip selection.
        /// </summary>
        private int rhythmStep = CleanPatterns.GetLength(1);
        private int rhythmA;
        private int rhythmB;
        private int rhythmC;
        private int lastCleanClipIndex = -1;
        /// <summary>
        /// A start value that RefreshAuthority does not produce, so the first refresh counts as a
        /// change and resets state.
        /// </summary>
        private int authorityActor = int.MinValue;
        private readonly PulseStateOrder stateOrder = new PulseStateOrder();
        private Vector3 soundPosition;
        /// <summary>
        /// Unscaled local time in single player and Photon server time in multiplayer, so ring
        /// times sent between peers stay comparable.
        /// </summary>
        private static double Clock => !GameManager.Multiplayer() ? Time.unscaledTimeAsDouble : PhotonNetwork.Time;
        private float ringTimer => Mathf.Max(0f, (float)(ringUntil - Clock));
        /// <summary>
        /// Also needs someone still grabbing, so ringing stops at once on release even when time
        /// remains.
        /// </summary>
        public bool IsRinging => ringTimer > 0f && grab && !grab.dead && grab.playerGrabbing.Count > 0;
        public Transform Holder { get; private set; }
        public Vector3 SoundPosition => soundPosition;
        public int PulseSequence { get; private set; }
        public float HearingRange => hearingRange;
        internal static readonly List<SoulBell> Active = new List<SoulBell>();
        /// <summary>
        /// Negative clip indices are markers: −1 plays commandClip, and −2 falls back to
        /// ringAudio.clip.
        /// </summary>
        private const int CommandClipIndex = -1;
        private const int FallbackClipIndex = -2;
        /// <summary>
        /// Each row is a three-note phrase. The values 0, 1 and 2 select rhythmA, rhythmB and
        /// rhythmC.
        /// </summary>
        private static readonly int[,] CleanPatterns = { { 0, 0, 1 }, { 0, 1, 0 }, { 0, 1, 1 }, { 0, 1, 2 } };
        /// <summary>
        /// The bag draws patterns 0 and 1 with probability 2/6 each, and patterns 2 and 3 with 1/6
        /// each.
        /// </summary>
        private static readonly int[] PatternBag = { 0, 0, 1, 1, 2, 3 };

        private void Awake()
        {
            grab = GetComponent<PhysGrabObject>(); view = GetComponent<PhotonView>();
            if (!grab || !view) { Debug.LogError("[Zombie Transportation] Bell requires grab and PhotonView components."); enabled = false; return; }
            soundPosition = transform.position;
            // Rest pose. The swing angle is multiplied on top of it each frame.
            if (bellVisual) visualRotation = bellVisual.localRotation;
        }

        private void OnEnable() { if (!Active.Contains(this)) Active.Add(this); }
        private void OnDisable()
        {
            Active.Remove(this); ZombieValuable.ForgetBell(this);
            // Clears holder, ring, gate, rhythm and detector state so a re-enabled bell starts
            // fresh.
            activeHolderId = localHolderId = 0; ringUntil = 0; ringStrength = 0; pulseGate.Clear(); ResetRhythm(); Holder = null; swingDetector.Reset(0f);
            if (ringAudio) ringAudio.Stop();
            if (bellVisual) bellVisual.localRotation = visualRotation;
        }
        private void Update()
        {
            // A floor on the frame time keeps the swing speed division finite.
            float deltaTime = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
            bool master = SemiFunc.IsMasterClientOrSingleplayer();
            RefreshAuthority();
            PhysGrabber localGrabber = FindLocalHolder();
            if (localGrabber && localGrabber.playerAvatar)
            {
                int localId = PlayerId(localGrabber.playerAvatar.GetComponent<PhotonView>());
                // Bell position in the holder avatar's local space. Its x is the sideways offset,
                // whichever way the player faces.
                float position = localGrabber.playerAvatar.transform.InverseTransformPoint(transform.position).x;
                // When the local holder changes, the detector restarts at the current position so
                // the jump is not read as a swing.
                if (localId != localHolderId) { localHolderId = localId; swingDetector.Reset(position); }
                if (swingDetector.TryPulse(position, deltaTime, Time.unscaledTimeAsDouble, swingThreshold, minimumSwingSpeed, swingCooldown, out float strength))
                {
                    // The master authorizes directly. A client asks the master and sends its own
                    // Clock time, which the gate checks for freshness.
                    if (master) AuthorizePulse(localId, strength, Clock);
                    else if (view && view.ViewID != 0) view.RPC(nameof(RequestSwing), RpcTarget.MasterClient, localId, strength, Clock);
                }
            }
            else localHolderId = 0;
            // With no one grabbing, the master clears the ring.
            if (master && (!grab || grab.dead || grab.playerGrabbing.Count == 0)) { activeHolderId = 0; ringUntil = 0; ringStrength = 0; }
            Holder = FindAnyHolder();
            if (ringTimer <= 0f) ringStrength = 0f;
            if (bellVisual)
            {
                // The bell rocks at 22 rad/s with an amplitude of 8° plus 16° times strength, so
                // strength 0.5 gives 16°. The modulo keeps the sine argument small as the clock
                // grows.
                float angle = IsRinging ? Mathf.Sin((float)(Clock * 22 % (Math.PI * 2))) * (8f + ringStrength * 16f) : 0f;
                bellVisual.localRotation = visualRotation * Quaternion.Euler(0f, 0f, angle);
            }
        }
        private void RefreshAuthority()
        {
            // The value is −1 in single player, 0 with no master, and otherwise the master's actor
            // number.
            int actor = GameManager.Multiplayer() ? (PhotonNetwork.MasterClient == null ? 0 : PhotonNetwork.MasterClient.ActorNumber) : -1;
            if (actor == authorityActor) return;
            authorityActor = actor;
            // Resetting the sequences and the PulseStateOrder lets clients accept the new master's
            // pulses, which count again from 1.
            activeHolderId = localHolderId = 0; ringUntil = 0; ringStrength = 0;
            PulseSequence = stateSequence = lastAudioSequence = 0;
            pulseGate.Clear(); stateOrder.Clear(); ResetRhythm();
        }
        private PhysGrabber FindLocalHolder()
        {
            foreach (PhysGrabber candidate in grab.playerGrabbing)
                if (candidate && candidate.isLocal && candidate.playerAvatar) return candidate;
            return null;
        }
        private Transform FindHolder(int holderId)
        {
            if (holderId == 0) return null;
            foreach (PhysGrabber candidate in grab.playerGrabbing)
                if (candidate && candidate.playerAvatar && PlayerId(candidate.playerAvatar.GetComponent<PhotonView>()) == holderId) return candidate.playerAvatar.transform;
            return null;
        }
        private bool IsHolderGrabbing(int holderId) => FindHolder(holderId) != null;
        private static int PlayerId(PhotonView playerView)
        {
            // Single player uses a constant ID of 1. In multiplayer a missing view gives 0, which
            // FindHolder treats as no holder.
            if (!GameManager.Multiplayer()) return 1;
            return playerView ? playerView.ViewID : 0;
        }
        private void AuthorizePulse(int holderId, float strength, double requestTime)
        {
            // Refreshing first means a pulse arriving after a master change uses the freshly reset
            // state.
            RefreshAuthority();
            if (!IsFinite(strength) || !grab || grab.dead) return;
            if (!IsHolderGrabbing(holderId)) return;
            double now = Clock;
            if (!pulseGate.TryAccept(holderId, requestTime, now, Mathf.Max(swingCooldown, 0.05f))) return;
            // A pulse that starts a new ring rather than extending one asks for the command clip.
            bool restart = ringTimer <= 0f;
            int clipIndex = SelectRingClip(restart);
            activeHolderId = holderId;
            // With the defaults, the ring lasts 0.65 + 0.15 = 0.8 s from now.
            ringUntil = now + ringDuration + Plugin.GuidanceGraceSeconds;
            ringStrength = Mathf.Clamp01(strength);
            // The RPC to All also reaches the master itself, which applies it through
            // RingPulseRPC. Single player applies it directly.
            if (GameManager.Multiplayer()) view.RPC(nameof(RingPulseRPC), RpcTarget.All, ringStrength, clipIndex, transform.position, ringUntil, ++stateSequence);
            else RingPulseLogic(ringStrength, clipIndex, transform.position, ringUntil, ++stateSequence, true, Clock);
        }
        [PunRPC] private void RequestSwing(int holderId, float strength, double requestTime, PhotonMessageInfo info)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || info.Sender == null) return;
            // The strength must lie in [0, 1], the same range that SwingDetector produces.
            if (holderId <= 0 || !IsFinite(strength) || strength < 0f || strength > 1f) return;
            foreach (PhysGrabber candidate in grab.playerGrabbing)
                if (candidate && candidate.playerAvatar && candidate.playerAvatar.GetComponent<PhotonView>() is PhotonView playerView && playerView.ViewID == holderId && playerView.Owner == info.Sender) { AuthorizePulse(holderId, strength, requestTime); return; }
        }
        [PunRPC]
        private void RingPulseRPC(float strength, int clipIndex, Vector3 position, double until, int sequence, PhotonMessageInfo info)
        {
            // In multiplayer, only pulses sent by the master client are applied.
            if (GameManager.Multiplayer() && (info.Sender == null || !info.Sender.IsMasterClient)) return;
            if (!IsFinite(strength)) return;
            RefreshAuthority();
            // The server send time becomes the ordering timestamp for PulseStateOrder.
            RingPulseLogic(strength, clipIndex, position, until, sequence, true, info.SentServerTime);
        }
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private int SelectRingClip(bool command)
        {
            // Using the command clip ends the current phrase, so the next clean note begins a new
            // one.
            if (command && commandClip) { rhythmStep = CleanPatterns.GetLength(1); return CommandClipIndex; }
            int clipCount = ringClips?.Length ?? 0;
            // With no ring clips, the fallback index makes ResolveRingClip use ringAudio.clip.
            if (clipCount == 0) return FallbackClipIndex;
            if (rhythmStep >= CleanPatterns.GetLength(1)) BeginRhythmPhrase(clipCount);
            // With pattern 2, {0, 1, 1}, three pulses play A, B, B, and the fourth starts a new
            // phrase.
            int note = CleanPatterns[rhythmPattern, rhythmStep++];
            int clipIndex = note == 0 ? rhythmA : note == 1 ? rhythmB : rhythmC;
            lastCleanClipIndex = clipIndex;
            return clipIndex;
        }
        private void BeginRhythmPhrase(int clipCount)
        {
            int pattern = PatternBag[UnityEngine.Random.Range(0, PatternBag.Length)];
            // A repeat of the last pattern triggers one more draw, from bag indices 1 through 5.
            if (PatternBag.Length > 1 && pattern == rhythmPattern) pattern = PatternBag[(UnityEngine.Random.Range(0, PatternBag.Length - 1) + 1) % PatternBag.Length];
            rhythmPattern = pattern;
            rhythmStep = 0;
            rhythmA = UnityEngine.Random.Range(0, clipCount);
            // Shifting A by 1 to count−1 positions, modulo count, moves it off the clip that
            // played last.
            if (clipCount > 1 && rhythmA == lastCleanClipIndex) rhythmA = (rhythmA + UnityEngine.Random.Range(1, clipCount)) % clipCount;
            // With one clip every note uses A. With two clips, C equals A.
            rhythmB = clipCount <= 1 ? rhythmA : RandomDifferent(clipCount, rhythmA);
            rhythmC = clipCount <= 2 ? rhythmA : RandomDifferent(clipCount, rhythmA, rhythmB);
        }
        private static int RandomDifferent(int count, int first, int second = -1)
        {
            // Counts the indices other than first and second. With count 4, first 1 and second 3
            // there are 2 choices, and offset 0 gives 0 while offset 1 gives 2.
            int possible = count - 1 - (second >= 0 && second != first ? 1 : 0);
            if (possible <= 0) return first;
            int offset = UnityEngine.Random.Range(0, possible);
            for (int i = 0; i < count; i++) { if (i == first || i == second) continue; if (offset-- == 0) return i; }
            return first;
        }
        private void ResetRhythm() { rhythmPattern = -1; rhythmStep = CleanPatterns.GetLength(1); lastCleanClipIndex = -1; }
        private AudioClip ResolveRingClip(int clipIndex)
        {
            // The clip is chosen in this order: the command clip, then a valid ring clip, then the
            // AudioSource's own clip.
            if (clipIndex == CommandClipIndex && commandClip) return commandClip;
            if (clipIndex >= 0 && ringClips != null && clipIndex < ringClips.Length && ringClips[clipIndex]) return ringClips[clipIndex];
            return ringAudio ? ringAudio.clip : null;
        }
        private void RingPulseLogic(float strength, int clipIndex, Vector3 position, double until, int sequence, bool playSound, double sentTime)
        {
            // Non-finite times or positions are dropped before any state changes.
            if (!NetworkRules.IsFinite(until) || !IsFinite(position.x) || !IsFinite(position.y) || !IsFinite(position.z)) return;
            if (!stateOrder.TryApply(sequence, sentTime)) return;
            // Computed before PulseSequence changes, so audio plays once per new sequence.
            bool newerAudio = sequence > lastAudioSequence;
            soundPosition = position; PulseSequence = sequence; stateSequence = Math.Max(stateSequence, sequence); ringUntil = until;
            ringStrength = Mathf.Clamp01(strength);
            AudioClip clip = ResolveRingClip(clipIndex);
            // Serialization passes playSound false, so only RPCs play sound, and only while the
            // ring has not yet expired.
            if (playSound && newerAudio && until > Clock && ringAudio && clip)
            {
                lastAudioSequence = sequence;
                // Strength maps pitch from 0.98 to 1.02 and volume from 0.72 to 1. At 0.5 that
                // gives pitch 1.00 and volume 0.86, and the command clip gets ×1.05 volume.
                ringAudio.loop = false; ringAudio.pitch = Mathf.Lerp(0.98f, 1.02f, ringStrength);
                float volume = Mathf.Lerp(0.72f, 1f, ringStrength);
                if (clipIndex == CommandClipIndex) volume *= 1.05f;
                ringAudio.PlayOneShot(clip, volume);
            }
        }

        /// <summary>
        /// Non-null only when the instantiation data is exactly two strings and the first one
        /// matches the marker.
        /// </summary>
        internal string CompanionKey => view && view.InstantiationData is object[] data && data.Length == 2 && data[0] is string marker && marker == "ZT.Pair.v1" && data[1] is string key ? key : null;

        private Transform FindAnyHolder()
        {
            foreach (PhysGrabber candidate in grab.playerGrabbing)
                if (candidate && candidate.playerAvatar) return candidate.playerAvatar.transform;
            return null;
        }
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            // The writer and the reader must keep the same order: holder, until, position,
            // sequence, strength.
            if (stream.IsWriting) { RefreshAuthority(); stream.SendNext(activeHolderId); stream.SendNext(ringUntil); stream.SendNext(soundPosition); stream.SendNext(PulseSequence); stream.SendNext(ringStrength); }
            else
            {
                // All five values are read before the sender check, so the stream stays aligned
                // even when the update is ignored.
                int holder = (int)stream.ReceiveNext(); double until = (double)stream.ReceiveNext(); Vector3 position = (Vector3)stream.ReceiveNext(); int sequence = (int)stream.ReceiveNext(); float strength = (float)stream.ReceiveNext();
                if (info.Sender == null || !info.Sender.IsMasterClient || !IsFinite(strength)) return;
                RefreshAuthority();
                // The fallback index and playSound false let the stream sync state without ever
                // playing audio.
                activeHolderId = holder; RingPulseLogic(strength, FallbackClipIndex, position, until, sequence, false, info.SentServerTime);
            }
        }
    }

    /// <summary>
    /// A lease held by one nonzero holder for 0.45 s. Another holder can take it only after it
    /// expires, while the same holder renews it freely.
    /// </summary>
    public sealed class RingLease
    {
        private double expires;
        private int holder;

        public void Renew(int holderId, double now)
        {
            if (holderId != 0 && (holder == 0 || holder == holderId || now >= expires)) { holder = holderId; expires = now + 0.45; }
        }

        public void Release(int holderId) { if (holder == holderId) Clear(); }
        public void Clear() { holder = 0; expires = 0; }
        public bool IsActive(int holderId, double now) => holderId != 0 && holder == holderId && now < expires;
    }

    public sealed class SwingDetector
    {
        private bool initialized;
        private float previousPosition;
        private int side;
        private double lastPulse;

        public void Reset(float lateralPosition)
        {
            // Clearing the side means the first side reached after a reset is only recorded. An
            // infinite past pulse time means the cooldown never blocks the first swing.
            initialized = true; previousPosition = lateralPosition; side = 0; lastPulse = double.NegativeInfinity;
        }

        public bool TryPulse(float lateralPosition, float deltaTime, double now, float threshold,
            float minimumSpeed, float cooldown, out float strength)
        {
            strength = 0f;
            if (!initialized) { Reset(lateralPosition); return false; }
            float speed = (lateralPosition - previousPosition) / Math.Max(deltaTime, 0.0001f);
            previousPosition = lateralPosition;
            // The side is +1 or −1 beyond the threshold and 0 inside the dead zone. The dead zone
            // returns early, so side keeps the last side reached.
            int currentSide = lateralPosition >= threshold ? 1 : lateralPosition <= -threshold ? -1 : 0;
            if (currentSide == 0 || currentSide == side) return false;
            bool crossedThroughCenter = side != 0 && currentSide != side;
            side = currentSide;
            // Speed is measured between this frame and the previous one, at the moment the bell
            // reaches the new side.
            if (!crossedThroughCenter || Math.Abs(speed) < minimumSpeed || now - lastPulse < cooldown) return false;
            lastPulse = now;
            // With a minimum of 0.55 and a speed of 1.1, strength is (1.1 − 0.55) / 1.1 = 0.5.
            strength = (float)Math.Max(0, Math.Min(1, (Math.Abs(speed) - minimumSpeed) / Math.Max(minimumSpeed * 2f, 0.01f)));
            return true;
        }
    }

    public static class HopPose
    {
        /// <summary>
        /// The phase wraps to [0, 1). The first 20% stays on the ground, and the rest is a
        /// half-sine arc that peaks at 0.6. At that peak the waist is 9 × 0.5 − 12 = −7.5.
        /// </summary>
        public static float Height(float phase) { phase -= (float)Math.Floor(phase); return phase < 0.2f ? 0f : (float)Math.Sin((phase - 0.2f) / 0.8f * Math.PI); }
        public static float Waist(float phase) { phase -= (float)Math.Floor(phase); return phase < 0.2f ? phase / 0.2f * 9f : 9f * (1f - (phase - 0.2f) / 0.8f) - Height(phase) * 12f; }
    }
    public static class NetworkRules
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        /// <summary>
        /// A send time counts as fresh when it is at most 0.1 s in the future and at most 0.75 s
        /// old.
        /// </summary>
        public static bool IsFresh(double sent, double now) => IsFinite(sent) && IsFinite(now) && sent <= now + 0.1 && now - sent <= 0.75;
    }
    public sealed class BellPulseGate
    {
        /// <summary>
        /// Latest accepted send time per holder. The single next-pulse time is shared by all
        /// holders.
        /// </summary>
        private readonly Dictionary<int,double> lastRequests = new Dictionary<int,double>();
        private double nextPulse;
        public void Clear() { lastRequests.Clear(); nextPulse = 0; }
        public bool TryAccept(int holderId, double sent, double now, double cooldown)
        {
            if (holderId <= 0 || !NetworkRules.IsFresh(sent, now) || !NetworkRules.IsFinite(cooldown) || cooldown < 0) return false;
            if (lastRequests.TryGetValue(holderId, out double previous) && sent <= previous) return false;
            // The time is recorded even when the cooldown then rejects the request, so a retry
            // must carry a later time.
            lastRequests[holderId] = sent;
            if (now < nextPulse) return false;
            nextPulse = now + cooldown; return true;
        }
    }
    public sealed class PulseStateOrder
    {
        private int sequence;
        private double timestamp = double.NegativeInfinity;
        public void Clear() { sequence = 0; timestamp = double.NegativeInfinity; }
        public bool TryApply(int nextSequence, double sentTime)
        {
            // An equal sequence passes only with an equal or later timestamp. After Clear,
            // sequence 0 is accepted.
            if (!NetworkRules.IsFinite(sentTime) || nextSequence < sequence || nextSequence < 0 || (nextSequence == sequence && sentTime < timestamp)) return false;
            sequence = nextSequence; timestamp = sentTime; return true;
        }
    }
}
