/*
 * Exercises a rifle whose trigger guard unlocks the magwell and whose hold-open tabs gate the
 * closed bolt. Helpers build or hold the rifle, drive the guard, bolt and tabs through grabs and
 * hand moves, and insert a magazine by contact; tests then read angles, bolt state, shots and
 * sounds. SM.Plays gathers every sound in a test, so tests that build two rifles hear both.
 */
using System;
using FistVR;
using StandIn;
using UnityEngine;
using Xunit;
using static Prefabs;

public class SelbstladerTests : SceneTest
{
    private Selbstlader1916 m_rifle;

    /// <summary>
    /// Configuration runs before Awake so it is seen there; each call replaces m_rifle, which every
    /// other helper reads.
    /// </summary>
    private Selbstlader1916 Rifle(Action<Selbstlader1916> configure = null)
    {
        m_rifle = Selbstlader();
        if (configure != null)
        {
            configure(m_rifle);
        }
        Awake(m_rifle);
        Frames(1);
        return m_rifle;
    }

    /// <summary>
    /// Holding with the right hand in streamlined mode makes AX a firing-hand guard command.
    /// </summary>
    private Selbstlader1916 HeldRifle(Action<Selbstlader1916> configure = null)
    {
        Rifle(configure);
        Grab(Right, m_rifle);
        Right.IsInStreamlinedMode = true;
        Frames(1);
        return m_rifle;
    }

    /// <summary>
    /// Ten frames let the guard finish its swing.
    /// </summary>
    private void PressAX()
    {
        Right.Input.AXButtonDown = true;
        Frames(10);
    }

    private float Guard()
    {
        return m_rifle.TriggerGuard.transform.localEulerAngles.x;
    }

    /// <summary>
    /// Moves the grabbed guard dy on y over three frames, then settles five; negative dy pulls it
    /// open.
    /// </summary>
    private void PullGuard(FVRViveHand hand, float dy)
    {
        Grab(hand, m_rifle.TriggerGuard);
        Move(hand, new Vector3(0f, dy, 0f), 3);
        Frames(5);
    }

    /// <summary>
    /// Drags the bolt dz on z over ten frames; on release the bolt gets twenty frames to run
    /// forward or catch.
    /// </summary>
    private void MoveBolt(float dz, bool release = true)
    {
        Grab(Left, m_rifle.Bolt);
        Move(Left, new Vector3(0f, 0f, dz), 10);
        if (release)
        {
            Left.Release();
            Frames(20);
        }
    }

    /// <summary>
    /// BY is held while the bolt is pulled fully back and let go, so the bolt locks back; BY is
    /// released only afterwards.
    /// </summary>
    private void LockBoltWithTheCatch()
    {
        Right.Input.BYButtonPressed = true;
        Frames(2);
        MoveBolt(-0.1f);
        Right.Input.BYButtonPressed = false;
        Frames(2);
    }

    private void PushTab(float dz)
    {
        Grab(Left, m_rifle.HoldOpenTabs);
        Move(Left, new Vector3(0f, 0f, dz), 5);
        Left.Release();
        Frames(5);
    }

    /// <summary>
    /// Spawns a rifle magazine and touches its reload trigger to the magwell collider.
    /// </summary>
    private FVRFireArmMagazine InsertMag()
    {
        FVRFireArmReloadTriggerMag trigger = RifleMag();
        Scene.Contact(trigger.GetComponent<Collider>(), m_rifle.ReloadTriggerWellObject.GetComponent<Collider>());
        return trigger.Magazine;
    }

    private bool WellEnabled()
    {
        return m_rifle.ReloadTriggerWellObject.GetComponent<Collider>().enabled;
    }

