/*
 * Swings a trigger guard between a closed angle and an open angle. It moves when the hand pulls it
 * down or pushes it up, when a button is pressed while holding it, or on a single click. Hand
 * positions are measured as distances along a pull direction, taken in a fixed reference frame on
 * the rifle. The guard opens or closes once the hand has travelled a set distance from an anchor
 * value. FVRUpdate turns the guard toward the target angle through the weapon's animation helper.
 * When the guard arrives it plays a sound and notifies the weapon, and on closing it can move the
 * holding hand back onto the rifle.
 */
using UnityEngine;
using FistVR;

public class Selbstlader1916TriggerGuard : FVRInteractiveObject
{
    [Header("Weapon & Pivot")]
    [Tooltip("Reference to the parent Selbstlader1916 weapon script.")]
    public Selbstlader1916 Weapon;

    [Tooltip("Transform of the trigger guard pivot to rotate. Defaults to this GameObject's transform if left empty.")]
    public Transform TriggerGuardPivot;

    [Tooltip("Stationary directional reference transform on the rifle. Auto-created aligned to the rifle if empty or parented to TriggerGuardPivot.")]
    public Transform BaseDir;

    [Header("Audio")]
    [Tooltip("Handling sound played when the trigger guard reaches its open position.")]
    public AudioEvent Audio_Open;

    [Tooltip("Handling sound played when the trigger guard latches shut.")]
    public AudioEvent Audio_Close;

    public enum GuardState
    {
        Closed,
        Open,
        Middle
    }

    /// <summary>
    /// m_currentAngle is the angle shown and m_targetAngle is where it is heading.
    /// UpdateInteraction, SetOpen and ToggleOpenClose set the target; only FVRUpdate moves the
    /// current angle.
    /// </summary>
    private float m_currentAngle;
    private float m_targetAngle;
    /// <summary>
    /// Changed only by FVRUpdate when an end angle is reached, so open and close events fire once
    /// per arrival.
    /// </summary>
    private GuardState m_state = GuardState.Closed;
    private bool m_isOpen;

