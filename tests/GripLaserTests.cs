/*
 * Drives a grip-mounted laser with hand input and checks the laser state, the button mesh pose and
 * the sounds played. Each test builds the grip, wakes it, grabs it with the left hand and runs
 * frames so the component reacts.
 */
using FistVR;
using UnityEngine;
using Xunit;
using static Prefabs;

public class GripLaserTests : SceneTest
{
    /// <summary>
    /// One touchpad press at the given axes, then one frame so the press is handled.
    /// </summary>
    private static void Press(FVRViveHand hand, Vector2 axes)
    {
        hand.Input.TouchpadDown = true;
        hand.Input.TouchpadAxes = axes;
        Frames(1);
    }

    [Fact]
    public void ByInStreamlinedModeTogglesTheLaserFoundInChildrenAndEasesTheButton()
    {
        // In streamlined mode BY toggles the laser, looked up here by its child name; 20 frames
        // later the button mesh has reached the on position and a 20 degree z angle.
        GripLaser grip = Awake(GripLaser());
        Grab(Left, grip);
        Left.IsInStreamlinedMode = true;
        Left.Input.BYButtonDown = true;
        Frames(1);
        Assert.True(grip.transform.Find("LaserModule").GetComponent<LaserLight>().IsActive);
        Frames(20);
        Assert.Equal(grip.ButtonPositionOn, grip.ButtonMesh.localPosition);
        AssertAngle(20f, grip.ButtonMesh.localEulerAngles.z);
        Assert.Equal("LaserOn", Sounds());
        // The sound goes through the carbine handling path, and the grip leaves its primary object
        // both held and alt-held.
        Assert.Equal("handling, Carbine", SM.Plays[0].Via);
        Assert.True(grip.PrimaryObject.IsHeld && grip.PrimaryObject.IsAltHeld);
    }

    [Fact]
    public void ClassicModeTogglesOnlyOnAPressNearTheTop()
    {
        GripLaser grip = Awake(GripLaser());
        Grab(Left, grip);
        // Neither a press to the right nor one near the centre toggles, and BY does nothing
        // outside streamlined mode; only the upper-left press at y 0.6 turns the laser on.
        Press(Left, new Vector2(0.9f, 0.1f));
        Press(Left, new Vector2(0.05f, 0.1f));
        Left.Input.BYButtonDown = true;
        Frames(1);
        Assert.False(grip.Laser.IsActive);
        Press(Left, new Vector2(-0.5f, 0.6f));
        Assert.True(grip.Laser.IsActive);
    }

    [Fact]
    public void ReleaseTurnsTheLaserOffWithASoundOnlyWhenItWasOn()
    {
        GripLaser grip = GripLaser();
        grip.TurnOffOnRelease = true;
        // With no primary object the release sound plays through the generic path, and releasing
        // while the laser is off plays nothing.
        grip.PrimaryObject = null;
        Awake(grip);
        Grab(Left, grip);
        Left.Release();
        Frames(1);
        Assert.Equal("", Sounds());
        Grab(Left, grip);
        Press(Left, Vector2.up);
        Left.Release();
        Frames(1);
        Assert.False(grip.Laser.IsActive);
        Assert.Equal("LaserOn LaserOff", Sounds());
        Assert.Equal("generic", SM.Plays[1].Via);
    }

    [Fact]
    public void StartSnapsTheButtonToTheStartStateAndCanCaptureTheOffPose()
    {
        GripLaser grip = GripLaser();
        grip.StartActive = true;
        grip.AutoCaptureOffState = true;
        // The button starts at this pose, which AutoCaptureOffState stores as the off pose before
        // StartActive snaps the button to the on pose.
        grip.ButtonMesh.localPosition = new Vector3(0f, 0.002f, 0f);
        Awake(grip);
        Frames(1);
        Assert.True(grip.Laser.IsActive);
        Assert.Equal(grip.ButtonPositionOn, grip.ButtonMesh.localPosition);
        Assert.Equal(new Vector3(0f, 0.002f, 0f), grip.ButtonPositionOff);
    }

    [Fact]
    public void DestroyingTheGripTurnsTheLaserOff()
    {
        GripLaser grip = GripLaser();
        grip.StartActive = true;
        Awake(grip);
        Frames(1);
        Object.Destroy(grip);
        Assert.False(grip.Laser.IsActive);
    }
}