    [Fact]
    public void GuardOpensOnAPullAndClosesOnAPushSwingingThroughTheWeapon()
    {
        Rifle();
        Grab(Left, m_rifle.TriggerGuard);
        // A 0.03 downward pull opens the guard: 6 degrees one frame later, 15 after two more, with
        // GuardOpen through the rifle's handling path.
        Move(Left, new Vector3(0f, -0.03f, 0f), 3);
        Frames(1);
        AssertAngle(6f, Guard());
        Frames(2);
        AssertAngle(15f, Guard());
        Assert.True(m_rifle.TriggerGuard.IsOpen && m_rifle.IsMagWellUnlocked());
        Assert.Equal("GuardOpen", Sounds());
        Assert.Equal("handling, Selbstlader", SM.Plays[0].Via);
        // Pushing back 0.02 leaves it open; the last 0.01, back to the start height, closes it,
        // relocks the well and plays GuardClose.
        Move(Left, new Vector3(0f, 0.02f, 0f), 2);
        Assert.True(m_rifle.TriggerGuard.IsOpen);
        Move(Left, new Vector3(0f, 0.01f, 0f), 1);
        Frames(4);
        AssertAngle(0f, Guard());
        Assert.False(m_rifle.TriggerGuard.IsOpen || m_rifle.IsMagWellUnlocked());
        Assert.Equal("GuardOpen GuardClose", Sounds());
    }

    [Fact]
    public void HeldGuardTogglesOnAButtonAndAClickGuardOnEachClick()
    {
        Rifle();
        Grab(Left, m_rifle.TriggerGuard);
        Left.IsInStreamlinedMode = true;
        // While held in streamlined mode, AX opens the guard and the trigger closes it.
        Left.Input.AXButtonDown = true;
        Frames(5);
        Assert.True(m_rifle.TriggerGuard.IsOpen);
        Left.Input.TriggerDown = true;
        Frames(5);
        Assert.False(m_rifle.TriggerGuard.IsOpen);
        Left.Release();

        // With UseSimpleClickToggle each grab toggles the guard and lets go at once: the first
        // opens it, the next closes it.
        Rifle(r => r.TriggerGuard.UseSimpleClickToggle = true);
        Grab(Left, m_rifle.TriggerGuard);
        Frames(5);
        Assert.True(m_rifle.TriggerGuard.IsOpen && !m_rifle.TriggerGuard.IsHeld);
        Left.Grab(m_rifle.TriggerGuard);
        Frames(5);
        Assert.False(m_rifle.TriggerGuard.IsOpen);
    }

    [Fact]
    public void ClosingTheGuardByHandReturnsTheFiringHandToTheRifle()
    {
        Rifle();
        FVRAlternateGrip foregrip = m_rifle.transform.Find("Foregrip").GetComponent<FVRAlternateGrip>();
        Grab(Right, m_rifle);
        Grab(Left, foregrip);
        // While the right hand works the guard the rifle stays held and alt-held with m_hand =
        // Left; closing it by hand returns the rifle to the right hand and leaves the left on the
        // foregrip.
        PullGuard(Right, -0.03f);
        Assert.True(m_rifle.IsHeld && m_rifle.IsAltHeld);
        Assert.Same(Left, m_rifle.m_hand);
        Move(Right, new Vector3(0f, 0.03f, 0f), 3);
        Frames(5);
        Assert.False(m_rifle.TriggerGuard.IsOpen);
        Assert.Same(m_rifle, Right.CurrentInteractable);
        Assert.Same(Right, m_rifle.m_hand);
        Assert.False(m_rifle.IsAltHeld || m_rifle.TriggerGuard.IsHeld);
        Assert.Same(foregrip, Left.CurrentInteractable);
    }

    [Fact]
    public void MagwellStartsLockedOpensWithTheGuardAndClosingBreaksAMagGrabAndReleasesTheBolt()
    {
        HeldRifle();
        // The magwell and mag grab colliders start off and come on with the guard.
        Assert.False(WellEnabled() || m_rifle.MagGrabTriggerObject.GetComponent<Collider>().enabled);
        PressAX();
        Assert.True(WellEnabled() && m_rifle.MagGrabTriggerObject.GetComponent<Collider>().enabled);
        LockBoltWithTheCatch();
        Assert.True(m_rifle.Bolt.IsBoltLocked());
        Grab(Left, m_rifle.MagGrabTriggerObject.GetComponent<FVRInteractiveObject>());
        // Closing the guard breaks the grab on the mag grab trigger, disables the well, and
        // releases the locked bolt to Forward.
        m_rifle.TriggerGuard.SetOpen(false);
        Frames(20);
        Assert.False(WellEnabled() || Left.CurrentInteractable != null);
        Assert.False(m_rifle.Bolt.IsBoltLocked());
        Assert.Equal(ClosedBolt.BoltPos.Forward, m_rifle.Bolt.CurPos);
    }

