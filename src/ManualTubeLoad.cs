/*
 * Lets a shell be loaded into a tube magazine only by sliding it by hand along a straight rail
 * from one marker point to another, replacing the game's own drop-in and trigger-based loading.
 * Awake finds the parent firearm and magazine, then turns off the native carrier animation,
 * reload-well colliders and reload trigger, so this component's Update is the only way rounds go
 * in. Each frame Update scans the free hands, engages a nearby matching shell, pins it to the rail
 * while the hand pushes, and adds it to the magazine near the end of travel. The same pass also
 * swings the carrier and the loading gate flap from whatever state it finds.
 */
using BepInEx;
using FistVR;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ManualTubeLoad : FVRInteractiveObject
{
    [Tooltip("Enable diagnostic logs in the Unity console.")]
    public bool debug = false;

    [Tooltip("Point 1 (BLUE in Scene): The rear gate entrance where shell sliding begins.")]
    public Transform CarrierComparePoint1;
    [Tooltip("Point 2 (GREEN in Scene): The forward point where the shell counts in and seats.")]
    public Transform CarrierComparePoint2;
    [Tooltip("The visual carrier/elevator transform on the shotgun.")]
    public Transform Carrier;
    [Tooltip("The rotational axis of the carrier.")]
    public Axis CarrierAxis = Axis.X;
    [Tooltip("The down/closed (x) and up/open (y) angles for the carrier.")]
    public Vector2 CarrierRots = new Vector2(0f, 30f);
    [Tooltip("Distance from Point 1 or the carrier where the lifter opens.")]
    public float CarrierDetectDistance = 0.12f;
    [Tooltip("Speed in degrees per second at which the carrier rotates.")]
    public float CarrierSpeed = 450f;

    [Tooltip("Optional visual loading gate flap (for lever actions).")]
    public Transform LoadingGateObject;
    [Tooltip("The rotational axis of the loading gate flap.")]
    public Axis LoadingGateAxis = Axis.Y;
    [Tooltip("The closed (x) and open (y) angles for the loading gate flap.")]
    public Vector2 LoadingGateRotRange = new Vector2(0f, -30f);

    public AudioEvent AudEvent_ShellInStart;
    public AudioEvent AudEvent_ShellIn;

    private FVRFireArm m_parentGun;
    private TubeFedShotgun m_parentShotgun;
    private FVRFireArmMagazine m_magazine;
    private FVRFireArmRound m_loadingRound;
    private FVRViveHand m_loadingHand;

    /// <summary>
    /// Current and target carrier angles in degrees; Update moves the current one toward the target
    /// at CarrierSpeed degrees per second.
    /// </summary>
    private float m_curCarrierRot = 0f;
    private float m_tarCarrierRot = 0f;

    private float m_carrierProgress = 0f;
    /// <summary>
    /// Slide progress is 0 at point 1 and 1 at point 2. It is measured from the hand's position
    /// when the shell was engaged, not from the shell's own position.
    /// </summary>
    private float m_slideProgress = 0f;
    private float m_lastTickProgress = 0f;
    private float m_startHandOffset = 0f;

    /// <summary>
    /// Seconds left before another shell may engage, and seconds the carrier is held up after an
    /// extracted round was seen.
    /// </summary>
    private float m_loadCooldownTimer = 0f;
    private float m_cycleHoldTimer = 0f;

    /// <summary>
    /// Captures the magazine before destroying the native trigger, so the trigger's magazine can
    /// still serve as a fallback when the firearm has none.
    /// </summary>
    public override void Awake()
    {
        base.Awake();
        if (debug) Debug.Log("ManualTubeLoad DIAGNOSTIC: Awake initialized on GameObject: " + this.gameObject.name);

        m_parentGun = this.GetComponentInParent<FVRFireArm>();
        if (m_parentGun != null)
        {
            m_parentShotgun = m_parentGun as TubeFedShotgun;
            m_magazine = m_parentGun.Magazine;

            if (m_parentShotgun != null)
            {
                // Turned off so the native carrier animation does not fight the angle that Update
                // writes to Carrier every frame.
                m_parentShotgun.UsesAnimatedCarrier = false;
                if (debug) Debug.Log("ManualTubeLoad DIAGNOSTIC: Connected to parent TubeFedShotgun. Native animated carrier disabled.");

                if (m_parentShotgun.ReloadTriggerWell != null)
                {
                    // Colliders are disabled rather than destroyed, and inactive children are
                    // included, so the well can never accept a round by touch.
                    Collider[] wellCols = m_parentShotgun.ReloadTriggerWell.GetComponentsInChildren<Collider>(true);
                    foreach (Collider col in wellCols)
                    {
                        col.enabled = false;
                        if (debug) Debug.Log("ManualTubeLoad DIAGNOSTIC: Disabled collider on shotgun ReloadTriggerWell: " + col.gameObject.name);
                    }
                }
            }
        }
        else
        {
            if (debug) Debug.LogError("ManualTubeLoad DIAGNOSTIC ERROR: Could not find parent FVRFireArm component in the hierarchy above this GameObject!");
        }

        FVRFireArmMagazineReloadTrigger nativeTrigger = this.GetComponentInChildren<FVRFireArmMagazineReloadTrigger>();
        if (nativeTrigger != null)
        {
            if (m_magazine == null)
            {
                m_magazine = nativeTrigger.Magazine;
            }
            if (debug) Debug.Log("ManualTubeLoad DIAGNOSTIC: Found FVRFireArmMagazineReloadTrigger. Magazine reference is: " + (m_magazine != null ? m_magazine.name : "NULL!"));

            GameObject nativeObj = nativeTrigger.gameObject;
            // If the trigger sits on this same GameObject, only the component is removed, because
            // destroying its GameObject would also destroy this loader.
            if (nativeObj != this.gameObject)
            {
                Destroy(nativeObj);
                if (debug) Debug.Log("ManualTubeLoad DIAGNOSTIC: Destroyed child native trigger GameObject to permanently silence auto-load.");
            }
            else
            {
                Destroy(nativeTrigger);
                if (debug) Debug.Log("ManualTubeLoad DIAGNOSTIC: Destroyed native trigger component to permanently silence auto-load.");
            }
        }

        if (CarrierComparePoint1 == null || CarrierComparePoint2 == null)
        {
            if (debug) Debug.LogError("ManualTubeLoad DIAGNOSTIC ERROR: CarrierComparePoint1 or CarrierComparePoint2 is not assigned in the Unity Inspector!");
        }
    }

    private void Update()
    {
        // Without a magazine or both rail points there is nothing to load into or slide along, so
        // the whole frame is skipped, carrier animation included.
        if (m_magazine == null || CarrierComparePoint1 == null || CarrierComparePoint2 == null) return;

        // Cooldown timers
        if (m_loadCooldownTimer > 0f) m_loadCooldownTimer -= Time.deltaTime;
        if (m_cycleHoldTimer > 0f) m_cycleHoldTimer -= Time.deltaTime;

        // Define rail axes
        Vector3 railVector = CarrierComparePoint2.position - CarrierComparePoint1.position;
        float railLength = railVector.magnitude;
        // If the two points coincide, world forward is used as the rail direction to avoid
        // dividing by zero.
        Vector3 railDir = (railLength > 0.001f) ? railVector / railLength : Vector3.forward;

        bool isLiftTriggered = false;
        FVRFireArmRound candidateRound = null;
        FVRViveHand candidateHand = null;

        if (GM.CurrentMovementManager != null)
        {
            foreach (FVRViveHand hand in GM.CurrentMovementManager.Hands)
            {
                if (hand == null) continue;

                // Skip hands actively holding/stabilizing the parent firearm
                if (m_parentGun != null && m_parentGun.IsHeld && hand == m_parentGun.m_hand)
                {
                    continue;
                }

                Vector3 handPos = hand.Input.Pos;

                // 1. Check if ANY hand is near the lifter/guide to lift the gate up
                if (Carrier != null && Vector3.Distance(handPos, Carrier.position) < CarrierDetectDistance)
                {
                    isLiftTriggered = true;
                }
                else if (Vector3.Distance(handPos, CarrierComparePoint1.position) < CarrierDetectDistance)
                {
                    isLiftTriggered = true;
                }

                // 2. Check if currently held interactable is a shell round for our tube
                if (hand.CurrentInteractable is FVRFireArmRound held)
                {
                    if (held.RoundType == m_magazine.RoundType)
                    {
                        float dToCarrier = (Carrier != null) ? Vector3.Distance(held.transform.position, Carrier.position) : 999f;
                        float dToP1 = Vector3.Distance(held.transform.position, CarrierComparePoint1.position);

                        if (dToCarrier < CarrierDetectDistance || dToP1 < CarrierDetectDistance)
                        {
                            isLiftTriggered = true;
                        }

                        // Primary candidate: near point1 (the rear gate entrance)
                        if (dToP1 < CarrierDetectDistance)
                        {
                            candidateRound = held;
                            candidateHand = hand;
                        }
                    }
                }
            }
        }

        // Handle state transitions
        if (m_loadingRound == null && m_loadCooldownTimer <= 0f && candidateRound != null && !m_magazine.IsFull())
        {
            m_loadingRound = candidateRound;
            m_loadingHand = candidateHand;
            // The shell's colliders are moved to the NoCol layer so it can pass through the
            // receiver while it is pinned to the rail.
            m_loadingRound.SetAllCollidersToLayer(false, "NoCol");

            // Records the hand's distance along the rail. Later movement is measured from here, so
            // the shell starts at point 1 wherever inside the detect radius the hand was.
            m_startHandOffset = Vector3.Dot(m_loadingHand.Input.Pos - CarrierComparePoint1.position, railDir);
            m_slideProgress = 0f;
            m_lastTickProgress = 0f;

            PlaySound(AudEvent_ShellInStart);
            if (debug) Debug.Log("ManualTubeLoad DIAGNOSTIC: Shell engaged on sliding rail. Slide initiated!");
        }

        // Handle active sliding
        if (m_loadingRound != null)
        {
            // The load is cancelled if the hand is gone, the round is no longer held, or the hand
            // now holds something else.
            if (m_loadingHand == null || !m_loadingRound.IsHeld || m_loadingHand.CurrentInteractable != m_loadingRound)
            {
                m_loadingRound.SetAllCollidersToLayer(false, "Default");
                if (m_loadingRound.RootRigidbody != null)
                {
                    // Collisions are restored and the shell is thrown back out along the rail at
                    // 1.2 units per second, plus the player's filtered movement velocity.
                    m_loadingRound.RootRigidbody.velocity = (-railDir * 1.2f) + GM.CurrentMovementManager.GetFilteredVel();
                }
                m_loadingRound = null;
                m_loadingHand = null;
                m_slideProgress = 0f;
                m_carrierProgress = 0f;

                if (debug) Debug.Log("ManualTubeLoad DIAGNOSTIC: Shell released mid-slide. Ejected via backward impulse.");
            }
            else
            {
                float currentHandDot = Vector3.Dot(m_loadingHand.Input.Pos - CarrierComparePoint1.position, railDir);
                float deltaSlide = currentHandDot - m_startHandOffset;

                // Disengage if user pulls back past entry
                if (deltaSlide < -0.04f)
                {
                    m_loadingRound.SetAllCollidersToLayer(false, "Default");
                    m_loadingRound = null;
                    m_loadingHand = null;
                    // The shell is still near point 1, so the same cooldown keeps it from engaging
                    // again at once.
                    m_loadCooldownTimer = 0.15f;
                    m_slideProgress = 0f;
                    m_carrierProgress = 0f;
                    if (debug) Debug.Log("ManualTubeLoad DIAGNOSTIC: Hand pulled backward past entrance. Shell disengaged back to hand.");
                }
                else
                {
                    // Progress is the forward distance divided by the rail length. For example,
                    // with a rail 0.1 long and the hand 0.05 forward, progress is 0.5; values
                    // below zero are clamped to 0. The length is floored at 0.01 to avoid a
                    // near-zero divisor.
                    m_slideProgress = Mathf.Clamp01(deltaSlide / Mathf.Max(0.01f, railLength));

                    // Constrain shell to rail line
                    Vector3 newPos = CarrierComparePoint1.position + (railDir * (m_slideProgress * railLength));
                    m_loadingRound.transform.position = newPos;
                    m_loadingRound.transform.rotation = Quaternion.LookRotation(railDir);

                    // Raise carrier gate dynamically
                    m_carrierProgress = Mathf.Clamp01(m_slideProgress * 1.5f);

                    // Haptic buzz ticks
                    if (Mathf.Abs(m_slideProgress - m_lastTickProgress) > 0.15f)
                    {
                        m_lastTickProgress = m_slideProgress;
                        if (m_loadingHand.Buzzer != null)
                        {
                            m_loadingHand.Buzz(m_loadingHand.Buzzer.Buzz_OnHoverInteractive);
                        }
                    }

                    // Reached 90%: CONSUME IN
                    if (m_slideProgress >= 0.9f)
                    {
                        PlaySound(AudEvent_ShellIn);
                        m_magazine.AddRound(m_loadingRound, true, true, false);

                        // If the held object is a stack of proxy rounds, the next round in the
                        // stack stays in the hand with normal collisions. Otherwise the loaded
                        // object is destroyed.
                        if (m_loadingRound.ProxyRounds != null && m_loadingRound.ProxyRounds.Count > 0)
                        {
                            m_loadingRound.CycleToProxy(true, false);
                            m_loadingRound.SetAllCollidersToLayer(false, "Default");
                        }
                        else
                        {
                            Destroy(m_loadingRound.gameObject);
                        }

                        m_loadingRound = null;
                        m_loadingHand = null;
                        // This short cooldown stops the next proxy round, which is still at point
                        // 1, from engaging in the same moment.
                        m_loadCooldownTimer = 0.15f;
                        m_slideProgress = 0f;
                        m_carrierProgress = 0f;

                        if (debug) Debug.Log("ManualTubeLoad DIAGNOSTIC: Shell successfully seated into magazine.");
                    }
                }
            }
        }

        // Cycle hold timer: if extractor is displaying the round ready to chamber
        if (m_parentShotgun != null && m_parentShotgun.HasExtractedRound())
        {
            if (!m_parentShotgun.m_isExtractedRoundOnLowerPath)
            {
                m_cycleHoldTimer = 0.15f;
            }
        }

        // Update carrier target rotation
        if (m_loadingRound != null || isLiftTriggered || m_cycleHoldTimer > 0f)
        {
            m_tarCarrierRot = CarrierRots.y;
        }
        else
        {
            m_tarCarrierRot = CarrierRots.x;
        }

        // Rotate Carrier
        m_curCarrierRot = Mathf.MoveTowards(m_curCarrierRot, m_tarCarrierRot, CarrierSpeed * Time.deltaTime);
        if (Carrier != null)
        {
            // Only the selected axis gets the angle. The other two local Euler components of the
            // carrier are forced to zero every frame.
            Vector3 carrierEulers = Vector3.zero;
            if (CarrierAxis == Axis.X) carrierEulers.x = m_curCarrierRot;
            else if (CarrierAxis == Axis.Y) carrierEulers.y = m_curCarrierRot;
            else carrierEulers.z = m_curCarrierRot;
            Carrier.localEulerAngles = carrierEulers;
        }

        // Rotate Loading Gate Flap
        if (LoadingGateObject != null)
        {
            // The gate follows the carrier's current angle, not its target. With the defaults, a
            // carrier at 15 of 0–30 gives 0.5, which maps to a gate angle of -15.
            float gateProgress = Mathf.InverseLerp(CarrierRots.x, CarrierRots.y, m_curCarrierRot);
            float gateAngle = Mathf.Lerp(LoadingGateRotRange.x, LoadingGateRotRange.y, gateProgress);
            Vector3 gateEulers = Vector3.zero;
            if (LoadingGateAxis == Axis.X) gateEulers.x = gateAngle;
            else if (LoadingGateAxis == Axis.Y) gateEulers.y = gateAngle;
            else gateEulers.z = gateAngle;
            LoadingGateObject.localEulerAngles = gateEulers;
        }

        // Logs the state about every 90 frames instead of every frame, to keep the console
        // readable.
        if (debug && Time.frameCount % 90 == 0)
        {
            Debug.Log("ManualTubeLoad DIAGNOSTIC STATUS: CarrierAngle: " + m_curCarrierRot + " | TargetAngle: " + m_tarCarrierRot + " | IsLiftTriggered: " + isLiftTriggered + " | IsLoading: " + (m_loadingRound != null));
        }
    }

    /// <summary>
    /// Drop-in loading is switched off again every frame, not just once, so the flag stays off even
    /// if it is set again after Awake.
    /// </summary>
    private void LateUpdate()
    {
        // Ensure magazine drop-in loading remains disabled
        if (m_magazine != null)
        {
            m_magazine.IsDropInLoadable = false;
        }
    }

    /// <summary>
    /// The loader itself can never be grabbed. It only watches hands and held rounds.
    /// </summary>
    public override bool IsInteractable()
    {
        return false;
    }

    /// <summary>
    /// Plays as firearm handling audio at this transform when the magazine reports a firearm;
    /// otherwise it falls back to a pooled UI chirp. A null event is silently ignored.
    /// </summary>
    private void PlaySound(AudioEvent aud)
    {
        if (aud != null)
        {
            if (m_magazine != null && m_magazine.FireArm != null)
            {
                m_magazine.FireArm.PlayAudioAsHandling(aud, transform.position);
            }
            else
            {
                SM.PlayCoreSound(FVRPooledAudioType.UIChirp, aud, transform.position);
            }
        }
    }

    /// <summary>
    /// Chooses which single local Euler component the carrier or gate angle is written to.
    /// </summary>
    public enum Axis { X, Y, Z }

    /// <summary>
    /// In the editor, draws the rail in yellow, point 1 in blue and point 2 in green, plus the
    /// detect radius around point 1 (cyan) and around the carrier (magenta).
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (CarrierComparePoint1 != null && CarrierComparePoint2 != null)
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawLine(CarrierComparePoint1.position, CarrierComparePoint2.position);
            Gizmos.color = Color.blue;
            Gizmos.DrawSphere(CarrierComparePoint1.position, 0.008f);
            Gizmos.color = Color.green;
            Gizmos.DrawSphere(CarrierComparePoint2.position, 0.008f);
            Gizmos.color = Color.cyan;
            Gizmos.DrawWireSphere(CarrierComparePoint1.position, CarrierDetectDistance);
        }
        if (Carrier != null)
        {
            Gizmos.color = Color.magenta;
            Gizmos.DrawWireSphere(Carrier.position, CarrierDetectDistance);
        }
    }
}
