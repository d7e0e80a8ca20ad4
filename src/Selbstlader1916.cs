/*
 * Extends the closed-bolt rifle with a swing-open trigger guard that gates the magazine well,
 * hold-open tabs, a slingshot bolt release and a bolt wedge on safe, plus an inspector command
 * that copies settings from another rifle component on the same object. Awake links the guard and
 * tab helpers back to this weapon, caches the magwell colliders and starts with them disabled, and
 * OnTriggerGuardOpened and OnTriggerGuardClosed toggle them afterwards. Each FVRUpdate decides the
 * bolt wedge and may rewrite the current fire selector mode to Safe just for the base update, then
 * restores it and watches bolt state edges to reset the tab latch. UpdateInteraction wraps the
 * base interaction in the same Safe swap while the guard blocks fire and reads the firing hand's
 * button to swing the guard. LoadMag works with the guard state so a bolt held open during a
 * reload is released by closing the guard.
 */
using System;
using System.Reflection;
using UnityEngine;
using FistVR;

/// <summary>
/// Custom modification of ClosedBoltWeapon for the Selbstlader 1916.
/// 
/// FEATURES & BEHAVIORS:
/// 1. TRIGGER GUARD LATCH: Main hand AX/Touchpad opens (and optionally closes) the trigger guard.
///    While closed, the magwell interactions are locked. Optionally, closing it
///    automatically releases a locked-open bolt.
/// 2. HOLD-OPEN TABS & MAIN HAND HOLD-OPEN: The side tabs or the main hand bolt catch button
///    engage the bolt hold-open.
/// 3. CLOSED-BOLT SLINGSHOT RELEASE: Grabbing an already-locked bolt and pulling it to the rear
///    resets the side tab latch.
/// 4. SAFETY BOLT WEDGE LOCK: If safety is engaged and the bolt is forward, the bolt is held
///    by the AK safety lock where it cannot open.
/// 5. MANUAL BOLT PULL SAFETY: Optionally require pushing the side tabs forward before the bolt
///    can be pulled rearward. Live fire recoil cycling stays functional.
/// 6. VISUAL LATCH ANIMATIONS: Transform animation for the front release catch.
/// </summary>
public class Selbstlader1916 : ClosedBoltWeapon
{
    [Header("Selbstlader 1916 Components")]
    [Tooltip("Reference to the pivoting trigger guard controller script.")]
    public Selbstlader1916TriggerGuard TriggerGuard;

    [Tooltip("Reference to the side hold-open tabs interactive script.")]
    public Selbstlader1916HoldOpenTabs HoldOpenTabs;

    [Tooltip("GameObject containing the FVRFireArmReloadTriggerWell collider(s).")]
    public GameObject ReloadTriggerWellObject;

    [Tooltip("GameObject containing the magazine grab trigger (such as UniversalAdvancedMagazineGrabTrigger) collider(s).")]
    public GameObject MagGrabTriggerObject;

    [Tooltip("Optional handling audio played once when grabbing the bolt while it is locked closed by the safety or unpushed hold-open tabs.")]
    public AudioEvent Audio_BoltLockedClick;

    [Header("Trigger Guard Latch Visuals")]
    [Tooltip("Optional transform for the small release catch button at the front of the trigger guard.")]
    public Transform MagLatchButtonTransform;