    [Fact]
    public void GuardCanEjectOnOpeningAndRefuseClosingWithoutAMagazine()
    {
        // The guard ejects on opening, refuses to close without a magazine, and may be closed from
        // the firing hand.
        HeldRifle(r =>
        {
            r.EjectMagOnTriggerGuardOpen = true;
            r.CanCloseTriggerGuardWithoutMag = false;
            r.AllowMainHandTriggerGuardClose = true;
        });
        PressAX();
        FVRFireArmMagazine mag = InsertMag();
        Assert.Same(mag, m_rifle.Magazine);
        // With a mag loaded AX closes the guard; the next AX opens it and ejects the mag into
        // LastEjectedMag, after which neither AX nor a 0.05 hand push closes it.
        PressAX();
        Assert.False(m_rifle.TriggerGuard.IsOpen);
        PressAX();
        Assert.Null(m_rifle.Magazine);
        Assert.Same(mag, m_rifle.LastEjectedMag);
        PressAX();
        Assert.True(m_rifle.TriggerGuard.IsOpen);
        Grab(Left, m_rifle.TriggerGuard);
        Move(Left, new Vector3(0f, 0.05f, 0f), 5);
        Frames(5);
        Assert.True(m_rifle.TriggerGuard.IsOpen);
    }

    [Fact]
    public void FiringHandOpensTheGuardClosesItOnlyWhenAllowedAndHoldsTheBoltCatch()
    {
        HeldRifle();
        // By default the firing hand can open the guard but not close it.
        PressAX();
        Assert.True(m_rifle.TriggerGuard.IsOpen);
        PressAX();
        Assert.True(m_rifle.TriggerGuard.IsOpen);

        HeldRifle(r => r.AllowMainHandTriggerGuardClose = true);
        Right.IsInStreamlinedMode = false;
        // When allowed, a classic-mode touchpad press at (0.3, -0.5) toggles the guard.
        Right.Input.TouchpadDown = true;
        Right.Input.TouchpadAxes = new Vector2(0.3f, -0.5f);
        Frames(10);
        Assert.True(m_rifle.TriggerGuard.IsOpen);
        Right.Input.TouchpadDown = true;
        Frames(10);
        Assert.False(m_rifle.TriggerGuard.IsOpen);

        LockBoltWithTheCatch();
        Assert.True(m_rifle.Bolt.IsBoltLocked());
        // First rifle's open, second's open and close, then the catch's tab push and release.
        Assert.Equal("GuardOpen GuardOpen GuardClose TabPush TabRelease", Sounds());
    }

    [Fact]
    public void OpenGuardBlocksTheTriggerAsSafeDoesAndTheClosedGuardFires()
    {
        HeldRifle(r => r.AllowMainHandTriggerGuardClose = true);
        PressAX();
        // With the guard open a full trigger pull fires nothing and the trigger stays at 0
        // degrees.
        Right.Input.TriggerFloat = 1f;
        Frames(5);
        Assert.Equal(0, m_rifle.ShotsFired);
        AssertAngle(0f, m_rifle.Trigger.localEulerAngles.x);
        Assert.Equal(ClosedBoltWeapon.FireSelectorModeType.Single, m_rifle.FireSelector_Modes[1].ModeType);
        Right.IsInStreamlinedMode = false;
        Right.Input.TouchpadDown = true;
        Right.Input.TouchpadAxes = Vector2.left;
        Frames(1);
        Assert.Equal(ClosedBoltWeapon.FireSelectorModeType.Safe, m_rifle.FireSelector_Modes[0].ModeType);
        Right.Input.TouchpadDown = true;
        Frames(1);
        Right.IsInStreamlinedMode = true;
        Assert.Equal(ClosedBoltWeapon.FireSelectorModeType.Single, m_rifle.FireSelector_Modes[1].ModeType);
        // Closing the guard with the trigger held still fires nothing; the trigger must drop to 0
        // and return to 1, then it shows 20 degrees, and mode 0, Safe, returns it to 0.
        PressAX();
        Assert.Equal(0, m_rifle.ShotsFired);
        Right.Input.TriggerFloat = 0f;
        Frames(1);
        Right.Input.TriggerFloat = 1f;
        Frames(2);
        Assert.Equal(1, m_rifle.ShotsFired);
        AssertAngle(20f, m_rifle.Trigger.localEulerAngles.x);
        m_rifle.FireSelectorModeIndex = 0;
        Frames(1);
        AssertAngle(0f, m_rifle.Trigger.localEulerAngles.x);
    }