    /// <summary>
    /// Reference hand value in the pull direction. It follows the hand's extreme toward the current
    /// end and is reset after every switch, so each opening or closing needs a fresh stroke.
    /// </summary>
    private float m_anchorProj;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("Local axis around which TriggerGuardPivot rotates visually.")]
    public FVRPhysicalObject.Axis RotationAxis = FVRPhysicalObject.Axis.X;

    [Tooltip("Local angle in degrees when the trigger guard is closed and latched.")]
    public float ClosedAngle = 0.0f;

    [Tooltip("Local angle in degrees when the trigger guard is swung open.")]
    public float OpenAngle = 15.0f;

    [Tooltip("Angular interpolation speed in degrees per second.")]
    public float SwingSpeedDegPerSec = 540.0f;

    [Header("Pull-Down / Push-Up Input")]
    [Tooltip("Direction in BaseDir local space to pull the hand to open the trigger guard (default (0, -1, 0) = straight down away from the rifle).")]
    public Vector3 PullDownLocalDirection = new Vector3(0.0f, -1.0f, 0.0f);

    [Tooltip("Hand travel distance in meters required to pull the trigger guard open (default 0.025m = 2.5 cm).")]
    public float PullDownDistance = 0.025f;

    [Tooltip("Hand travel distance in meters required to push the trigger guard closed (default 0.025m = 2.5 cm).")]
    public float PushUpDistance = 0.025f;

    [Header("Interaction Modes")]
    [Tooltip("If true, clicking/interacting with the trigger guard toggles it open/closed immediately (SimpleInteraction) instead of requiring pull-down/push-up motion.")]
    public bool UseSimpleClickToggle = false;

    [Tooltip("If true while holding the trigger guard, pressing Trigger, AX, or Touchpad Down also toggles open/closed.")]
    public bool AllowButtonToggleWhileGrabbed = true;

    [Tooltip("If true, pushing the trigger guard closed while holding the foregrip returns your firing hand back to the rifle grip.")]
    public bool ReturnHandToWeaponOnClose = true;

    public bool IsOpen => m_isOpen;

    public override void Awake()
    {
        base.Awake();

        if (TriggerGuardPivot == null)
        {
            TriggerGuardPivot = transform;
        }

        // Ensure a stationary BaseDir exists that is NOT a child of the rotating TriggerGuardPivot
        if (BaseDir == null || BaseDir == TriggerGuardPivot || BaseDir.IsChildOf(TriggerGuardPivot))
        {
            GameObject baseDirGo = new GameObject("TriggerGuard_StationaryBaseDir");
            Transform parent = Weapon != null ? Weapon.transform : TriggerGuardPivot.parent;
            baseDirGo.transform.SetParent(parent, false);
            baseDirGo.transform.position = TriggerGuardPivot.position;
            baseDirGo.transform.rotation = Weapon != null ? Weapon.transform.rotation : TriggerGuardPivot.rotation;
            BaseDir = baseDirGo.transform;
        }

        IsSimpleInteract = UseSimpleClickToggle;
        m_currentAngle = ClosedAngle;
        m_targetAngle = ClosedAngle;
        m_state = GuardState.Closed;
        m_isOpen = false;

        if (Weapon != null)
        {
            // Pose the pivot at the closed angle right away; FVRUpdate only writes poses when the
            // angle changes.
            Weapon.SetAnimatedComponent(TriggerGuardPivot, m_currentAngle, FVRPhysicalObject.InterpStyle.Rotation, RotationAxis);
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[Selbstlader1916TriggerGuard] Awake initialized closed.");
        }
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);
        ToggleOpenClose();
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        if (hand != null)
        {
            // Take the anchor from where the hand grabs, so only later travel counts toward
            // opening or closing.
            m_anchorProj = GetHandPullProjection(hand.Input.Pos);
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (hand == null)
        {
            return;
        }

        // Button toggle while grabbed
        if (AllowButtonToggleWhileGrabbed)
        {
            // Streamlined controls use the AX button; classic controls use a touchpad press within
            // 45° of straight down. Both accept the trigger once m_hasTriggeredUpSinceBegin is
            // set.
            if (hand.IsInStreamlinedMode)
            {
                if (hand.Input.AXButtonDown || (m_hasTriggeredUpSinceBegin && hand.Input.TriggerDown))
                {
                    ToggleOpenClose();
                    // Re-anchor after a button toggle so the current hand position does not at
                    // once trigger the motion check in the other direction; returning skips that
                    // check for this frame.
                    m_anchorProj = GetHandPullProjection(hand.Input.Pos);
                    return;
                }
            }
            else
            {
                if ((hand.Input.TouchpadDown && Vector2.Angle(hand.Input.TouchpadAxes, Vector2.down) <= 45.0f) ||
                    (m_hasTriggeredUpSinceBegin && hand.Input.TriggerDown))
                {
                    ToggleOpenClose();
                    m_anchorProj = GetHandPullProjection(hand.Input.Pos);
                    return;
                }
            }
        }

        float handProj = GetHandPullProjection(hand.Input.Pos);

        // Trigger guard is closed. Pulling hand away (downwards) along PullDownLocalDirection opens it
        if (!(Mathf.Abs(m_targetAngle - OpenAngle) < 0.1f))
        {
            // Hand is moving towards open direction
            if (handProj < m_anchorProj)
            {
                // While closing or closed, the anchor follows the hand's lowest value. Example:
                // anchor 0.010 m and hand at 0.036 m differ by 0.026 m, past the 0.025 m default,
                // so the guard opens.
                m_anchorProj = handProj;
            }

            if (handProj - m_anchorProj >= PullDownDistance)
            {
                m_targetAngle = OpenAngle;
                m_anchorProj = handProj;

                if (m_hand != null && m_hand.Buzzer != null)
                {
                    m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
                }
            }
        }
        else
        {
            // Trigger guard is open. Pushing hand towards closing direction closes it
            if (handProj > m_anchorProj)
            {
                // While open, the anchor follows the hand's highest value, and the guard closes
                // after the hand comes back PushUpDistance from that peak.
                m_anchorProj = handProj;
            }

            if (m_anchorProj - handProj >= PushUpDistance)
            {
                // If the weapon refuses to close, the target stays open and the anchor is kept, so
                // the check runs again each frame until closing is allowed.
                if (Weapon == null || Weapon.CanCloseTriggerGuard())
                {
                    m_targetAngle = ClosedAngle;
                    m_anchorProj = handProj;

                    if (m_hand != null && m_hand.Buzzer != null)
                    {
                        m_hand.Buzz(m_hand.Buzzer.Buzz_BeginInteraction);
                    }
                }
            }
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        // At the default 540°/s, a 15° swing from 0 to 15 takes about 0.028 s.
        float nextAngle = Mathf.MoveTowards(m_currentAngle, m_targetAngle, Time.deltaTime * SwingSpeedDegPerSec);
        if (Mathf.Abs(nextAngle - m_currentAngle) > Mathf.Epsilon)
        {
            m_currentAngle = nextAngle;
            if (Weapon != null && TriggerGuardPivot != null)
            {
                Weapon.SetAnimatedComponent(TriggerGuardPivot, m_currentAngle, FVRPhysicalObject.InterpStyle.Rotation, RotationAxis);
            }

            // A 0.1° tolerance marks arrival. The state check means the sound and the weapon
            // callback fire only on the first frame there.
            if (m_state != GuardState.Open && Mathf.Abs(m_currentAngle - OpenAngle) < 0.1f)
            {
                m_state = GuardState.Open;
                m_isOpen = true;

                if (Weapon != null)
                {
                    if (Audio_Open != null)
                    {
                        Weapon.PlayAudioAsHandling(Audio_Open, TriggerGuardPivot.position);
                    }
                    Weapon.OnTriggerGuardOpened();
                }
            }
            else if (m_state != GuardState.Closed && Mathf.Abs(m_currentAngle - ClosedAngle) < 0.1f)
            {
                m_state = GuardState.Closed;
                m_isOpen = false;

                if (Weapon != null)
                {
                    if (Audio_Close != null)
                    {
                        Weapon.PlayAudioAsHandling(Audio_Close, TriggerGuardPivot.position);
                    }
                    Weapon.OnTriggerGuardClosed();

                    if (ReturnHandToWeaponOnClose && m_hand != null && Weapon.IsAltHeld && Weapon.IsHeld)
                    {
                        // The hand is saved first because it is needed after ForceBreakInteraction
                        // ends this object's grip. It is then given to the weapon, which only
                        // happens when the weapon is held by both its main and alternate grips.
                        FVRViveHand firingHand = m_hand;
                        ForceBreakInteraction();
                        Weapon.BeginInteraction(firingHand);
                        firingHand.ForceSetInteractable(Weapon);
                    }
                }
            }
            else
            {
                // Any changing angle away from both ends marks Middle, so a later arrival at
                // either end raises its event again.
                m_state = GuardState.Middle;
            }
        }
    }

    public void ToggleOpenClose()
    {
        // Opens when the target is nearer the closed angle. Example: ClosedAngle 0, OpenAngle 15,
        // target 0 gives 0 < 15, so it opens; a target of 15 gives 15 > 0, so it closes.
        bool shouldOpen = Mathf.Abs(m_targetAngle - ClosedAngle) < Mathf.Abs(m_targetAngle - OpenAngle);
        SetOpen(shouldOpen);
    }

    public void SetOpen(bool open)
    {
        if (open)
        {
            m_targetAngle = OpenAngle;
        }
        else
        {
            // Closing asks the weapon first; if refused, the target is unchanged. The log line
            // below reports the request, not the result.
            if (Weapon == null || Weapon.CanCloseTriggerGuard())
            {
                m_targetAngle = ClosedAngle;
            }
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[Selbstlader1916TriggerGuard] Target open state set to: " + open);
        }
    }

    private float GetHandPullProjection(Vector3 worldPos)
    {
        if (BaseDir == null)
        {
            return 0.0f;
        }

        Vector3 localPos = BaseDir.InverseTransformPoint(worldPos);
        // A near-zero direction falls back to straight down. Larger results mean further along the
        // pull direction: a hand at local (0, -0.03, 0) with the default gives 0.03.
        Vector3 dir = PullDownLocalDirection.sqrMagnitude > 0.0001f ? PullDownLocalDirection.normalized : Vector3.down;
        return Vector3.Dot(localPos, dir);
    }
}
