/*
 * Exercises a two-sided taped magazine whose side B rounds are shown on the half turned by
 * FlipPivot. Tests spawn copies of a configured prefab, flip them by button, touchpad or by
 * touching a magwell with an end trigger, then check active round counts, displayed bullets, pivot
 * pose and sounds.
 */
using FistVR;
using UnityEngine;
using Xunit;
using static Prefabs;

public class MagTapeFixTests : SceneTest
{
    /// <summary>
    /// Tests change prefab fields between spawns, so each spawned mag takes the prefab's settings
    /// at that moment.
    /// </summary>
    private static MagTapeFix SpawnMag(MagTapeFix prefab)
    {
        return Spawn(prefab.gameObject).GetComponent<MagTapeFix>();
    }

    private MagTapeFix HeldMag(MagTapeFix prefab)
    {
        MagTapeFix mag = SpawnMag(prefab);
        Grab(Right, mag);
        return mag;
    }

    /// <summary>
    /// Streamlined mode makes AX the flip button.
    /// </summary>
    private void PressAX()
    {
        Right.IsInStreamlinedMode = true;
        Right.Input.AXButtonDown = true;
        Frames(1);
    }

    /// <summary>
    /// The default mag has four rounds on side A and two on side B, so a flip moves the active
    /// count from 4 to 2; a count of 2 is read as flipped.
    /// </summary>
    private static bool IsFlipped(MagTapeFix mag)
    {
        return mag.m_numRounds == 2;
    }

    [Fact]
    public void SpawnFillsMagBFromItsPatternAndDrawsItsBulletsFollowerAndSpring()
    {
        MagTapeFix prefab = TapedMag();
        prefab.UsesInactiveFollower = true;
        prefab.InactiveFollower = Child("FollowerB", prefab.FlipPivot, Vector3.zero).transform;
        prefab.InactiveFollowerPositions = new[] { Vector3.zero, Vector3.one, Vector3.up, Vector3.right };
        prefab.UsesInactiveSpring = true;
        prefab.InactiveSpring = Child("SpringB", prefab.FlipPivot, Vector3.zero).transform;
        prefab.SpringScales = new[] { 1f, 0.8f, 0.6f };
        // With two rounds on side B the follower takes InactiveFollowerPositions[2], Vector3.up,
        // and the spring's y scale takes SpringScales[2], 0.6; the first display's mesh and
        // material are named for its round class.
        MagTapeFix mag = SpawnMag(prefab);
        Assert.Equal("FMJ FMJ FMJ FMJ", Shown(mag, "MagA"));
        Assert.Equal("Tracer AP", Shown(mag, "MagB"));
        Assert.Equal("Tracer", mag.InactiveDisplayMeshFilters[0].mesh.name);
        Assert.Equal("Tracer", mag.InactiveDisplayRenderers[0].material.name);
        Assert.Equal(Vector3.up, mag.InactiveFollower.localPosition);
        Assert.Equal(new Vector3(1f, 0.6f, 1f), mag.InactiveSpring.localScale);
    }

    [Fact]
    public void MagBPatternIsCappedByCapacityAndMirrorsMagAOnlyWhenEmptyAndAllowed()
    {
        MagTapeFix prefab = TapedMag();
        // Seven classes load only five; an empty pattern copies side A's four FMJ while
        // MirrorDefaultPatternForSideB is on, and loads nothing when it is off.
        prefab.SecondaryDefaultLoadingPattern.Classes = new[] { FireArmRoundClass.AP, FireArmRoundClass.AP, FireArmRoundClass.AP, FireArmRoundClass.AP, FireArmRoundClass.AP, FireArmRoundClass.Tracer, FireArmRoundClass.Tracer };
        Assert.Equal("AP AP AP AP AP", Shown(SpawnMag(prefab), "MagB"));
        prefab.SecondaryDefaultLoadingPattern.Classes = new FireArmRoundClass[0];
        Assert.Equal("FMJ FMJ FMJ FMJ", Shown(SpawnMag(prefab), "MagB"));
        prefab.MirrorDefaultPatternForSideB = false;
        Assert.Equal("", Shown(SpawnMag(prefab), "MagB"));
    }