    [Fact]
    public void ForwardBoltIsWedgedOnSafeWithAClickPerGrabButRecoilStaysFree()
    {
        // On Safe the forward bolt stays at 0.1 despite 0.05 of hand travel, and each grab clicks
        // once: two grabs, two clicks.
        Rifle(r => r.FireSelectorModeIndex = 0);
        MoveBolt(-0.05f, false);
        Assert.Equal(0.1f, m_rifle.Bolt.m_boltZ_current);
        Assert.Equal(ClosedBoltWeapon.FireSelectorModeType.Safe, m_rifle.FireSelector_Modes[0].ModeType);
        Left.Release();
        Frames(1);
        MoveBolt(-0.05f);
        Assert.Equal("BoltLockedClick BoltLockedClick", Sounds());

        // On Single the bolt is still wedged against the hand, yet a shot moves it below 0.1.
        m_rifle.FireSelectorModeIndex = 1;
        MoveBolt(-0.05f, false);
        Assert.Equal(0.1f, m_rifle.Bolt.m_boltZ_current);
        Assert.Equal(ClosedBoltWeapon.FireSelectorModeType.Single, m_rifle.FireSelector_Modes[1].ModeType);
        Left.Release();
        Grab(Right, m_rifle);
        Frames(1);
        Right.Input.TriggerFloat = 1f;
        Frames(2);
        Assert.Equal(1, m_rifle.ShotsFired);
        Assert.True(m_rifle.Bolt.m_boltZ_current < 0.1f);
    }

    [Fact]
    public void BoltMovesFreelyOnceTheHoldOpenIsEngagedOrTheRequirementIsOff()
    {
        // Without the tab requirement, or with the tab pushed 0.008, the same pull takes the bolt
        // from 0.1 to 0.05.
        Rifle(r => r.RequireTabsToUnlockClosedBolt = false);
        MoveBolt(-0.05f, false);
        Assert.Equal(0.05f, m_rifle.Bolt.m_boltZ_current, 4);
        Left.Release();

        Rifle();
        PushTab(0.008f);
        MoveBolt(-0.05f, false);
        Assert.Equal(0.05f, m_rifle.Bolt.m_boltZ_current, 4);
    }

    [Fact]
    public void TabLatchesPastTheThresholdWithItsSecondTabAndCanBeArmedByClick()
    {
        // The second tab is a rifle child at z 0.04, moved in step with the main tab.
        Rifle(r => r.HoldOpenTabs.SecondaryTabTransform = Child("OtherTab", r.transform, new Vector3(-0.02f, 0.03f, 0.04f)).transform);
        Vector3 rest = m_rifle.HoldOpenTabs.transform.localPosition;
        // A 0.005 push springs back; a fresh 0.006 push latches, both tabs resting 0.008 forward
        // (0.04 to 0.048) with one TabPush.
        PushTab(0.005f);
        Assert.False(m_rifle.HoldOpenTabs.IsHoldOpenEngaged());
        AssertNear(rest, m_rifle.HoldOpenTabs.transform.localPosition);
        PushTab(0.006f);
        Assert.True(m_rifle.HoldOpenTabs.IsHoldOpenEngaged());
        AssertNear(rest + new Vector3(0f, 0f, 0.008f), m_rifle.HoldOpenTabs.transform.localPosition);
        AssertNear(new Vector3(-0.02f, 0.03f, 0.048f), m_rifle.HoldOpenTabs.SecondaryTabTransform.localPosition);
        Assert.Equal("TabPush", Sounds());

        // With single-click arming a grab alone engages, and a second grab keeps it engaged.
        Rifle(r => r.HoldOpenTabs.AllowSingleClickArming = true);
        Left.Grab(m_rifle.HoldOpenTabs);
        Assert.True(m_rifle.HoldOpenTabs.IsHoldOpenEngaged());
        Left.Grab(m_rifle.HoldOpenTabs);
        Assert.True(m_rifle.HoldOpenTabs.IsHoldOpenEngaged());
    }

