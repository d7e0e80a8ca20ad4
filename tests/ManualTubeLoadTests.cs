/*
 * Checks a loader that lets a held shotgun shell be pushed along a rail into the tube magazine,
 * and that raises the carrier when a hand comes near. xUnit makes a new instance per test, so each
 * test gets a fresh shotgun from the constructor, with m_tube as its magazine.
 */
using FistVR;
using UnityEngine;
using Xunit;
using static Prefabs;

public class ManualTubeLoadTests : SceneTest
{
    private readonly ManualTubeLoad m_loader;
    private readonly FVRFireArmMagazine m_tube;

    public ManualTubeLoadTests()
    {
        m_loader = Awake(Shotgun());
        m_tube = m_loader.GetComponentInParent<TubeFedShotgun>().Magazine;
    }

    /// <summary>
    /// Holds a shell stack of the given classes in the left hand at the rail's entry for one frame,
    /// which engages it when it fits.
    /// </summary>
    private FVRFireArmRound HoldShellsAtTheGate(params FireArmRoundClass[] classes)
    {
        FVRFireArmRound shell = Shells(FireArmRoundType.a12gauge, classes);
        Grab(Left, shell);
        Left.Input.Pos = m_loader.CarrierComparePoint1.position;
        Frames(1);
        return shell;
    }

    private float Carrier()
    {
        return m_loader.Carrier.localEulerAngles.x;
    }

    [Fact]
    public void AwakeTakesOverTheShotgunsOwnLoading()
    {
        TubeFedShotgun shotgun = m_loader.GetComponentInParent<TubeFedShotgun>();
        // Awake turns off the shotgun's animated carrier and reload well collider and removes
        // NativeReloadTrigger; within a frame the tube's drop-in loading is off again.
        Assert.False(shotgun.UsesAnimatedCarrier);
        Assert.False(shotgun.ReloadTriggerWell.GetComponent<Collider>().enabled);
        Assert.Null(m_loader.transform.Find("NativeReloadTrigger"));
        m_tube.IsDropInLoadable = true;
        Frames(1);
        Assert.False(m_tube.IsDropInLoadable);
        Assert.False(m_loader.IsInteractable());

        // A reload trigger on the loader's own object is removed without destroying the loader.
        GameObject own = Inactive("Loader", Vector3.zero);
        own.AddComponent<FVRFireArmMagazineReloadTrigger>().Magazine = m_tube;
        ManualTubeLoad ownLoader = Awake(own.AddComponent<ManualTubeLoad>());
        Assert.Null(own.GetComponent<FVRFireArmMagazineReloadTrigger>());
        Assert.True(ownLoader != null);
    }

    [Fact]
    public void ShellsPushedAlongTheRailAreAddedToTheTubeOneByOne()
    {
        FVRFireArmRound shell = HoldShellsAtTheGate(FireArmRoundClass.Buckshot, FireArmRoundClass.Slug);
        Assert.Equal("ShellInStart", Sounds());
        Assert.Equal(LayerMask.NameToLayer("NoCol"), shell.gameObject.layer);
        // The 0.01 y drift is ignored, so the shell stays on the rail 0.05 along z; 0.04 more
        // loads the first class, Buckshot, and leaves the Slug in hand back on layer 0.
        Move(Left, new Vector3(0f, 0.01f, 0.05f), 5);
        AssertNear(m_loader.CarrierComparePoint1.position + new Vector3(0f, 0f, 0.05f), shell.transform.position);
        Assert.Equal(0, m_tube.m_numRounds);
        Move(Left, new Vector3(0f, 0f, 0.04f), 4);
        Assert.Equal(1, m_tube.m_numRounds);
        Assert.Equal(FireArmRoundClass.Buckshot, m_tube.LoadedRounds[0].LR_Class);
        Assert.Equal("ShellInStart ShellIn", Sounds());
        Assert.Same(shell, Left.CurrentInteractable);
        Assert.Equal(FireArmRoundClass.Slug, shell.RoundClass);
        Assert.Equal(0, shell.gameObject.layer);

        // The hand returns to the entry for re-engagement; loading the last round destroys the
        // shell and empties the hand.
        Left.Input.Pos = m_loader.CarrierComparePoint1.position;
        Frames(20);
        Move(Left, new Vector3(0f, 0f, 0.09f), 9);
        Assert.Equal(2, m_tube.m_numRounds);
        Assert.True(shell == null);
        Assert.True(Left.CurrentInteractable == null);
    }

