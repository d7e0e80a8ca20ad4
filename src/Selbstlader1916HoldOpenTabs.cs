/*
 * Moves a rifle's hold-open tab between a rest point and a pushed point, and keeps it forward once
 * latched. Hand motion, a single click, or an outside caller via SetExternalHeld sets a normalized
 * target from 0 (rest) to 1 (pushed). FVRUpdate then eases the tab and an optional second tab
 * toward that target every frame. Latching and unlatching play handling sounds through the weapon.
 * Other code can read the state through IsHoldOpenEngaged and clear it with ResetLatch.
 */
using UnityEngine;
using FistVR;

public class Selbstlader1916HoldOpenTabs : FVRInteractiveObject
{
    [Header("Weapon & Slide Track")]
    [Tooltip("Reference to the parent Selbstlader1916 weapon script.")]
    public Selbstlader1916 Weapon;

    [Tooltip("Empty transform marking the resting (rearward) position of this tab.")]
    public Transform Point_Tab_Rest;

    [Tooltip("Empty transform marking the pushed-forward (engaged) position of this tab.")]
    public Transform Point_Tab_Pushed;

    [Tooltip("Optional transform for the opposite-side hold-open tab so both sides move in sync.")]
    public Transform SecondaryTabTransform;

    [Header("Audio")]
    [Tooltip("Handling sound played when the hold-open tab latches or engages forward.")]
    public AudioEvent Audio_TabPush;

    [Tooltip("Handling sound played when the hold-open tab unlatches or returns to rest.")]
    public AudioEvent Audio_TabRelease;

    /// <summary>
    /// Set between BeginInteraction and EndInteraction; while it is true, UpdateInteraction owns
    /// m_targetLerp unless the tab is locked by the latch.
    /// </summary>
    private bool m_isHeldByHand;
    private bool m_isLatched;
    private bool m_externalHeld;

    /// <summary>
    /// m_currentLerp is the shown position and m_targetLerp is where it is heading, both 0 (rest)
    /// to 1 (pushed); FVRUpdate steps the first toward the second.
    /// </summary>
    private float m_currentLerp;
    private float m_targetLerp;

    /// <summary>
    /// Rest and pushed positions in the parent's local space, so they can be written straight into
    /// transform.localPosition.
    /// </summary>
    private Vector3 m_restLocalPos;
    private Vector3 m_pushedLocalPos;

    private Vector3 m_secondaryRestLocalPos;
    /// <summary>
    /// Offset the secondary tab moves at full travel, in its own parent's space; its position is
    /// rest plus this offset scaled by m_currentLerp.
    /// </summary>
    private Vector3 m_secondaryLocalDelta;
    private bool m_hasSecondaryTab;