    [Fact]
    public void ManualUnlatchNeedsThePullBelowItsThreshold()
    {
        Rifle(r => r.HoldOpenTabs.AllowManualUnlatch = true);
        Grab(Left, m_rifle.HoldOpenTabs);
        // After a 0.007 latch, 0.003 back keeps it; 0.002 more, ending 0.002 forward of start,
        // unlatches on release with TabRelease.
        Move(Left, new Vector3(0f, 0f, 0.007f), 5);
        Move(Left, new Vector3(0f, 0f, -0.003f), 3);
        Assert.True(m_rifle.HoldOpenTabs.IsHoldOpenEngaged());
        Move(Left, new Vector3(0f, 0f, -0.002f), 2);
        Left.Release();
        Frames(5);
        Assert.False(m_rifle.HoldOpenTabs.IsHoldOpenEngaged());
        Assert.Equal("TabPush TabRelease", Sounds());
    }

    [Fact]
    public void LatchResetsWhenTheBoltReturnsToBatteryOrIsReleased()
    {
        Rifle();
        // A 0.05 pull back to battery clears the latch; a full 0.1 pull locks the bolt and keeps
        // it until ReleaseBolt.
        PushTab(0.008f);
        MoveBolt(-0.05f);
        Assert.False(m_rifle.HoldOpenTabs.IsHoldOpenEngaged());
        Assert.Equal(ClosedBolt.BoltPos.Forward, m_rifle.Bolt.CurPos);

        PushTab(0.008f);
        MoveBolt(-0.1f);
        Assert.True(m_rifle.Bolt.IsBoltLocked() && m_rifle.HoldOpenTabs.IsHoldOpenEngaged());
        m_rifle.Bolt.ReleaseBolt();
        Frames(1);
        Assert.False(m_rifle.HoldOpenTabs.IsHoldOpenEngaged());
    }

    [Fact]
    public void SlingshotResetsTheLatchOnlyForABoltLockedWhenGrabbed()
    {
        Rifle();
        // Once the bolt is locked, grabbing and pulling it 0.03 clears the latch while held;
        // letting go sends it Forward.
        PushTab(0.008f);
        MoveBolt(-0.1f, false);
        Assert.Equal(ClosedBolt.BoltPos.Rear, m_rifle.Bolt.CurPos);
        Assert.True(m_rifle.HoldOpenTabs.IsHoldOpenEngaged());
        Left.Release();
        Frames(20);
        Assert.True(m_rifle.Bolt.IsBoltLocked());
        MoveBolt(-0.03f, false);
        Assert.False(m_rifle.HoldOpenTabs.IsHoldOpenEngaged());
        Left.Release();
        Frames(20);
        Assert.Equal(ClosedBolt.BoltPos.Forward, m_rifle.Bolt.CurPos);
    }

    [Fact]
    public void MagazineInsertedWithTheGuardOpenKeepsTheBoltLockedUntilTheGuardCloses()
    {
        // A mag inserted under an open guard leaves the bolt locked though
        // BoltDropsWhenMagazineInserted is true; closing the guard drops it.
        HeldRifle(r => r.AllowMainHandTriggerGuardClose = true);
        PressAX();
        LockBoltWithTheCatch();
        InsertMag();
        Frames(5);
        Assert.True(m_rifle.Bolt.IsBoltLocked());
        Assert.True(m_rifle.BoltDropsWhenMagazineInserted);
        PressAX();
        Assert.False(m_rifle.Bolt.IsBoltLocked());

        // AutoCloseTriggerGuardOnMagInsert drops the bolt on insertion and closes the guard within
        // ten frames; EjectMag then removes the mag.
        HeldRifle(r => r.AutoCloseTriggerGuardOnMagInsert = true);
        PressAX();
        LockBoltWithTheCatch();
        InsertMag();
        Assert.False(m_rifle.Bolt.IsBoltLocked());
        Frames(10);
        Assert.False(m_rifle.TriggerGuard.IsOpen);
        m_rifle.EjectMag();
        Assert.Null(m_rifle.Magazine);
    }