    [Fact]
    public void AnotherRoundTypeOrAFullTubeDoesNotEngage()
    {
        FVRFireArmRound rifleRound = Shells(FireArmRoundType.a8x57, FireArmRoundClass.FMJ);
        Grab(Left, rifleRound);
        Left.Input.Pos = m_loader.CarrierComparePoint1.position;
        Frames(1);
        Left.Release();
        // Neither a rifle round type nor a full tube engages, so no ShellInStart plays.
        m_tube.m_numRounds = m_tube.m_capacity;
        HoldShellsAtTheGate(FireArmRoundClass.Buckshot);
        Assert.Equal("", Sounds());
    }

    [Fact]
    public void LettingGoMidSlideThrowsTheShellBackWithCollisions()
    {
        // Letting go after 0.05 of travel, with the player moving at 0.5 on z, throws the shell
        // back at -0.7 on z, restores collisions and loads nothing.
        GM.CurrentMovementManager.FilteredVelocity = new Vector3(0f, 0f, 0.5f);
        FVRFireArmRound shell = HoldShellsAtTheGate(FireArmRoundClass.Buckshot);
        Move(Left, new Vector3(0f, 0f, 0.05f), 5);
        Left.Release();
        Frames(1);
        AssertNear(new Vector3(0f, 0f, -0.7f), shell.RootRigidbody.velocity);
        Assert.Equal(0, shell.gameObject.layer);
        Assert.Equal(0, m_tube.m_numRounds);
    }

    [Fact]
    public void PullingBackPastTheEntryDisengages()
    {
        FVRFireArmRound shell = HoldShellsAtTheGate(FireArmRoundClass.Buckshot);
        // Pulling back 0.2 in one frame restores the layer at once; a frame later the shell
        // follows the hand with zero velocity.
        Move(Left, new Vector3(0f, 0f, -0.2f), 1);
        Assert.Equal(0, shell.gameObject.layer);
        Frames(1);
        AssertNear(Left.Input.Pos, shell.transform.position);
        Assert.Equal(Vector3.zero, shell.RootRigidbody.velocity);
    }

    [Fact]
    public void CarrierRisesAtItsSpeedWhenAHandIsNearAndTheGateFollows()
    {
        // The carrier rises 5 degrees per frame to a 30 degree cap, so 11 frames give 30 rather
        // than 55, and the gate turns the same amount about y with opposite sign; without a hand
        // it falls 5 per frame, 30 to 20 in two.
        Left.Input.Pos = m_loader.Carrier.position + new Vector3(0.05f, 0f, 0f);
        Frames(1);
        AssertAngle(5f, Carrier());
        AssertAngle(-5f, m_loader.LoadingGateObject.localEulerAngles.y);
        Frames(10);
        AssertAngle(30f, Carrier());
        Left.Input.Pos = Vector3.zero;
        Frames(2);
        AssertAngle(20f, Carrier());
        AssertAngle(-20f, m_loader.LoadingGateObject.localEulerAngles.y);
        Frames(10);
        AssertAngle(0f, Carrier());
    }

    [Fact]
    public void CarrierHoldsUpWhileAnExtractedRoundIsShownOnTheUpperPath()
    {
        TubeFedShotgun shotgun = m_loader.GetComponentInParent<TubeFedShotgun>();
        // An extracted round on the upper path holds the carrier at 30 without a hand; on the
        // lower path it falls to 0.
        shotgun.m_hasExtractedRound = true;
        Frames(10);
        AssertAngle(30f, Carrier());
        shotgun.m_isExtractedRoundOnLowerPath = true;
        Frames(20);
        AssertAngle(0f, Carrier());
    }
}