    /// <summary>
    /// Interactive object on the root of MagGrabTriggerObject; if it is held when the magwell
    /// locks, its grab is broken before the colliders go off.
    /// </summary>
    private FVRInteractiveObject m_magGrabInteractive;
    /// <summary>
    /// Mirrors the last SetMagWellUnlocked call; Awake sets it false.
    /// </summary>
    private bool m_isMagWellUnlocked = false;
    /// <summary>
    /// Copied from IsBoltCatchButtonHeld while the main grip drives the weapon and cleared
    /// otherwise and on EndInteraction; FVRUpdate forwards it to the tabs and IsHoldOpenEngaged ORs
    /// it in.
    /// </summary>
    private bool m_isMainHandBoltCatchHeld = false;
    /// <summary>
    /// Latch animation progress from 0 (rest) to 1 (pressed), moved toward its target by
    /// MagLatchAnimSpeed per second.
    /// </summary>
    private float m_latchLerp = 0f;
    /// <summary>
    /// Rest pose captured once in Awake; the animation always adds its offset to these values, so
    /// offsets never accumulate.
    /// </summary>
    private Vector3 m_latchStartPos;
    private Vector3 m_latchStartEuler;
    private bool m_hasInitializedLatch = false;
    /// <summary>
    /// Bolt lock state from the end of the previous FVRUpdate, used to detect the
    /// locked-to-released edge.
    /// </summary>
    private bool m_wasBoltLockedLastFrame = false;
    /// <summary>
    /// Set on every update where the bolt is not at Forward; cleared when it returns, which
    /// triggers exactly one latch reset.
    /// </summary>
    private bool m_wasBoltOutOfBattery = false;
    /// <summary>
    /// Makes Audio_BoltLockedClick play once per grab while the wedge is engaged.
    /// </summary>
    private bool m_wasBoltGrabbedWhileLocked = false;
    private bool m_wasBoltHeldLastFrame = false;
    /// <summary>
    /// Lock state sampled only on the frame a bolt grab begins; cleared whenever the bolt is not
    /// held and consumed by the slingshot check.
    /// </summary>
    private bool m_boltWasLockedWhenGrabStarted = false;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Header("Trigger Guard & Reload Behavior")]
    [Tooltip("Allows AX (Streamlined) or Touchpad Down (Classic) on the firing hand to unlatch and open the trigger guard.")]
    public bool AllowMainHandTriggerGuardOpen = true;

    [Tooltip("Allows AX (Streamlined) or Touchpad Down (Classic) on the firing hand to also close the trigger guard. Keep false to require physically pushing the trigger guard shut.")]
    public bool AllowMainHandTriggerGuardClose = false;

    [Tooltip("If true, swinging the trigger guard closed automatically releases a locked-open bolt.")]
    public bool ReleaseBoltOnTriggerGuardClose = true;

    [Tooltip("If true, grabbing an already-locked bolt and pulling it all the way to the rear slingshot-releases it and resets the hold-open tabs.")]
    public bool AllowSlingshotRelease = true;

	[Tooltip("If false, the trigger guard cannot close unless a magazine is seated.")]
	public bool CanCloseTriggerGuardWithoutMag = true;

	[Tooltip("If true, opening the trigger guard immediately ejects the seated magazine instead of waiting for the player to pull it out.")]
	public bool EjectMagOnTriggerGuardOpen = false;

	[Tooltip("If true, inserting a magazine while the trigger guard is open automatically swings the trigger guard closed.")]
	public bool AutoCloseTriggerGuardOnMagInsert = false;

	[Tooltip("If true, pulling the trigger and firing are blocked while the trigger guard is swung open.")]
	public bool BlockTriggerWhenGuardOpen = true;

	[Header("Safety & Manual Unlock Behavior")]
	[Tooltip("If true, engaging Safe locks the bolt forward when in battery (without snapping an open bolt shut).")]
	public bool LockBoltOnSafe = true;

	[Tooltip("If true, manually pulling a closed bolt rearward requires pushing the side hold-open tabs forward first (while live-fire recoil still cycles automatically).")]
	public bool RequireTabsToUnlockClosedBolt = true;

    [Tooltip("Interpolation style for the front release catch button.")]
    public InterpStyle MagLatchInterpStyle = InterpStyle.Translate;

    [Tooltip("Axis along which the front release catch button animates.")]
    public Axis MagLatchAxis = Axis.Y;

    [Tooltip("Local offset or rotation angle applied to the front release catch button when depressed/unlatched.")]
    public float MagLatchPressedOffset = 0.005f;

    [Tooltip("Animation speed for the front release catch button.")]
    public float MagLatchAnimSpeed = 12f;

    /// <summary>
    /// Both arrays start empty so SetMagWellUnlocked toggles nothing before Awake caches the real
    /// colliders.
    /// </summary>
    private Collider[] m_reloadWellColliders = new Collider[0];
    private Collider[] m_magGrabColliders = new Collider[0];

    public override void Awake()
    {
        base.Awake();

        if (TriggerGuard != null) 
        {
            // The trigger guard takes the place of the stock release button, so
            // HasMagReleaseButton is switched off whenever a guard is assigned.
            HasMagReleaseButton = false;
            // Only an empty back-reference is filled; a Weapon already set in the inspector is
            // left as it is.
            if (TriggerGuard.Weapon == null) TriggerGuard.Weapon = this;
        }

        if (HoldOpenTabs != null && HoldOpenTabs.Weapon == null) 
        {
            HoldOpenTabs.Weapon = this;
        }

        // Set the AK safety lock position to the bolt's forward point (closed position)
        // when no dedicated safety lock point is assigned.
        if (Bolt != null)
        {
            // A dedicated lock point wins; otherwise the forward point is reused so the wedge
            // holds the bolt fully closed. With neither assigned, m_boltZ_safetylock keeps its
            // existing value.
            if (Bolt.Point_Bolt_SafetyLock != null)
            {
                Bolt.m_boltZ_safetylock = Bolt.Point_Bolt_SafetyLock.localPosition.z;
            }
            else if (Bolt.Point_Bolt_Forward != null)
            {
                Bolt.Point_Bolt_SafetyLock = Bolt.Point_Bolt_Forward;
                Bolt.m_boltZ_safetylock = Bolt.Point_Bolt_Forward.localPosition.z;
            }
        }

        // Cache colliders and interactive objects to enable/disable them dynamically
        if (ReloadTriggerWellObject != null)
        {
            // includeInactive is true so colliders on disabled children are collected too and can
            // be enabled when the guard opens.
            m_reloadWellColliders = ReloadTriggerWellObject.GetComponentsInChildren<Collider>(true);
        }
        if (MagGrabTriggerObject != null)
        {
            m_magGrabColliders = MagGrabTriggerObject.GetComponentsInChildren<Collider>(true);
            // Looked up only on the root object, not its children; null leaves the grab-break step
            // in SetMagWellUnlocked skipped.
            m_magGrabInteractive = MagGrabTriggerObject.GetComponent<FVRInteractiveObject>();
        }

        // Initialize visual latch animation starting states
        if (MagLatchButtonTransform != null)
        {
            m_latchStartPos = MagLatchButtonTransform.localPosition;
            m_latchStartEuler = MagLatchButtonTransform.localEulerAngles;
            m_hasInitializedLatch = true;
        }

        // Start with components disabled (mag well locked by default)
        SetMagWellUnlocked(false);

        if (EnableDebugLogging)
        {
            Debug.Log("[Selbstlader1916] Awake completed.");
        }
    }

    /// <summary>
    /// Order matters here: the wedge decision and the selector swap must be in place before
    /// base.FVRUpdate runs and the swap undone right after it, while the latch-reset edges are
    /// checked after the base update so they see this frame's bolt movement.
    /// </summary>
    public override void FVRUpdate()
    {
        if (Bolt != null)
        {
            bool isBoltHeld = Bolt.IsHeld;
            // Sampling only on the grab edge means a slingshot counts only when the player grabbed
            // a bolt that was already locked, not one that locked during the grab.
            if (isBoltHeld && !m_wasBoltHeldLastFrame)
            {
                // Just grabbed
                m_boltWasLockedWhenGrabStarted = Bolt.IsBoltLocked();
            }
            else if (!isBoltHeld)
            {
                m_boltWasLockedWhenGrabStarted = false;
            }
            m_wasBoltHeldLastFrame = isBoltHeld;

            // Slingshot release handling
            if (AllowSlingshotRelease)
            {
                // Needs the bolt still locked and at Rear; clearing the flag afterwards limits
                // this to one latch reset per grab even if the hand stays at the rear.
                if (isBoltHeld && m_boltWasLockedWhenGrabStarted && Bolt.IsBoltLocked() && Bolt.CurPos == ClosedBolt.BoltPos.Rear)
                {
                    if (HoldOpenTabs != null)
                    {
                        HoldOpenTabs.ResetLatch();
                    }
                    m_boltWasLockedWhenGrabStarted = false; // Consume it
                }
            }
        }

        // Auto-reset side tab latch when the bolt is released.
        bool isBoltLocked = Bolt != null && Bolt.IsBoltLocked();
        // Catches a lock that released since the previous update, before the base update runs; a
        // matching check after the base update catches a release during it.
        if (m_wasBoltLockedLastFrame && !isBoltLocked && HoldOpenTabs != null && HoldOpenTabs.AutoResetWhenBoltReleases)
        {
            HoldOpenTabs.ResetLatch();
        }

        // Sync and forward manual hold open catch button interaction to tabs script
        if (HoldOpenTabs != null)
        {
            // Forwarded every frame, including false, so the tabs drop the external hold as soon
            // as the main-hand catch button is let go.
            HoldOpenTabs.SetExternalHeld(m_isMainHandBoltCatchHeld);
        }

        bool isHoldOpenEngaged = IsHoldOpenEngaged();
        // Either hold-open source is presented to the base weapon as the bolt catch button being
        // held.
        IsBoltCatchButtonHeld = isHoldOpenEngaged;

        bool safetyModeTemporarilyEngaged = false;
        // Bounds check on FireSelectorModeIndex; when it fails, no mode is swapped here or
        // restored after the base update.
        bool hasFireSelectorModes = FireSelector_Modes != null && FireSelector_Modes.Length > 0 && FireSelectorModeIndex >= 0 && FireSelectorModeIndex < FireSelector_Modes.Length;
        // Placeholder only; it is read back solely when a swap actually happened.
        ClosedBoltWeapon.FireSelectorModeType originalModeType = ClosedBoltWeapon.FireSelectorModeType.Single;

        if (Bolt != null)
        {
            // Refreshes the wedge position every update from the same points Awake used, so it
            // follows whichever point is currently assigned.
            if (Bolt.Point_Bolt_SafetyLock != null)
            {
                Bolt.m_boltZ_safetylock = Bolt.Point_Bolt_SafetyLock.localPosition.z;
            }
            else if (Bolt.Point_Bolt_Forward != null)
            {
                Bolt.m_boltZ_safetylock = Bolt.Point_Bolt_Forward.localPosition.z;
            }

            // Custom Safety & Manual Unlock handling:
            // 1. If LockBoltOnSafe is true and weapon is on Safe, a forward bolt is held at the safety-lock position.
            // 2. If RequireTabsToUnlockClosedBolt is true, a forward bolt that is not recoiling is held
            //    there until the hold-open is engaged.
            bool isForwardPosition = Bolt.m_boltZ_current >= Bolt.m_boltZ_safetylock - 0.0005f;
            // isForwardPosition allows 0.0005 of slack: with the lock at z 0.1 the bolt counts as
            // forward from 0.0995 up. A speed below -0.001 exempts the bolt from the tabs
            // requirement, which keeps recoil cycling free.
            bool isNotRecoilingBackward = Bolt.m_curBoltSpeed >= -0.001f; 
            
            bool lockOnSafe = LockBoltOnSafe && IsWeaponOnSafe();
            // Engaging the hold-open, by the tabs or the main-hand catch, lifts this requirement.
            bool needsTabsToUnlock = RequireTabsToUnlockClosedBolt && !isHoldOpenEngaged && isNotRecoilingBackward;
            
            // isForwardPosition gates both reasons, so an open bolt is never wedged or pulled
            // shut, only a bolt already at or near the lock point.
            bool shouldEngageSafetyLock = isForwardPosition && (lockOnSafe || needsTabsToUnlock);
            
            // Engage/Release the AK safety lock on the core Bolt script dynamically
            Bolt.UsesAKSafetyLock = shouldEngageSafetyLock;

            if (shouldEngageSafetyLock)
            {
                // Clamp position to exactly the safety lock position to prevent microscopic recoil or jiggling
                if (Bolt.m_boltZ_current > Bolt.m_boltZ_safetylock)
                {
                    // Only a bolt sitting forward of the lock point is moved; one within the
                    // 0.0005 slack behind it stays where it is.
                    Bolt.m_boltZ_current = Bolt.m_boltZ_safetylock;
                }

                // Temporarily switch the current fire selector mode to Safe during the base update so the
                // AK safety lock logic wedges the bolt forward.
                if (!IsWeaponOnSafe())
                {
                    // The swap happens only when the weapon is not already on Safe and the index
                    // is valid; safetyModeTemporarilyEngaged records that a restore is owed after
                    // the base update.
                    if (hasFireSelectorModes)
                    {
                        originalModeType = FireSelector_Modes[FireSelectorModeIndex].ModeType;
                        FireSelector_Modes[FireSelectorModeIndex].ModeType = ClosedBoltWeapon.FireSelectorModeType.Safe;
                        safetyModeTemporarilyEngaged = true;
                    }
                }

                // The click plays once per grab of a wedged bolt; the flag stays set until the
                // bolt is released or the wedge lifts.
                if (Bolt.IsHeld)
                {
                    if (!m_wasBoltGrabbedWhileLocked)
                    {
                        m_wasBoltGrabbedWhileLocked = true;
                        if (Audio_BoltLockedClick != null)
                        {
                            PlayAudioAsHandling(Audio_BoltLockedClick, Bolt.transform.position);
                        }
                    }
                }
                else
                {
                    // Letting go of the bolt re-arms the click for the next grab.
                    m_wasBoltGrabbedWhileLocked = false;
                }
            }
            else
            {
                m_wasBoltGrabbedWhileLocked = false;
            }
        }

        // Run the base Closed Bolt Weapon update
        base.FVRUpdate();

        // Restore safety selector state
        if (safetyModeTemporarilyEngaged)
        {
            // originalModeType holds the real mode read before the swap, so the selector is back
            // to its true state before anything outside the base update reads it.
            if (hasFireSelectorModes)
            {
                FireSelector_Modes[FireSelectorModeIndex].ModeType = originalModeType;
            }
        }

        // The bolt's lock state after the base update; it becomes next update's
        // m_wasBoltLockedLastFrame.
        bool isBoltNowLocked = Bolt != null && Bolt.IsBoltLocked();
        // Only the Forward position counts as in battery; any other position marks the bolt as out
        // of battery below.
        bool isBoltNowInBattery = Bolt != null && Bolt.CurPos == ClosedBolt.BoltPos.Forward;

        // Track the bolt leaving battery and reset the tab latch once it returns forward.
        if (Bolt != null)
        {
            if (!isBoltNowInBattery)
            {
                // Bolt is out of battery
                m_wasBoltOutOfBattery = true;
            }
            else if (m_wasBoltOutOfBattery)
            {
                // Bolt closed forward again (new round in chamber) — re-arm catch button latch
                m_wasBoltOutOfBattery = false;
                // Skipped while the tabs themselves are held, so the latch is not reset under the
                // player's hand.
                if (HoldOpenTabs != null && HoldOpenTabs.AutoResetWhenBoltReleases && !HoldOpenTabs.IsHeld)
                {
                    HoldOpenTabs.ResetLatch();
                }
            }
        }

        // Reliably catch bolt release / ejection pop-back
        if (m_wasBoltLockedLastFrame && !isBoltNowLocked && HoldOpenTabs != null && HoldOpenTabs.AutoResetWhenBoltReleases)
        {
            // Uses the same last-update lock state as the earlier check, so a release seen before
            // the base update can reset the latch here a second time.
            HoldOpenTabs.ResetLatch();
        }

        m_wasBoltLockedLastFrame = isBoltNowLocked;

        // Hold the trigger forward while on safe or blocked by the trigger guard
        if (HasTrigger && Trigger != null)
        {
            // Applied after the base update so it overrides any trigger pose set earlier this
            // update, keeping the trigger forward on Safe or with the guard open.
            if (IsWeaponOnSafe() || IsTriggerGuardBlockingFire())
            {
                SetAnimatedComponent(Trigger, Trigger_ForwardValue, TriggerInterpStyle, TriggerAxis);
            }
        }

        UpdateLatchVisuals();
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        // Temporarily report Safe to the base interaction logic while the
        // trigger guard is open, so the trigger is disabled.
        bool isGuardOpen = IsTriggerGuardBlockingFire();
        // Same bounds check as in FVRUpdate; an invalid index means the trigger is not blocked
        // through the selector.
        bool hasFireSelectorModes = FireSelector_Modes != null && FireSelector_Modes.Length > 0 && FireSelectorModeIndex >= 0 && FireSelectorModeIndex < FireSelector_Modes.Length;
        ClosedBoltWeapon.FireSelectorModeType originalModeType = ClosedBoltWeapon.FireSelectorModeType.Single;
        int originalModeIndex = FireSelectorModeIndex;
        if (isGuardOpen)
        {
            if (hasFireSelectorModes)
            {
                originalModeType = FireSelector_Modes[FireSelectorModeIndex].ModeType;
                // The real mode is saved first and written back to the same slot right after
                // base.UpdateInteraction, even if the selector moved in between.
                FireSelector_Modes[FireSelectorModeIndex].ModeType = ClosedBoltWeapon.FireSelectorModeType.Safe;
            }
        }

        base.UpdateInteraction(hand);

        // Restore selector mode
        if (isGuardOpen)
        {
            if (hasFireSelectorModes)
            {
                FireSelector_Modes[originalModeIndex].ModeType = originalModeType;

                // Require the trigger to be released again if it is still held
                if (hand != null && hand.Input.TriggerFloat >= TriggerResetThreshold)
                {
                    // Applied only while the guard is open and the hand's trigger is at or past
                    // TriggerResetThreshold; a lightly touched trigger leaves the flag unchanged.
                    m_hasTriggeredUpSinceBegin = false;
                }
            }
        }

        // Only when IsAltHeld is false does the hand drive the catch button and the guard;
        // otherwise the main-hand catch is cleared.
        if (!IsAltHeld && hand != null)
        {
            // Read after the base interaction has run, so it reflects this frame's input.
            m_isMainHandBoltCatchHeld = IsBoltCatchButtonHeld;

            if (TriggerGuard != null)
            {
                bool axisPress = false;
                if (hand.IsInStreamlinedMode)
                {
                    if (hand.Input.AXButtonDown) axisPress = true;
                }
                else
                {
                    // Classic mode needs a press deflected more than 0.2 and within 45 degrees of
                    // straight down: axes (0.3, -0.5) have magnitude about 0.58 and sit about 31
                    // degrees off down, so they count.
                    if (hand.Input.TouchpadDown && hand.Input.TouchpadAxes.magnitude > 0.2f && Vector2.Angle(hand.Input.TouchpadAxes, Vector2.down) <= 45f)
                    {
                        axisPress = true;
                    }
                }

                // The else-if keeps one press to one action: it opens a closed guard or closes an
                // open one, each only if its flag allows, so with AllowMainHandTriggerGuardClose
                // false a press on an open guard does nothing.
                if (axisPress)
                {
                    // Toggle based on allowed flags and current open state
                    if (!TriggerGuard.IsOpen && AllowMainHandTriggerGuardOpen)
                    {
                        TriggerGuard.SetOpen(true);
                    }
                    else if (TriggerGuard.IsOpen && AllowMainHandTriggerGuardClose)
                    {
                        TriggerGuard.SetOpen(false);
                    }
                }
            }
        }
        else
        {
            m_isMainHandBoltCatchHeld = false;
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        // Cleared before the base call so the catch does not stay held after the hand lets go; the
        // next FVRUpdate forwards false to the tabs.
        m_isMainHandBoltCatchHeld = false;
        base.EndInteraction(hand);
    }

    public override void LoadMag(FVRFireArmMagazine mag)
    {
        bool guardWasOpen = TriggerGuard != null && TriggerGuard.IsOpen;
        // With the guard open and bolt release on close enabled, the two flags below are cleared
        // for the duration of base.LoadMag, leaving the bolt release to OnTriggerGuardClosed;
        // auto-close skips this because it closes the guard right after.
        bool suppressBoltReleaseForInsertion = guardWasOpen && ReleaseBoltOnTriggerGuardClose && !AutoCloseTriggerGuardOnMagInsert;
        // Saved so the restore below puts back the exact inspector values.
        bool oldBoltLocksEmpty = BoltLocksWhenNoMagazineFound;
        bool oldBoltDrops = BoltDropsWhenMagazineInserted;

        if (suppressBoltReleaseForInsertion)
        {
            BoltLocksWhenNoMagazineFound = false;
            BoltDropsWhenMagazineInserted = false;
        }

        base.LoadMag(mag);

        if (suppressBoltReleaseForInsertion)
        {
            BoltLocksWhenNoMagazineFound = oldBoltLocksEmpty;
            BoltDropsWhenMagazineInserted = oldBoltDrops;
        }

        if (EnableDebugLogging) Debug.Log("[Selbstlader1916] Magazine loaded.");

        // guardWasOpen already implies TriggerGuard is set, so this call never runs with a null
        // guard.
        if (AutoCloseTriggerGuardOnMagInsert && guardWasOpen)
        {
            TriggerGuard.SetOpen(false);
        }
    }

    public override void EjectMag(bool PhysicalRelease = false)
    {
        // Only adds a debug log to the base ejection.
        base.EjectMag(PhysicalRelease);
        if (EnableDebugLogging) Debug.Log("[Selbstlader1916] Magazine ejected.");
    }

    // Public accessors
    public bool IsHoldOpenEngaged()
    {
        bool tabsEngaged = HoldOpenTabs != null && HoldOpenTabs.IsHoldOpenEngaged();
        // True if either the main-hand catch or the tabs hold the bolt open; no tabs means only
        // the catch button counts.
        return m_isMainHandBoltCatchHeld || tabsEngaged;
    }

    public bool IsTriggerGuardBlockingFire()
    {
        // False whenever no guard is assigned, so a rifle without a guard never has its trigger
        // blocked this way.
        return BlockTriggerWhenGuardOpen && TriggerGuard != null && TriggerGuard.IsOpen;
    }

    public bool CanCloseTriggerGuard()
    {
        if (CanCloseTriggerGuardWithoutMag) return true;
        // With CanCloseTriggerGuardWithoutMag false, the guard can close only while a magazine is
        // seated.
        return Magazine != null;
    }

    public void OnTriggerGuardOpened()
    {
        // The well is unlocked before any ejection so the magazine leaves through an enabled well.
        SetMagWellUnlocked(true);
        if (EjectMagOnTriggerGuardOpen && Magazine != null)
        {
            EjectMag(false);
        }
        if (EnableDebugLogging) Debug.Log("[Selbstlader1916] Trigger guard opened, magwell unlocked.");
    }

    public void OnTriggerGuardClosed()
    {
        SetMagWellUnlocked(false);
        // Only a locked bolt is released; the tabs are reset first so they are not left latched
        // when the bolt goes forward.
        if (ReleaseBoltOnTriggerGuardClose && Bolt != null && Bolt.IsBoltLocked())
        {
            if (HoldOpenTabs != null && HoldOpenTabs.AutoResetWhenBoltReleases)
            {
                HoldOpenTabs.ResetLatch();
            }
            Bolt.ReleaseBolt();
        }
        if (EnableDebugLogging) Debug.Log("[Selbstlader1916] Trigger guard closed, magwell locked.");
    }

    public void SetMagWellUnlocked(bool unlocked)
    {
        m_isMagWellUnlocked = unlocked;

        // Cut active magazine-hand grabs first so a held mag doesn't keep streaming from
        // the interactive object that we're about to disable, then toggle the colliders.
        if (!unlocked && m_magGrabInteractive != null && m_magGrabInteractive.IsHeld)
        {
            // The grab is broken before the colliders are disabled so a held magazine is not left
            // attached to an interactive object that is switching off.
            m_magGrabInteractive.ForceBreakInteraction();
        }

        // Null entries, such as destroyed colliders, are skipped; both arrays get the same enabled
        // state.
        for (int i = 0; i < m_reloadWellColliders.Length; i++)
        {
            if (m_reloadWellColliders[i] != null)
            {
                m_reloadWellColliders[i].enabled = unlocked;
            }
        }

        for (int i = 0; i < m_magGrabColliders.Length; i++)
        {
            if (m_magGrabColliders[i] != null)
            {
                m_magGrabColliders[i].enabled = unlocked;
            }
        }
    }

    public bool IsMagWellUnlocked()
    {
        return m_isMagWellUnlocked;
    }

    private void UpdateLatchVisuals()
    {
        // Nothing animates until Awake has captured the rest pose.
        if (!m_hasInitializedLatch || MagLatchButtonTransform == null) return;

        // Open when guard is open or physically held
        float targetLerp = (TriggerGuard != null && (TriggerGuard.IsOpen || TriggerGuard.IsHeld)) ? 1f : 0f;
        // MoveTowards gives a fixed speed: at 12 per second and 60 frames per second each frame
        // moves 0.2, so a full press or release takes five frames.
        m_latchLerp = Mathf.MoveTowards(m_latchLerp, targetLerp, Time.deltaTime * MagLatchAnimSpeed);

        Vector3 axis = GetAxisVector(MagLatchAxis);

        if (MagLatchInterpStyle == InterpStyle.Translate)
        {
            // In Translate style the offset is in local units along the axis, 0.005 by default.
            MagLatchButtonTransform.localPosition = m_latchStartPos + (axis * (MagLatchPressedOffset * m_latchLerp));
        }
        else // Rotate
        {
            // In Rotate style the same value is added to the local Euler angles, so it is read as
            // degrees.
            MagLatchButtonTransform.localEulerAngles = m_latchStartEuler + (axis * (MagLatchPressedOffset * m_latchLerp));
        }
    }

    private Vector3 GetAxisVector(Axis axis)
    {
        if (axis == Axis.X) return Vector3.right;
        if (axis == Axis.Y) return Vector3.up;
        // Any value other than X or Y falls back to the local Z axis.
        return Vector3.forward;
    }

    /// <summary>
    /// Editor helper to automatically copy all settings from an existing sibling ClosedBoltWeapon component
    /// to this component (by right-clicking this component in the inspector and choosing "Copy Existing ClosedBoltWeapon Component"),
    /// and binds all child weapon/magazine/firing-pin components to this new component.
    /// </summary>
    [ContextMenu("Copy Existing ClosedBoltWeapon Component")]
    public void CopyExistingClosedBoltWeaponComponent()
    {
        // Takes the first other ClosedBoltWeapon in component order; this component is skipped so
        // it never copies from itself.
        ClosedBoltWeapon[] weapons = GetComponents<ClosedBoltWeapon>();
        ClosedBoltWeapon originalWeapon = null;
        for (int i = 0; i < weapons.Length; i++)
        {
            if (weapons[i] != null && weapons[i] != this)
            {
                originalWeapon = weapons[i];
                break;
            }
        }

        if (originalWeapon == null)
        {
            Debug.LogError("[Selbstlader1916] No sibling ClosedBoltWeapon component found on this GameObject to copy from.");
            return;
        }

        // Copy all serialized instance fields
        Type type = typeof(ClosedBoltWeapon);
        // Walks from ClosedBoltWeapon up to, but not including, MonoBehaviour, so the fields
        // declared in this class, such as TriggerGuard and the option flags, are never
        // overwritten.
        while (type != null && type != typeof(MonoBehaviour))
        {
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo f = fields[i];
                // Static fields and fields marked NonSerialized are skipped.
                if (f.IsStatic || f.IsNotSerialized) continue;
                // Public fields and private ones marked SerializeField are copied, so private
                // runtime state without that attribute is left alone.
                if (f.IsPublic || Attribute.IsDefined(f, typeof(SerializeField)))
                {
                    object val = f.GetValue(originalWeapon);
                    // Reference-type values such as arrays and component references are assigned
                    // as the same object, so both components share them until the old one is
                    // removed.
                    f.SetValue(this, val);
                }
            }
            type = type.BaseType;
        }

        // Bind child components to this new weapon
        ClosedBolt[] bolts = GetComponentsInChildren<ClosedBolt>(true);
        for (int i = 0; i < bolts.Length; i++)
        {
            if (bolts[i] != null && bolts[i].Weapon == originalWeapon)
            {
                bolts[i].Weapon = this;
            }
        }

        ClosedBoltSecondarySwitch[] switches = GetComponentsInChildren<ClosedBoltSecondarySwitch>(true);
        for (int i = 0; i < switches.Length; i++)
        {
            if (switches[i] != null && switches[i].Weapon == originalWeapon)
            {
                switches[i].Weapon = this;
            }
        }

        FVRFireArmReloadTriggerWell[] wells = GetComponentsInChildren<FVRFireArmReloadTriggerWell>(true);
        for (int i = 0; i < wells.Length; i++)
        {
            if (wells[i] != null && wells[i].FireArm == originalWeapon)
            {
                wells[i].FireArm = this;
            }
        }

        FVRFireArmMagazine[] mags = GetComponentsInChildren<FVRFireArmMagazine>(true);
        for (int i = 0; i < mags.Length; i++)
        {
            if (mags[i] != null && mags[i].FireArm == originalWeapon)
            {
                mags[i].FireArm = this;
            }
        }

        FVRFireArmClip[] clips = GetComponentsInChildren<FVRFireArmClip>(true);
        for (int i = 0; i < clips.Length; i++)
        {
            if (clips[i] != null && clips[i].FireArm == originalWeapon)
            {
                clips[i].FireArm = this;
            }
        }

        // Scan all MonoBehaviours of the prefab to rebind any references holding a reference to the original weapon
        MonoBehaviour[] allBehaviours = GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < allBehaviours.Length; i++)
        {
            MonoBehaviour comp = allBehaviours[i];
            // This component and the source weapon are skipped, so their own fields stay as they
            // are.
            if (comp == null || comp == this || comp == originalWeapon) continue;

            Type compType = comp.GetType();
            while (compType != null && compType != typeof(MonoBehaviour))
            {
                FieldInfo[] fields = compType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                for (int j = 0; j < fields.Length; j++)
                {
                    FieldInfo f = fields[j];
                    if (f.IsStatic) continue;
                    // Only fields declared exactly as ClosedBoltWeapon, FVRFireArm or
                    // FVRPhysicalObject are checked; a field typed as any other class is not
                    // matched even if it holds the source weapon.
                    if (f.FieldType == typeof(ClosedBoltWeapon) || f.FieldType == typeof(FVRFireArm) || f.FieldType == typeof(FVRPhysicalObject))
                    {
                        object val = f.GetValue(comp);
                        if (object.ReferenceEquals(val, originalWeapon))
                        {
                            f.SetValue(comp, this);
                        }
                    }
                }
                compType = compType.BaseType;
            }
        }

        // The source component stays in place; the log asks the user to remove it and save.
        Debug.Log("[Selbstlader1916] Copied fields and rebound child references from existing ClosedBoltWeapon. Please remove the old ClosedBoltWeapon component and click Apply on the prefab / save the scene.");
    }
}