    [Fact]
    public void ReleaseCatchMovesWhileTheGuardIsOpenOrHeld()
    {
        Rifle();
        // Holding the guard moves the latch button from -0.06 to -0.055 on y, and releasing
        // returns it.
        Grab(Left, m_rifle.TriggerGuard);
        Frames(10);
        Assert.Equal(-0.055f, m_rifle.MagLatchButtonTransform.localPosition.y, 4);
        Left.Release();
        Frames(10);
        Assert.Equal(-0.06f, m_rifle.MagLatchButtonTransform.localPosition.y, 4);

        // As a Z rotation with offset 25, an open guard turns the button 25 degrees.
        Rifle(r =>
        {
            r.MagLatchInterpStyle = FVRPhysicalObject.InterpStyle.Rotation;
            r.MagLatchAxis = FVRPhysicalObject.Axis.Z;
            r.MagLatchPressedOffset = 25f;
        });
        m_rifle.TriggerGuard.SetOpen(true);
        Frames(15);
        AssertAngle(25f, m_rifle.MagLatchButtonTransform.localEulerAngles.z);
    }

    [Fact]
    public void InspectorCopyTakesTheSiblingsFieldsAndRebindsItsReferences()
    {
        Selbstlader1916 rifle = Selbstlader();
        GameObject go = rifle.gameObject;
        // A sibling ClosedBoltWeapon is wired to bolt, magwell, foregrip, switch, clip and
        // internal magazine; AllowSlingshotRelease is set false first.
        ClosedBoltWeapon original = go.AddComponent<ClosedBoltWeapon>();
        original.MagazineType = FireArmMagazineType.mPistol;
        original.FireSelector_Modes = new ClosedBoltWeapon.FireSelectorMode[0];
        original.Bolt = rifle.Bolt;
        rifle.Bolt.Weapon = original;
        rifle.transform.Find("Magwell").GetComponent<FVRFireArmReloadTriggerWell>().FireArm = original;
        rifle.transform.Find("Foregrip").GetComponent<FVRAlternateGrip>().PrimaryObject = original;
        ClosedBoltSecondarySwitch lever = Child("Switch", go.transform, Vector3.zero).AddComponent<ClosedBoltSecondarySwitch>();
        lever.Weapon = original;
        FVRFireArmClip clip = Child("Clip", go.transform, Vector3.zero).AddComponent<FVRFireArmClip>();
        clip.FireArm = original;
        FVRFireArmMagazine internalMag = Child("InternalMag", go.transform, Vector3.zero).AddComponent<FVRFireArmMagazine>();
        internalMag.FireArm = original;
        Selbstlader1916TriggerGuard guard = rifle.TriggerGuard;
        rifle.AllowSlingshotRelease = false;

        // The rifle takes the sibling's settings, sharing its FireSelector_Modes array, rebinds
        // each reference to itself, and keeps its TriggerGuard and AllowSlingshotRelease.
        rifle.CopyExistingClosedBoltWeaponComponent();
        Assert.Equal(FireArmMagazineType.mPistol, rifle.MagazineType);
        Assert.Same(original.FireSelector_Modes, rifle.FireSelector_Modes);
        Assert.Same(rifle, rifle.Bolt.Weapon);
        Assert.Same(rifle, lever.Weapon);
        Assert.Same(rifle, clip.FireArm);
        Assert.Same(rifle, internalMag.FireArm);
        Assert.Same(rifle, rifle.transform.Find("Magwell").GetComponent<FVRFireArmReloadTriggerWell>().FireArm);
        Assert.Same(rifle, rifle.transform.Find("Foregrip").GetComponent<FVRAlternateGrip>().PrimaryObject);
        Assert.Same(guard, rifle.TriggerGuard);
        Assert.False(rifle.AllowSlingshotRelease);

        // Without a sibling the copy logs an error.
        Selbstlader1916 alone = Selbstlader();
        Assert.Contains("[Selbstlader1916] No sibling ClosedBoltWeapon component found", Errors(alone.CopyExistingClosedBoltWeaponComponent));
    }
}