    private bool m_hasInitializedPoints;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("Fallback forward slide distance in meters along local Z if Point_Tab_Rest or Point_Tab_Pushed is unassigned.")]
    public float FallbackSlideDistance = 0.008f;

    [Tooltip("Interpolation speed when sliding or returning the tabs (lerp units per second).")]
    public float SlideSpeed = 12.0f;

    [Header("Latch & Interaction Modes")]
    [Tooltip("If true, sliding the tab forward past LatchThreshold latches it forward so you can release and pull the bolt back with the same hand.")]
    public bool LatchWhenPushedForward = true;

    [Tooltip("Normalized forward travel (0..1) required to latch the hold-open tab forward.")]
    public float LatchThreshold = 0.7f;

    [Tooltip("If true, allows manually pulling a latched tab backward past UnlatchThreshold to unlatch it. Keep false for realistic one-way push that auto-resets via the bolt.")]
    public bool AllowManualUnlatch = false;

    [Tooltip("Normalized forward travel (0..1) below which a latched tab unlatches when AllowManualUnlatch is true.")]
    public float UnlatchThreshold = 0.35f;

    [Tooltip("If true, automatically resets the latched tab back to rest once a locked-open bolt is released or returns to battery.")]
    public bool AutoResetWhenBoltReleases = true;

    [Tooltip("If true, clicking the tab toggles the hold-open latch via SimpleInteraction instead of sliding physically.")]
    public bool AllowSingleClickArming = false;

    public override void Awake()
    {
        base.Awake();
        // Click mode replaces the grab-and-slide path: with IsSimpleInteract set,
        // SimpleInteraction handles the input.
        IsSimpleInteract = AllowSingleClickArming;
        InitializeSlidePoints();

        if (EnableDebugLogging)
        {
            Debug.Log("[Selbstlader1916HoldOpenTabs] Awake completed. SingleClickArming=" + AllowSingleClickArming);
        }
    }

    private void InitializeSlidePoints()
    {
        // Runs once; UpdateInteraction and FVRUpdate do nothing until m_hasInitializedPoints is
        // set at the end.
        if (m_hasInitializedPoints)
        {
            return;
        }

        if (Point_Tab_Rest == null)
        {
            // A missing rest point is built at the tab's current local pose, so the tab's
            // placement in the scene becomes its rest position.
            GameObject tabRestObj = new GameObject("Point_Tab_Rest_Auto");
            tabRestObj.transform.SetParent(transform.parent, false);
            tabRestObj.transform.localPosition = transform.localPosition;
            tabRestObj.transform.localRotation = transform.localRotation;
            Point_Tab_Rest = tabRestObj.transform;
        }

        if (Point_Tab_Pushed == null)
        {
            GameObject tabPushedObj = new GameObject("Point_Tab_Pushed_Auto");
            tabPushedObj.transform.SetParent(transform.parent, false);
            // A missing pushed point is placed FallbackSlideDistance along the tab's own forward
            // axis, measured in parent space, e.g. 0.008 m ahead of rest by default.
            tabPushedObj.transform.localPosition = Point_Tab_Rest.localPosition + (transform.localRotation * Vector3.forward * FallbackSlideDistance);
            tabPushedObj.transform.localRotation = Point_Tab_Rest.localRotation;
            Point_Tab_Pushed = tabPushedObj.transform;
        }

        Transform parentTransform = transform.parent;
        if (parentTransform != null)
        {
            m_restLocalPos = parentTransform.InverseTransformPoint(Point_Tab_Rest.position);
            m_pushedLocalPos = parentTransform.InverseTransformPoint(Point_Tab_Pushed.position);
        }
        else
        {
            m_restLocalPos = Point_Tab_Rest.position;
            m_pushedLocalPos = Point_Tab_Pushed.position;
        }

        if (SecondaryTabTransform != null)
        {
            m_hasSecondaryTab = true;
            m_secondaryRestLocalPos = SecondaryTabTransform.localPosition;
            if (SecondaryTabTransform.parent != null)
            {
                // The primary tab's world travel is turned into the secondary's parent space, so
                // both tabs move the same world distance even under different parents.
                m_secondaryLocalDelta = SecondaryTabTransform.parent.InverseTransformPoint(Point_Tab_Pushed.position) - 
                                       SecondaryTabTransform.parent.InverseTransformPoint(Point_Tab_Rest.position);
            }
            else
            {
                m_secondaryLocalDelta = Point_Tab_Pushed.position - Point_Tab_Rest.position;
            }
        }

        m_hasInitializedPoints = true;
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);
        // A click engages the latch; a second click clears it only with AllowManualUnlatch,
        // otherwise the latch stays until ResetLatch.
        if (!m_isLatched)
        {
            SetLatched(true); // Pressing/clicking engages the hold-open
        }
        else if (AllowManualUnlatch)
        {
            SetLatched(false);
        }
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        m_isHeldByHand = true;
        if (EnableDebugLogging)
        {
            Debug.Log("[Selbstlader1916HoldOpenTabs] Tab grabbed.");
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        if (hand == null || !m_hasInitializedPoints)
        {
            return;
        }

        // A latched tab that cannot be unlatched by hand ignores hand motion and stays fully
        // forward.
        if (LatchWhenPushedForward && m_isLatched && !AllowManualUnlatch)
        {
            m_targetLerp = 1.0f;
        }
        else
        {
            Vector3 closestPoint = GetClosestValidPoint(Point_Tab_Rest.position, Point_Tab_Pushed.position, hand.Input.Pos);
            
            float totalDist = Vector3.Distance(Point_Tab_Rest.position, Point_Tab_Pushed.position);
            float distToTarget = Vector3.Distance(Point_Tab_Rest.position, closestPoint);

            // Worked example: travel 0.008 m and a hand point 0.006 m from rest give 0.75, which
            // passes the default 0.7 LatchThreshold. A zero-length track gives 0.
            float normalized = totalDist > 0.0001f ? Mathf.Clamp01(distToTarget / totalDist) : 0.0f;
            m_targetLerp = normalized;

            if (LatchWhenPushedForward)
            {
                if (!m_isLatched && normalized >= LatchThreshold)
                {
                    SetLatched(true);
                    // Snap the target to full travel at once so the tab completes its push instead
                    // of following the hand back.
                    m_targetLerp = 1.0f;
                }
                else if (m_isLatched && AllowManualUnlatch && normalized <= UnlatchThreshold)
                {
                    SetLatched(false);
                }
            }
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        // Clearing this hands control of m_targetLerp back to FVRUpdate, which sends the tab to
        // rest unless it is latched or held from outside.
        m_isHeldByHand = false;
        if (EnableDebugLogging)
        {
            Debug.Log("[Selbstlader1916HoldOpenTabs] Tab released. Latched=" + m_isLatched);
        }
        base.EndInteraction(hand);
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        if (!m_hasInitializedPoints)
        {
            return;
        }

        if (!m_isHeldByHand || (LatchWhenPushedForward && m_isLatched && !AllowManualUnlatch))
        {
            // With no hand driving the tab, the target is full travel if latched or held from
            // outside, and rest otherwise.
            m_targetLerp = m_isLatched || m_externalHeld ? 1.0f : 0.0f;
        }

        // MoveTowards caps each step at SlideSpeed × deltaTime; at 12 per second and 90 frames per
        // second that is about 0.13, so a full slide takes roughly 0.08 s.
        float nextLerp = Mathf.MoveTowards(m_currentLerp, m_targetLerp, Time.deltaTime * SlideSpeed);
        // Transforms are written only when the lerp value actually changes, so a tab at rest is
        // not repositioned every frame.
        if (Mathf.Abs(nextLerp - m_currentLerp) > Mathf.Epsilon)
        {
            m_currentLerp = nextLerp;
            transform.localPosition = Vector3.Lerp(m_restLocalPos, m_pushedLocalPos, m_currentLerp);

            if (m_hasSecondaryTab && SecondaryTabTransform != null)
            {
                SecondaryTabTransform.localPosition = m_secondaryRestLocalPos + (m_secondaryLocalDelta * m_currentLerp);
            }
        }
    }

    public void SetExternalHeld(bool held)
    {
        if (held == m_externalHeld)
        {
            return;
        }

        m_externalHeld = held;
        // A latched tab is already forward and does not move, so outside hold or release plays a
        // sound only while the tab is unlatched.
        if (!m_isLatched && Weapon != null)
        {
            if (m_externalHeld && Audio_TabPush != null)
            {
                Weapon.PlayAudioAsHandling(Audio_TabPush, transform.position);
            }
            else if (!m_externalHeld && Audio_TabRelease != null)
            {
                Weapon.PlayAudioAsHandling(Audio_TabRelease, transform.position);
            }
        }
    }

    public bool IsHoldOpenEngaged()
    {
        // Also true while a hand holds the tab past LatchThreshold, even if it has not latched,
        // e.g. when LatchWhenPushedForward is off.
        return m_isLatched || m_externalHeld || (m_isHeldByHand && m_currentLerp >= LatchThreshold);
    }

    public void ResetLatch()
    {
        SetLatched(false);
    }

    private void SetLatched(bool latched)
    {
        // Returning early on no change keeps the push and release sounds from repeating every
        // frame the same state is set.
        if (m_isLatched == latched)
        {
            return;
        }

        m_isLatched = latched;

        if (Weapon != null)
        {
            if (m_isLatched && Audio_TabPush != null)
            {
                Weapon.PlayAudioAsHandling(Audio_TabPush, transform.position);
            }
            else if (!m_isLatched && Audio_TabRelease != null)
            {
                Weapon.PlayAudioAsHandling(Audio_TabRelease, transform.position);
            }
        }

        if (EnableDebugLogging)
        {
            Debug.Log("[Selbstlader1916HoldOpenTabs] Latched state changed to: " + m_isLatched);
        }
    }
}
