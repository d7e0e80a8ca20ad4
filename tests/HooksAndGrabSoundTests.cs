/*
 * Checks charging-handle hooks that turn the hook on the side the hand grabs from toward its
 * active pose, and a component that plays sounds when its target is grabbed or released. Hand
 * positions, grabs and frame steps are set directly; hook rotations and the recorded sounds are
 * then read back.
 */
using FistVR;
using UnityEngine;
using Xunit;
using static Prefabs;

public class HooksAndGrabSoundTests : SceneTest
{
    [Fact]
    public void HookOnThePalmSideTurnsToItsActivePoseAndBothReturnWhenLetGo()
    {
        DualChargingHandleHooks hooks = Awake(ChargingHandle());
        // A hand 5 cm to -x of the handle picks the left hook; after one frame it has turned only
        // 1 to 20 degrees, so the hook eases rather than snaps.
        Left.Input.Pos = hooks.transform.position + new Vector3(-0.05f, 0f, 0f);
        Left.Grab(hooks.Handle);
        Frames(1);
        float firstStep = hooks.LeftHook.localEulerAngles.z;
        Assert.InRange(firstStep, 1f, 20f);
        Frames(60);
        Assert.Equal(Quaternion.Euler(hooks.LeftHookActiveEulers), hooks.LeftHook.localRotation);
        Assert.Equal(Quaternion.identity, hooks.RightHook.localRotation);

        Left.Release();
        // Regrabbing from +x with the right hand swaps the poses: within 60 frames the left hook
        // is back at identity and the right one is active.
        Right.Input.Pos = hooks.transform.position + new Vector3(0.05f, 0f, 0f);
        Right.Grab(hooks.Handle);
        Frames(60);
        Assert.Equal(Quaternion.identity, hooks.LeftHook.localRotation);
        Assert.Equal(Quaternion.Euler(hooks.RightHookActiveEulers), hooks.RightHook.localRotation);

        Right.Release();
        Frames(60);
        Assert.Equal(Quaternion.identity, hooks.RightHook.localRotation);
    }

    [Fact]
    public void NegativeRotationSpeedFreezesTheHooks()
    {
        DualChargingHandleHooks hooks = ChargingHandle();
        // Set before Awake; 30 frames after the grab the hook has still not moved.
        hooks.RotationSpeed = -5f;
        Awake(hooks);
        Left.Input.Pos = hooks.transform.position + new Vector3(-0.05f, 0f, 0f);
        Left.Grab(hooks.Handle);
        Frames(30);
        Assert.Equal(Quaternion.identity, hooks.LeftHook.localRotation);
    }

    [Fact]
    public void MissingHandleLogsAnError()
    {
        // No handle is assigned, and the error, naming the object, is expected once it is
        // activated and runs a frame.
        GameObject go = Inactive("Hooks", Vector3.zero);
        go.AddComponent<DualChargingHandleHooks>();
        string errors = Errors(() =>
        {
            go.SetActive(true);
            Frames(1);
        });
        Assert.Contains("[DualChargingHandleHooks] Missing ClosedBoltHandle reference on Hooks.", errors);
    }

    private static GrabPlaySound Crate()
    {
        GameObject crate = Inactive("Crate", new Vector3(1f, 1f, 0f));
        GrabPlaySound sound = crate.AddComponent<GrabPlaySound>();
        sound.Target = crate.AddComponent<FVRPhysicalObject>();
        sound.GrabAudioEvent = new AudioEvent { Name = "Grab" };
        sound.ReleaseAudioEvent = new AudioEvent { Name = "Release" };
        return sound;
    }

    [Fact]
    public void GrabAndReleaseEachPlayTheirSoundOnceAtTheObject()
    {
        GrabPlaySound sound = Awake(Crate());
        Frames(3);
        Grab(Right, sound.Target);
        Frames(3);
        Right.Release();
        Frames(3);
        Assert.Equal("Grab Release", Sounds());
        Assert.Equal(new Vector3(1f, 1f, 0f), SM.Plays[0].Position);
        Assert.Equal("generic", SM.Plays[1].Via);
    }

    [Fact]
    public void EnablingWhileAlreadyHeldPlaysNoGrabSound()
    {
        // The target is grabbed while the component is disabled; enabling it later must not count
        // the existing hold as a grab, yet the later release still plays.
        GrabPlaySound sound = Awake(Crate());
        sound.enabled = false;
        Grab(Right, sound.Target);
        Frames(2);
        sound.enabled = true;
        Frames(2);
        Assert.Equal("", Sounds());
        Right.Release();
        Frames(1);
        Assert.Equal("Release", Sounds());
    }
}