    [Fact]
    public void MagBBulletsOscillateWithAnOddRoundCount()
    {
        MagTapeFix prefab = TapedMag();
        // The first side B bullet sits at x +0.004 with two rounds and -0.004 with three.
        prefab.DoesDisplayXOscillate = true;
        Assert.Equal(0.004f, SpawnMag(prefab).InactiveDisplayBullets[0].transform.localPosition.x);
        prefab.SecondaryDefaultLoadingPattern.Classes = new[] { FireArmRoundClass.AP, FireArmRoundClass.AP, FireArmRoundClass.AP };
        Assert.Equal(-0.004f, SpawnMag(prefab).InactiveDisplayBullets[0].transform.localPosition.x);
    }

    [Fact]
    public void AxFlipsAHeldMagSwappingRoundsWithASoundAndEasingThePivot()
    {
        MagTapeFix mag = HeldMag(TapedMag());
        // The press swaps rounds and plays the sound at once, while the pivot eases: partway after
        // 2 frames, at StateBLocalEuler to two decimals after 12.
        PressAX();
        Assert.True(IsFlipped(mag));
        Assert.Equal("MagFlip", Sounds());
        Frames(2);
        float midway = Quaternion.Angle(Quaternion.identity, mag.FlipPivot.localRotation);
        Assert.InRange(midway, 1f, 179f);
        Frames(10);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(mag.StateBLocalEuler), mag.FlipPivot.localRotation), 2);
        // The displayed bullets stay with their sides, and the side B insertion target takes a
        // 0.004 x offset.
        Assert.Equal("FMJ FMJ FMJ FMJ", Shown(mag, "MagA"));
        Assert.Equal("Tracer AP", Shown(mag, "MagB"));
        Assert.Equal(new Vector3(0.004f, 0f, 0f), mag.FlipPivot.Find("MagB").Find("InsertionTarget").localPosition);
        // A second press restores four active rounds and the identity pivot.
        PressAX();
        Frames(10);
        Assert.Equal(4, mag.m_numRounds);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, mag.FlipPivot.localRotation), 2);
    }

    [Fact]
    public void FlipInputFollowsTheModeAndOptionsAndIsIgnoredInASlotOrWhenLinked()
    {
        MagTapeFix prefab = TapedMag();
        // With StreamlinedUseBYToFlip, AX no longer flips and BY does.
        prefab.StreamlinedUseBYToFlip = true;
        MagTapeFix mag = HeldMag(prefab);
        PressAX();
        Assert.False(IsFlipped(mag));
        Right.Input.BYButtonDown = true;
        Frames(1);
        Assert.True(IsFlipped(mag));
        Right.IsInStreamlinedMode = false;
        // In classic mode presses up, down and near the centre leave the mag flipped; only the
        // left press at (-0.8, 0.3) flips it back.
        foreach (Vector2 axes in new[] { Vector2.up, Vector2.down, new Vector2(0.1f, 0.1f) })
        {
            Right.Input.TouchpadDown = true;
            Right.Input.TouchpadAxes = axes;
            Frames(1);
            Assert.True(IsFlipped(mag));
        }
        Right.Input.TouchpadDown = true;
        Right.Input.TouchpadAxes = new Vector2(-0.8f, 0.3f);
        Frames(1);
        Assert.False(IsFlipped(mag));
        // A mag in a quickbelt slot, or with a mag child in m_magChild, ignores the press.
        mag.QuickbeltSlot = new GameObject("Slot").AddComponent<FVRQuickBeltSlot>();
        Right.Input.TouchpadDown = true;
        Frames(1);
        Assert.False(IsFlipped(mag));
        mag.QuickbeltSlot = null;
        mag.m_magChild = SpawnMag(prefab);
        Right.Input.TouchpadDown = true;
        Frames(1);
        Assert.False(IsFlipped(mag));
    }

    [Fact]
    public void SpawnLockCopyCarriesMagBRoundsWithMeshesAndTheActiveSide()
    {
        MagTapeFix prefab = TapedMag();
        // This pattern is displayed reversed, with the Slug as none.
        prefab.SecondaryDefaultLoadingPattern.Classes = new[] { FireArmRoundClass.AP, FireArmRoundClass.Slug, FireArmRoundClass.Tracer };
        MagTapeFix mag = HeldMag(prefab);
        Assert.Equal("Tracer none AP", Shown(mag, "MagB"));
        // A copy of the unflipped mag shows side B as Tracer AP, without the none entry.
        MagTapeFix copy = mag.DuplicateFromSpawnLock(Right).GetComponent<MagTapeFix>();
        Assert.Equal("FMJ FMJ FMJ FMJ", Shown(copy, "MagA"));
        Assert.Equal("Tracer AP", Shown(copy, "MagB"));

        // After a flip the copy starts at the state B pose with three active rounds.
        PressAX();
        copy = mag.DuplicateFromSpawnLock(Right).GetComponent<MagTapeFix>();
        Assert.Equal(Quaternion.Euler(prefab.StateBLocalEuler), copy.FlipPivot.localRotation);
        Assert.Equal("FMJ FMJ FMJ FMJ", Shown(copy, "MagA"));
        Assert.Equal("Tracer none AP", Shown(copy, "MagB"));
        Assert.Equal(3, copy.m_numRounds);
    }

    [Fact]
    public void EasyLoadingMakesTheMagNonPhysicalNearTheOtherHandsMount()
    {
        // The right hand is placed so the mag's bottom eject point sits 0.1 on x from the held
        // rifle's mount, close enough to go non-physical; only FlipPivot moves to NoCol while
        // TopTrigger stays on layer 0.
        GM.Options.ControlOptions.UseEasyMagLoading = true;
        MagTapeFix mag = HeldMag(TapedMag());
        FVRFireArm rifle = Awake(Magwell(Inactive("Rifle", new Vector3(3f, 1f, 0f)).AddComponent<FVRFireArm>())).FireArm;
        Grab(Left, rifle);
        Frames(1);
        Assert.False(mag.IsNonPhysForLoad);
        Right.Input.Pos = rifle.GetMagMountPos(false).position - mag.BottomRoundEjectionPos.localPosition + new Vector3(0.1f, 0f, 0f);
        Frames(1);
        Assert.True(mag.IsNonPhysForLoad);
        Assert.Equal(LayerMask.NameToLayer("NoCol"), mag.FlipPivot.gameObject.layer);
        Assert.Equal(0, mag.transform.Find("TopTrigger").gameObject.layer);
    }

    [Fact]
    public void CaptureStoresFlipPivotsPoseAndNeedsFlipPivot()
    {
        MagTapeFix mag = SpawnMag(TapedMag());
        // CaptureStateB stores the pivot's local pose as set here; with FlipPivot cleared,
        // capturing state A logs an error.
        mag.FlipPivot.localPosition = new Vector3(0f, 0.01f, 0f);
        mag.FlipPivot.localEulerAngles = new Vector3(0f, 0f, 170f);
        mag.CaptureStateB();
        Assert.Equal(new Vector3(0f, 0.01f, 0f), mag.StateBLocalPos);
        AssertAngle(170f, mag.StateBLocalEuler.z);
        mag.FlipPivot = null;
        Assert.Contains("[MagTapeFix] Assign FlipPivot before capturing State A.", Errors(mag.CaptureStateA));
    }

    /// <summary>
    /// A woken rifle at (3, 1, 0) with a magwell, taking the given magazine type.
    /// </summary>
    private static FVRFireArmReloadTriggerWell Well(FireArmMagazineType type)
    {
        FVRFireArmReloadTriggerWell well = Awake(Magwell(Inactive("Rifle", new Vector3(3f, 1f, 0f)).AddComponent<FVRFireArm>()));
        well.FireArm.MagazineType = type;
        return well;
    }

    /// <summary>
    /// Touches the mag's named end trigger to the well's collider; the tests read the result
    /// without running a frame.
    /// </summary>
    private static void Insert(MagTapeFix mag, string end, FVRFireArmReloadTriggerWell well)
    {
        StandIn.Scene.Contact(mag.transform.Find(end).GetComponent<Collider>(), well.GetComponent<Collider>());
    }

    [Fact]
    public void BottomEndFlipsAtOnceIntoAnAcceptingWellBeforeTheInsertion()
    {
        MagTapeFix mag = HeldMag(TapedMag());
        FVRFireArmReloadTriggerWell well = Well(FireArmMagazineType.mRifle);
        // Bottom first into an mRifle well, the mag flips before insertion with no easing and no
        // sound, loads, and leaves the hand; top first it loads unflipped.
        Insert(mag, "BottomTrigger", well);
        Assert.True(IsFlipped(mag));
        Assert.Equal(Quaternion.Euler(mag.StateBLocalEuler), mag.FlipPivot.localRotation);
        Assert.Equal("", Sounds());
        Assert.Same(mag, well.FireArm.Magazine);
        Assert.False(mag.IsHeld);

        MagTapeFix topFirst = SpawnMag(TapedMag());
        Insert(topFirst, "TopTrigger", Well(FireArmMagazineType.mRifle));
        Assert.False(IsFlipped(topFirst));
        Assert.NotNull(topFirst.FireArm);
    }

    [Fact]
    public void AttachableAndSecondarySlotWellsFlipTheMagWhenTheyWouldTakeIt()
    {
        MagTapeFix mag = SpawnMag(TapedMag());
        FVRFireArmReloadTriggerWell attachable = Well(FireArmMagazineType.mPistol);
        // The well's own fire arm takes pistol mags but its attachable one takes rifle mags, so
        // the mag flips; the type-overridden secondary-slot well flips it again, back to side A.
        attachable.IsAttachableWell = true;
        attachable.AFireArm = attachable.gameObject.AddComponent<AttachableFireArm>();
        attachable.AFireArm.MagazineType = FireArmMagazineType.mRifle;
        Insert(mag, "BottomTrigger", attachable);
        Assert.True(IsFlipped(mag));

        FVRFireArmReloadTriggerWell secondary = Well(FireArmMagazineType.mPistol);
        secondary.UsesSecondaryMagSlots = true;
        secondary.UsesTypeOverride = true;
        secondary.TypeOverride = FireArmMagazineType.mRifle;
        secondary.FireArm.SecondaryMagazineSlots = new[] { new SecondaryMagazineSlot() };
        Insert(mag, "BottomTrigger", secondary);
        Assert.False(IsFlipped(mag));
    }

    [Fact]
    public void WellsThatRefuseTheMagLeaveItUnflipped()
    {
        // A pistol well, a rifle that ejected this mag within EjectDelay, and a secondary well
        // with index 1, past its single slot and already loaded, leave the mag unflipped and
        // unloaded, the last without logging an error.
        MagTapeFix mag = SpawnMag(TapedMag());
        Insert(mag, "BottomTrigger", Well(FireArmMagazineType.mPistol));
        Assert.False(IsFlipped(mag));
        FVRFireArmReloadTriggerWell ejected = Well(FireArmMagazineType.mRifle);
        ejected.FireArm.LastEjectedMag = mag;
        ejected.FireArm.EjectDelay = 0.3f;
        Insert(mag, "BottomTrigger", ejected);
        Assert.False(IsFlipped(mag));
        FVRFireArmReloadTriggerWell secondary = Well(FireArmMagazineType.mRifle);
        secondary.UsesSecondaryMagSlots = true;
        secondary.SecondaryMagSlotIndex = 1;
        secondary.FireArm.SecondaryMagazineSlots = new[] { new SecondaryMagazineSlot() };
        secondary.FireArm.Magazine = SpawnMag(TapedMag());
        Assert.Equal("", Errors(() => Insert(mag, "BottomTrigger", secondary)));
        Assert.False(IsFlipped(mag));
        Assert.Null(mag.FireArm);
    }
}
