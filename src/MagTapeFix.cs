/*
 * Keeps two sets of magazine state in one object: the base class's LoadedRounds, round count,
 * display bullets, follower and spring always describe the mag on top, while the m_inactive fields
 * and Inactive references hold the other one. FlipActiveSide swaps the round storage and, through
 * SwapVisualReferences, every visual reference, so base UpdateBulletDisplay draws the top mag and
 * UpdateInactiveDisplay draws the bottom one. FlipPivot is then moved to the matching State A or
 * State B pose, either at once or eased over frames in FVRUpdate. Awake must finish its setup
 * before any flip, because flips swap in the inactive arrays it creates.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// A child of FVRFireArmMagazine allowing the magazine to pivot parallel to its width, flipping to expose either Mag A or Mag B.
/// Allows manually flipping the dual magazine while held in hand, and handles automatic flipping when inserted from the bottom end.
/// </summary>
public class MagTapeFix : FVRFireArmMagazine
{
    // Debug Configuration
    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// FlipPivot is only moved between the two stored poses; when it is null, flips still swap
    /// rounds and visuals but nothing turns.
    /// </summary>
    [Header("Dual Pivot & Flip Controls")]
    [Tooltip("Child transform at the midpoint between Mag A and Mag B holding both mag body meshes (with each mag's DisplayBullets, Follower, and Spring inside), tape mesh, and physical colliders.")]
    public Transform FlipPivot;

    [Tooltip("Local position of FlipPivot when Side A is on top (usually 0,0,0).")]
    public Vector3 StateALocalPos = Vector3.zero;

    [Tooltip("Local Euler angles of FlipPivot when Side A is on top (usually 0,0,0).")]
    public Vector3 StateALocalEuler = Vector3.zero;

    [Tooltip("Local position of FlipPivot when Side B is on top (usually 0,0,0 if FlipPivot is centered at the midpoint).")]
    public Vector3 StateBLocalPos = Vector3.zero;

    /// <summary>
    /// Applied through Quaternion.Euler, so 180 on one axis turns a midpoint pivot half a turn and
    /// brings Mag B's opening to where Mag A's was.
    /// </summary>
    [Tooltip("Local Euler angles of FlipPivot when Side B is on top (e.g. 180,0,0 for front-to-back flip or 0,0,180 for side-by-side flip).")]
    public Vector3 StateBLocalEuler = new Vector3(0f, 0f, 180f);

    /// <summary>
    /// Each frame adds deltaTime times this speed to a 0-to-1 progress value, so the default 14
    /// finishes a flip in about 1/14 s, roughly 0.07 s.
    /// </summary>
    [Tooltip("Interpolation speed when manually flipping the dual mag in hand.")]
    public float FlipSpeed = 14f;

    [Tooltip("Native H3VR AudioEvent played when manually flipping the dual magazine in hand.")]
    public AudioEvent FlipSoundEvent;

    [Tooltip("In Streamlined Mode, check ON to flip with BY button instead of AX button.")]
    public bool StreamlinedUseBYToFlip = false;

    [Header("Bottom / Inactive Mag Config")]
    [Tooltip("Round ejection reference point on the bottom opening so UseEasyMagLoading works when held upside down.")]
    public Transform BottomRoundEjectionPos;

    [Tooltip("Default loading pattern for the second magazine when spawned.")]
    public FVRFireArmMagazine.FVRMagazineLoadingPattern SecondaryDefaultLoadingPattern;

    [Tooltip("If true and SecondaryDefaultLoadingPattern is empty, copies DefaultLoadingPattern into the second magazine on spawn.")]
    public bool MirrorDefaultPatternForSideB = true;

    [Header("Bottom / Inactive Mag Visuals (Place Inside FlipPivot Under Mag B)")]
    [Tooltip("Display bullet GameObjects inside Mag B.")]
    public GameObject[] InactiveDisplayBullets;

    [Tooltip("MeshFilters matching InactiveDisplayBullets inside Mag B.")]
    public MeshFilter[] InactiveDisplayMeshFilters;

    [Tooltip("Renderers matching InactiveDisplayBullets inside Mag B.")]
    public Renderer[] InactiveDisplayRenderers;

    [Tooltip("Enable to animate a follower inside Mag B.")]
    public bool UsesInactiveFollower;

    [Tooltip("Follower transform inside Mag B.")]
    public Transform InactiveFollower;

    [Tooltip("Optional follower local positions for Mag B (leave empty to share FollowerPositions from Mag A).")]
    public Vector3[] InactiveFollowerPositions;

    [Tooltip("Enable to rotate Mag B follower based on round count.")]
    public bool UsesInactiveFollowerRotation;

    [Tooltip("Optional follower local Euler angles for Mag B (leave empty to share FollowerEulers from Mag A).")]
    public Vector3[] InactiveFollowerEulers;

    [Tooltip("Enable to swap follower mesh based on round count inside Mag B.")]
    public bool UsesInactiveFollowerMeshSwapping;

    [Tooltip("MeshFilter for Mag B follower.")]
    public MeshFilter InactiveFollowerMeshFilter;

    [Tooltip("Optional follower meshes for Mag B (leave empty to share FollowerMeshes from Mag A).")]
    public Mesh[] InactiveFollowerMeshes;

    [Tooltip("Enable to scale a spring transform inside Mag B.")]
    public bool UsesInactiveSpring;

    [Tooltip("Spring transform inside Mag B.")]
    public Transform InactiveSpring;

    [Tooltip("Optional spring Y scales for Mag B (leave empty to share SpringScales from Mag A).")]
    public float[] InactiveSpringScales;

    // Runtime State
    private FVRLoadedRound[] m_inactiveRounds;
    /// <summary>
    /// Only entries 0 to this count minus one of m_inactiveRounds are loaded; the last of them is
    /// shown on the first inactive display bullet.
    /// </summary>
    private int m_inactiveNumRounds;
    /// <summary>
    /// Mag B's display bullet positions captured in Awake, used as the unshifted positions for
    /// oscillation and exchanged with the base m_DisplayStartPositions on every flip.
    /// </summary>
    private Vector3[] m_inactiveDisplayStartPositions;
    /// <summary>
    /// Child named InsertionTarget beside the first display bullet; it is reparented on each flip
    /// so it follows the mag on top.
    /// </summary>
    private Transform m_insertionTarget;
    /// <summary>
    /// False means Mag A is on top; every flip toggles it, and the pivot pose is chosen from it.
    /// </summary>
    private bool m_isSideBActive;
    private bool m_isFlipping;
    private Vector3 m_flipStartPos;
    private Quaternion m_flipStartRot;
    private Vector3 m_flipTargetPos;
    private Quaternion m_flipTargetRot;
    /// <summary>
    /// Flip progress from 0 to 1; a value of 1 with m_isFlipping false means the pivot is at rest.
    /// </summary>
    private float m_flipLerp = 1f;

    /// <summary>
    /// Editor helper: pose FlipPivot in the scene, then run this to store its current local pose;
    /// localEulerAngles returns values from 0 to 360, which Quaternion.Euler reads the same way.
    /// </summary>
    [ContextMenu("Capture State A From FlipPivot")]
    public void CaptureStateA()
    {
        if (FlipPivot == null)
        {
            Debug.LogError("[MagTapeFix] Assign FlipPivot before capturing State A.");
            return;
        }
        StateALocalPos = FlipPivot.localPosition;
        StateALocalEuler = FlipPivot.localEulerAngles;
    }

    [ContextMenu("Capture State B From FlipPivot")]
    public void CaptureStateB()
    {
        if (FlipPivot == null)
        {
            Debug.LogError("[MagTapeFix] Assign FlipPivot before capturing State B.");
            return;
        }
        StateBLocalPos = FlipPivot.localPosition;
        StateBLocalEuler = FlipPivot.localEulerAngles;
    }

    /// <summary>
    /// Order matters: the inactive arrays must exist before PreloadSideBDefault fills them, and the
    /// pivot is snapped to State A (m_isSideBActive starts false) before Mag B's display is drawn
    /// from its preloaded rounds.
    /// </summary>
    public override void Awake()
    {
        base.Awake();
        // The insertion target is only found when it is a sibling of DisplayBullets[0] under the
        // same parent.
        if (DisplayBullets != null && DisplayBullets.Length > 0 && DisplayBullets[0] != null && DisplayBullets[0].transform.parent != null)
        {
            m_insertionTarget = DisplayBullets[0].transform.parent.Find("InsertionTarget");
        }
        InitInactiveStorage();
        PreloadSideBDefault();
        ApplyFlipStateImmediate();
        UpdateInactiveDisplay();
        if (FlipPivot == null)
        {
            Debug.LogError("[MagTapeFix] FlipPivot is not assigned on " + gameObject.name);
        }
    }

    /// <summary>
    /// Bottom storage is sized to m_capacity, which bounds every later fill of it. A start position
    /// is kept per display bullet; null entries keep Vector3.zero.
    /// </summary>
    private void InitInactiveStorage()
    {
        m_inactiveRounds = new FVRLoadedRound[m_capacity];
        if (InactiveDisplayBullets != null)
        {
            m_inactiveDisplayStartPositions = new Vector3[InactiveDisplayBullets.Length];
            for (int i = 0; i < InactiveDisplayBullets.Length; i++)
            {
                if (InactiveDisplayBullets[i] != null)
                {
                    m_inactiveDisplayStartPositions[i] = InactiveDisplayBullets[i].transform.localPosition;
                }
            }
        }
        else
        {
            m_inactiveDisplayStartPositions = new Vector3[0];
        }
    }

    /// <summary>
    /// Fills Mag B from its own pattern, or from DefaultLoadingPattern when its own is null or
    /// empty and mirroring is on. Rounds follow the pattern's classes in order, with mesh, material
    /// and prefab looked up through AM for this mag's RoundType. Example: a 40-entry pattern in a
    /// 30-round mag loads 30 rounds; an empty pattern leaves the count at 0.
    /// </summary>
    private void PreloadSideBDefault()
    {
        m_inactiveNumRounds = 0;
        var pattern = SecondaryDefaultLoadingPattern;
        if ((pattern == null || pattern.Classes == null || pattern.Classes.Length == 0) && MirrorDefaultPatternForSideB)
        {
            pattern = DefaultLoadingPattern;
        }
        if (pattern != null && pattern.Classes != null)
        {
            int count = Mathf.Min(pattern.Classes.Length, m_capacity);
            for (int i = 0; i < count; i++)
            {
                FireArmRoundClass roundClass = pattern.Classes[i];
                FVRLoadedRound round = new FVRLoadedRound();
                round.LR_Class = roundClass;
                round.LR_Mesh = AM.GetRoundMesh(RoundType, roundClass);
                round.LR_Material = AM.GetRoundMaterial(RoundType, roundClass);
                round.LR_ObjectWrapper = AM.GetRoundSelfPrefab(RoundType, roundClass);
                m_inactiveRounds[m_inactiveNumRounds] = round;
                m_inactiveNumRounds++;
            }
        }
    }

    /// <summary>
    /// The duplicate gets new storage and new FVRLoadedRound objects copied from this mag's bottom
    /// rounds, capped by this count, this array's length and the duplicate's capacity. Null or
    /// mesh-less entries are skipped and later ones move down, so 3 rounds with a mesh-less middle
    /// one copy as 2. The side flag is then copied, visuals are swapped when Side B is set, and the
    /// pivot and both displays are refreshed.
    /// </summary>
    public override GameObject DuplicateFromSpawnLock(FVRViveHand hand)
    {
        GameObject dupObject = base.DuplicateFromSpawnLock(hand);
        if (dupObject != null)
        {
            MagTapeFix dupMag = dupObject.GetComponent<MagTapeFix>();
            if (dupMag != null)
            {
                if (dupMag.m_inactiveRounds == null || dupMag.m_inactiveRounds.Length != dupMag.m_capacity)
                {
                    dupMag.InitInactiveStorage();
                }
                dupMag.m_inactiveRounds = new FVRLoadedRound[dupMag.m_capacity];
                dupMag.m_inactiveNumRounds = 0;
                if (m_inactiveRounds != null)
                {
                    int count = Mathf.Min(m_inactiveNumRounds, Mathf.Min(m_inactiveRounds.Length, dupMag.m_capacity));
                    for (int i = 0; i < count; i++)
                    {
                        if (m_inactiveRounds[i] != null && m_inactiveRounds[i].LR_Mesh != null)
                        {
                            FVRLoadedRound dupRound = new FVRLoadedRound();
                            dupRound.LR_Class = m_inactiveRounds[i].LR_Class;
                            dupRound.LR_Mesh = m_inactiveRounds[i].LR_Mesh;
                            dupRound.LR_Material = m_inactiveRounds[i].LR_Material;
                            dupRound.LR_ObjectWrapper = m_inactiveRounds[i].LR_ObjectWrapper;
                            dupMag.m_inactiveRounds[dupMag.m_inactiveNumRounds] = dupRound;
                            dupMag.m_inactiveNumRounds++;
                        }
                    }
                }
                dupMag.m_isSideBActive = m_isSideBActive;
                if (dupMag.m_isSideBActive)
                {
                    dupMag.SwapVisualReferences();
                }
                dupMag.ApplyFlipStateImmediate();
                dupMag.UpdateBulletDisplay();
                dupMag.UpdateInactiveDisplay();
            }
        }
        return dupObject;
    }

    /// <summary>
    /// Flip input is read only while the mag is free, not in a quickbelt slot, and not linked
    /// through GetMagParent or GetMagChild. Streamlined hands use AX, or BY with the option on;
    /// other hands need a touchpad press pushed more than 0.25 from centre and within 45 degrees of
    /// left or right, so presses near up or down never flip.
    /// </summary>
    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);
        if (hand == null || State != MagazineState.Free || QuickbeltSlot != null)
        {
            return;
        }
        if (GetMagParent() != null || GetMagChild() != null)
        {
            return;
        }
        bool flip = false;
        if (hand.IsInStreamlinedMode)
        {
            if (StreamlinedUseBYToFlip)
            {
                if (hand.Input.BYButtonDown)
                {
                    flip = true;
                }
            }
            else if (hand.Input.AXButtonDown)
            {
                flip = true;
            }
        }
        else if (hand.Input.TouchpadDown && hand.Input.TouchpadAxes.magnitude > 0.25f)
        {
            if (Vector2.Angle(hand.Input.TouchpadAxes, Vector2.right) < 45f || Vector2.Angle(hand.Input.TouchpadAxes, Vector2.left) < 45f)
            {
                flip = true;
            }
        }
        if (flip)
        {
            FlipActiveSide(false);
        }
    }

    /// <summary>
    /// Exchanges every base display, follower and spring reference, plus the Uses flags, with its
    /// Inactive counterpart, so base code then animates the other physical mag. Two calls restore
    /// the original wiring. The four optional tables swap only when Mag B has its own; otherwise
    /// both sides keep Mag A's.
    /// </summary>
    protected void SwapVisualReferences()
    {
        GameObject[] tempDb = DisplayBullets;
        DisplayBullets = InactiveDisplayBullets;
        InactiveDisplayBullets = tempDb;

        MeshFilter[] tempDmf = DisplayMeshFilters;
        DisplayMeshFilters = InactiveDisplayMeshFilters;
        InactiveDisplayMeshFilters = tempDmf;

        Renderer[] tempDr = DisplayRenderers;
        DisplayRenderers = InactiveDisplayRenderers;
        InactiveDisplayRenderers = tempDr;

        Vector3[] tempStart = m_DisplayStartPositions;
        m_DisplayStartPositions = m_inactiveDisplayStartPositions;
        m_inactiveDisplayStartPositions = tempStart;

        Transform tempFollower = Follower;
        Follower = InactiveFollower;
        InactiveFollower = tempFollower;

        MeshFilter tempFmf = FollowerMeshFilter;
        FollowerMeshFilter = InactiveFollowerMeshFilter;
        InactiveFollowerMeshFilter = tempFmf;

        Transform tempSpring = Spring;
        Spring = InactiveSpring;
        InactiveSpring = tempSpring;

        bool tempUF = UsesFollower;
        UsesFollower = UsesInactiveFollower;
        UsesInactiveFollower = tempUF;

        bool tempUFR = UsesFollowerRotation;
        UsesFollowerRotation = UsesInactiveFollowerRotation;
        UsesInactiveFollowerRotation = tempUFR;

        bool tempUFM = UsesFollowerMeshSwapping;
        UsesFollowerMeshSwapping = UsesInactiveFollowerMeshSwapping;
        UsesInactiveFollowerMeshSwapping = tempUFM;

        bool tempUS = UsesSpring;
        UsesSpring = UsesInactiveSpring;
        UsesInactiveSpring = tempUS;

        if (InactiveFollowerPositions != null && InactiveFollowerPositions.Length > 0)
        {
            Vector3[] tempFP = FollowerPositions;
            FollowerPositions = InactiveFollowerPositions;
            InactiveFollowerPositions = tempFP;
        }

        if (InactiveFollowerEulers != null && InactiveFollowerEulers.Length > 0)
        {
            Vector3[] tempFE = FollowerEulers;
            FollowerEulers = InactiveFollowerEulers;
            InactiveFollowerEulers = tempFE;
        }

        if (InactiveFollowerMeshes != null && InactiveFollowerMeshes.Length > 0)
        {
            Mesh[] tempFM = FollowerMeshes;
            FollowerMeshes = InactiveFollowerMeshes;
            InactiveFollowerMeshes = tempFM;
        }

        if (InactiveSpringScales != null && InactiveSpringScales.Length > 0)
        {
            float[] tempSS = SpringScales;
            SpringScales = InactiveSpringScales;
            InactiveSpringScales = tempSS;
        }

        // The insertion target moves under the new top mag's bullet parent, goes to its first
        // stored start position (or the bullet's current position when none is stored), and takes
        // that bullet's rotation.
        if (m_insertionTarget != null && DisplayBullets != null && DisplayBullets.Length > 0 && DisplayBullets[0] != null)
        {
            m_insertionTarget.SetParent(DisplayBullets[0].transform.parent);
            if (m_DisplayStartPositions != null && m_DisplayStartPositions.Length > 0)
            {
                m_insertionTarget.localPosition = m_DisplayStartPositions[0];
            }
            else
            {
                m_insertionTarget.localPosition = DisplayBullets[0].transform.localPosition;
            }
            m_insertionTarget.localRotation = DisplayBullets[0].transform.localRotation;
        }
    }

    /// <summary>
    /// SmoothStep eases both ends of the motion: at progress 0.5 the pivot is halfway, and at 0.25
    /// it is about 16 percent along. Progress is clamped to 1 and the flag cleared in the same
    /// frame that writes the final pose.
    /// </summary>
    public override void FVRUpdate()
    {
        base.FVRUpdate();
        if (m_isFlipping && FlipPivot != null)
        {
            m_flipLerp += Time.deltaTime * FlipSpeed;
            if (m_flipLerp >= 1f)
            {
                m_flipLerp = 1f;
                m_isFlipping = false;
            }
            float t = Mathf.SmoothStep(0f, 1f, m_flipLerp);
            FlipPivot.localPosition = Vector3.Lerp(m_flipStartPos, m_flipTargetPos, t);
            FlipPivot.localRotation = Quaternion.Slerp(m_flipStartRot, m_flipTargetRot, t);
        }
    }

    /// <summary>
    /// With easy mag loading on, the bottom opening is also checked: when the other hand holds a
    /// weapon of the same MagazineType whose mount is within 0.15 m of BottomRoundEjectionPos, the
    /// mag's colliders move to the NoCol layer and it is marked non-physical for loading.
    /// </summary>
    public override void FVRFixedUpdate()
    {
        base.FVRFixedUpdate();
        if (IsHeld && GM.Options.ControlOptions.UseEasyMagLoading && BottomRoundEjectionPos != null && m_hand != null && m_hand.OtherHand != null && m_hand.OtherHand.CurrentInteractable != null && m_hand.OtherHand.CurrentInteractable is FVRFireArm)
        {
            FVRFireArm otherArm = m_hand.OtherHand.CurrentInteractable as FVRFireArm;
            if (otherArm.MagazineType == MagazineType && otherArm.GetMagMountPos(IsBeltBox) != null)
            {
                float dist = Vector3.Distance(BottomRoundEjectionPos.position, otherArm.GetMagMountPos(IsBeltBox).position);
                if (dist <= 0.15f)
                {
                    SetAllCollidersToLayer(false, "NoCol");
                    IsNonPhysForLoad = true;
                }
            }
        }
    }

    /// <summary>
    /// Swaps the round arrays and counts, toggles the side, then swaps visual references; that swap
    /// must come before UpdateBulletDisplay, or the base would draw the new top rounds into the old
    /// top mag's meshes. An instant flip snaps the pivot with no sound, as the bottom trigger does;
    /// otherwise the flip sound plays and the pivot animates.
    /// </summary>
    public void FlipActiveSide(bool instant)
    {
        FVRLoadedRound[] tempRounds = LoadedRounds;
        int tempNum = m_numRounds;

        LoadedRounds = m_inactiveRounds;
        m_numRounds = m_inactiveNumRounds;

        m_inactiveRounds = tempRounds;
        m_inactiveNumRounds = tempNum;

        m_isSideBActive = !m_isSideBActive;

        SwapVisualReferences();

        if (!instant && FlipSoundEvent != null)
        {
            SM.PlayGenericSound(FlipSoundEvent, transform.position);
        }

        if (instant)
        {
            ApplyFlipStateImmediate();
        }
        else
        {
            StartFlipAnimation();
        }

        UpdateBulletDisplay();
        UpdateInactiveDisplay();

        if (EnableDebugLogging)
        {
            Debug.Log("[MagTapeFix] Flipped active side. SideBActive=" + m_isSideBActive + ", TopRounds=" + m_numRounds + ", BottomRounds=" + m_inactiveNumRounds);
        }
    }

    /// <summary>
    /// Starts from the pivot's current pose, so flipping again mid-animation turns back from where
    /// it is instead of jumping.
    /// </summary>
    private void StartFlipAnimation()
    {
        if (FlipPivot == null)
        {
            return;
        }
        m_flipStartPos = FlipPivot.localPosition;
        m_flipStartRot = FlipPivot.localRotation;

        if (m_isSideBActive)
        {
            m_flipTargetPos = StateBLocalPos;
            m_flipTargetRot = Quaternion.Euler(StateBLocalEuler);
        }
        else
        {
            m_flipTargetPos = StateALocalPos;
            m_flipTargetRot = Quaternion.Euler(StateALocalEuler);
        }
        m_flipLerp = 0f;
        m_isFlipping = true;
    }

    /// <summary>
    /// Also stops any running animation, so FVRUpdate cannot overwrite the snapped pose on the next
    /// frame.
    /// </summary>
    private void ApplyFlipStateImmediate()
    {
        if (FlipPivot == null)
        {
            return;
        }
        m_isFlipping = false;
        m_flipLerp = 1f;
        if (m_isSideBActive)
        {
            FlipPivot.localPosition = StateBLocalPos;
            FlipPivot.localRotation = Quaternion.Euler(StateBLocalEuler);
        }
        else
        {
            FlipPivot.localPosition = StateALocalPos;
            FlipPivot.localRotation = Quaternion.Euler(StateALocalEuler);
        }
    }

    /// <summary>
    /// Redraws the bottom mag from m_inactiveRounds and m_inactiveNumRounds; it does nothing when
    /// Mag B has no display bullet array.
    /// </summary>
    public void UpdateInactiveDisplay()
    {
        if (InactiveDisplayBullets == null)
        {
            return;
        }

        // 1. Cartridge Meshes Visibility & Materials
        if (HideAllProxies)
        {
            for (int i = 0; i < InactiveDisplayBullets.Length; i++)
            {
                if (InactiveDisplayBullets[i] != null)
                {
                    InactiveDisplayBullets[i].SetActive(false);
                }
            }
        }
        else
        {
            // Display slot j shows round count-1-j. Example: 3 rounds on 5 bullets shows rounds 2,
            // 1 and 0 on bullets 0 to 2 and hides bullets 3 and 4. roundIndex also steps down for
            // null bullets, so slots and rounds stay aligned.
            int roundIndex = m_inactiveNumRounds - 1;
            for (int j = 0; j < InactiveDisplayBullets.Length; j++)
            {
                if (InactiveDisplayBullets[j] != null)
                {
                    if (j >= m_inactiveNumRounds || roundIndex < 0 || m_inactiveRounds[roundIndex] == null)
                    {
                        InactiveDisplayBullets[j].SetActive(false);
                    }
                    else
                    {
                        InactiveDisplayBullets[j].SetActive(true);
                        // Mesh filters and renderers are matched to bullets by index and skipped
                        // where their arrays are shorter or the entry is null.
                        if (InactiveDisplayMeshFilters != null && j < InactiveDisplayMeshFilters.Length && InactiveDisplayMeshFilters[j] != null)
                        {
                            InactiveDisplayMeshFilters[j].mesh = m_inactiveRounds[roundIndex].LR_Mesh;
                        }
                        if (InactiveDisplayRenderers != null && j < InactiveDisplayRenderers.Length && InactiveDisplayRenderers[j] != null)
                        {
                            InactiveDisplayRenderers[j].material = m_inactiveRounds[roundIndex].LR_Material;
                        }
                    }
                }
                roundIndex--;
            }
        }

        // 2. Oscillation Animation X-Offset
        if (DoesDisplayXOscillate && m_inactiveDisplayStartPositions != null)
        {
            // An odd round count mirrors each bullet's X offset, and an even count restores the
            // stored positions; with 5 rounds, a bullet stored at x 0.004 goes to x -0.004. Only
            // bullets that have a stored position are moved.
            int storedCount = Mathf.Min(InactiveDisplayBullets.Length, m_inactiveDisplayStartPositions.Length);
            if (m_inactiveNumRounds % 2 == 1)
            {
                for (int k = 0; k < storedCount; k++)
                {
                    if (InactiveDisplayBullets[k] != null)
                    {
                        InactiveDisplayBullets[k].transform.localPosition = new Vector3(m_inactiveDisplayStartPositions[k].x * -1f, m_inactiveDisplayStartPositions[k].y, m_inactiveDisplayStartPositions[k].z);
                    }
                }
            }
            else
            {
                for (int l = 0; l < storedCount; l++)
                {
                    if (InactiveDisplayBullets[l] != null)
                    {
                        InactiveDisplayBullets[l].transform.localPosition = m_inactiveDisplayStartPositions[l];
                    }
                }
            }
        }

        // 3. Inactive Follower Position & Mesh Swapping
        if (UsesInactiveFollower && InactiveFollower != null)
        {
            // Tables are indexed by the bottom round count clamped to the table's range, so with
            // 31 follower positions a 30-round count uses entry 30, and any larger count also uses
            // entry 30. When mesh swapping is on and meshes exist, only the mesh changes and the
            // position is left as it is.
            Vector3[] followerTargetPos = (InactiveFollowerPositions != null && InactiveFollowerPositions.Length > 0) ? InactiveFollowerPositions : FollowerPositions;
            Mesh[] followerTargetMeshes = (InactiveFollowerMeshes != null && InactiveFollowerMeshes.Length > 0) ? InactiveFollowerMeshes : FollowerMeshes;

            if (UsesInactiveFollowerMeshSwapping && InactiveFollowerMeshFilter != null && followerTargetMeshes != null && followerTargetMeshes.Length > 0)
            {
                InactiveFollowerMeshFilter.mesh = followerTargetMeshes[Mathf.Clamp(m_inactiveNumRounds, 0, followerTargetMeshes.Length - 1)];
            }
            else if (followerTargetPos != null && followerTargetPos.Length > 0)
            {
                InactiveFollower.localPosition = followerTargetPos[Mathf.Clamp(m_inactiveNumRounds, 0, followerTargetPos.Length - 1)];
            }
        }

        // 4. Inactive Follower Rotation
        if (UsesInactiveFollowerRotation && InactiveFollower != null)
        {
            // Rotation is set apart from position, from Mag B's Euler table or from Mag A's when
            // Mag B has none, using the same clamped index.
            Vector3[] followerTargetEulers = (InactiveFollowerEulers != null && InactiveFollowerEulers.Length > 0) ? InactiveFollowerEulers : FollowerEulers;
            if (followerTargetEulers != null && followerTargetEulers.Length > 0)
            {
                InactiveFollower.localEulerAngles = followerTargetEulers[Mathf.Clamp(m_inactiveNumRounds, 0, followerTargetEulers.Length - 1)];
            }
        }

        // 5. Inactive Spring Scaling
        if (UsesInactiveSpring && InactiveSpring != null)
        {
            // Only the Y scale follows the table; X and Z keep the spring's current values.
            float[] springTargetScales = (InactiveSpringScales != null && InactiveSpringScales.Length > 0) ? InactiveSpringScales : SpringScales;
            if (springTargetScales != null && springTargetScales.Length > 0)
            {
                InactiveSpring.localScale = new Vector3(
                    InactiveSpring.localScale.x,
                    springTargetScales[Mathf.Clamp(m_inactiveNumRounds, 0, springTargetScales.Length - 1)],
                    InactiveSpring.localScale.z
                );
            }
        }
    }
}
