/*
 * The start: plays the host's part through the stand-in. Each pass builds its objects as a
 * weapon maker's prefab holds them (Prefabs.cs), runs frames at 90 per second, moves the player's
 * hands through the component's job and prints what happens, with the components' own debug
 * logging on and the stand-in's sound lines.
 */
using System;
using FistVR;
using StandIn;
using UnityEngine;
using static Prefabs;

// Runs six passes in a fixed order: each builds its objects, wakes them, drives the two shared
// hands through their input fields and prints state between batches of frames. The hands are made
// once and reused, so an input flag set in one pass, such as the right hand's streamlined mode,
// stays set in later passes. PrintLaser, PrintCarrier, PrintRifle and MoveBolt capture grip,
// loader, tube and sl, so each works only once its pass has assigned them.
const float Frame = 1f / 90f;
FVRViveHand[] hands = Scene.CreateHands();
FVRViveHand left = hands[0];
FVRViveHand right = hands[1];

Console.WriteLine("== DualChargingHandleHooks: grabbed from the left, then the right, then let go ==");
DualChargingHandleHooks hooks = ChargingHandle();
hooks.EnableDebugLogging = true;
Awake(hooks);
Transform handleT = hooks.transform;
// Left grabs first, then right; the ±0.05 X offset puts each hand on its own side of the handle.
// The hand is held for 45 frames, which is 0.5 s at 90 frames per second.
foreach (FVRViveHand hand in hands)
{
    hand.Input.Pos = handleT.position + new Vector3(hand == left ? -0.05f : 0.05f, 0f, 0f);
    hand.Grab(hooks.Handle);
    Scene.RunFrames(45, Frame);
    Console.WriteLine("held by the " + hand.name + ": left hook " + hooks.LeftHook.localEulerAngles + ", right hook " + hooks.RightHook.localEulerAngles);
    hand.Release();
}
// The same 0.5 s runs after the last release so the hooks can move before the final print.
Scene.RunFrames(45, Frame);
Console.WriteLine("let go: left hook " + hooks.LeftHook.localEulerAngles + ", right hook " + hooks.RightHook.localEulerAngles);

Console.WriteLine("== GrabPlaySound: an object grabbed and dropped ==");
GameObject crate = Inactive("Crate", new Vector3(1f, 1f, 0f));
GrabPlaySound grabSound = crate.AddComponent<GrabPlaySound>();
grabSound.Target = crate.AddComponent<FVRPhysicalObject>();
grabSound.GrabAudioEvent = new AudioEvent { Name = "Grab" };
grabSound.ReleaseAudioEvent = new AudioEvent { Name = "Release" };
// The object is activated only after Target and both sound events are set, following the builders'
// order.
Awake(grabSound);
right.Input.Pos = crate.transform.position;
right.Grab(grabSound.Target);
Scene.RunFrames(3, Frame);
right.Release();
Scene.RunFrames(3, Frame);

Console.WriteLine("== GripLaser: BY in streamlined mode, the top of the touchpad twice in classic mode, let go ==");
GripLaser grip = GripLaser();
grip.TurnOffOnRelease = true;
grip.EnableDebugLogging = true;
Awake(grip);
left.Input.Pos = grip.transform.position;
left.Grab(grip);
left.IsInStreamlinedMode = true;
left.Input.BYButtonDown = true;
Scene.RunFrames(20, Frame);
PrintLaser("BY pressed");
left.IsInStreamlinedMode = false;
for (int i = 0; i < 2; i++)
{
    left.Input.TouchpadDown = true;
    // The axes (0.1, 0.9) sit near the top centre of the touchpad. The press is repeated so the
    // state after each press is printed.
    left.Input.TouchpadAxes = new Vector2(0.1f, 0.9f);
    Scene.RunFrames(20, Frame);
    PrintLaser("touchpad up pressed");
}
// TurnOffOnRelease was set at the start of this pass, so the next print shows the laser after
// letting go.
left.Release();
Scene.RunFrames(20, Frame);
PrintLaser("let go");

Console.WriteLine("== MagTapeFix and MagTapeFixTrigger: spawned, flipped in hand, copied, bottom end into a magwell ==");
MagTapeFix magPrefab = TapedMag();
magPrefab.EnableDebugLogging = true;
// The prefab stays inactive; Spawn makes and activates a copy, and every later step works on that
// copy.
MagTapeFix mag = Spawn(magPrefab.gameObject).GetComponent<MagTapeFix>();
PrintMag("spawned", mag);
right.Input.Pos = mag.transform.position;
right.Grab(mag);
right.IsInStreamlinedMode = true;
right.Input.AXButtonDown = true;
Scene.RunFrames(10, Frame);
PrintMag("flipped in hand", mag);
// The copy is printed as soon as it is made.
PrintMag("spawn-lock copy", mag.DuplicateFromSpawnLock(right).GetComponent<MagTapeFix>());
right.Input.AXButtonDown = true;
Scene.RunFrames(10, Frame);
PrintMag("flipped back", mag);
// A fresh rifle whose Magwell sets mRifle, the taped pair's type, and whose magazine slot starts
// empty.
FVRFireArmReloadTriggerWell well = Magwell(new GameObject("Rifle").AddComponent<FVRFireArm>());
Scene.Contact(mag.transform.Find("BottomTrigger").GetComponent<Collider>(), well.GetComponent<Collider>());
PrintMag("bottom end in the magwell", mag);
Console.WriteLine("seated magazine: " + (well.FireArm.Magazine != null ? well.FireArm.Magazine.name : "none"));

Console.WriteLine("== ManualTubeLoad: a stack of two shells pushed along the rail ==");
ManualTubeLoad loader = Shotgun();
loader.debug = true;
Awake(loader);
// Shotgun returns the loader on a direct child of the shotgun root, so the tube is read from the
// loader's parent.
FVRFireArmMagazine tube = loader.transform.parent.GetComponent<TubeFedShotgun>().Magazine;
left.Input.Pos = new Vector3(-1f, 1.3f, 0f);
// Buckshot is held and Slug is the one proxy round, since the hand already sits at the shell's
// position.
left.Grab(Shells(FireArmRoundType.a12gauge, FireArmRoundClass.Buckshot, FireArmRoundClass.Slug));
Scene.RunFrames(5, Frame);
PrintCarrier("shell held away from the gun");
// One pass per shell. The gun is not rotated and Point1 is at local z 0.1, so the 0.1 m push along
// +Z carries the hand to Point2 at z 0.2.
for (int n = 0; n < 2; n++)
{
    left.Input.Pos = loader.CarrierComparePoint1.position;
    Scene.RunFrames(20, Frame);
    PrintCarrier("shell at the gate");
    Move(left, new Vector3(0f, 0f, 0.1f), 20);
    PrintCarrier("shell pushed along the rail");
}
left.Input.Pos = new Vector3(-1f, 1.3f, 0f);
Scene.RunFrames(20, Frame);
PrintCarrier("hand away from the gun");
UnityEngine.Object.Destroy(loader.transform.parent.gameObject);

Console.WriteLine("== Selbstlader1916 with its trigger guard and hold-open tabs ==");
Selbstlader1916 sl = Selbstlader();
sl.EnableDebugLogging = true;
Awake(sl);
Scene.RunFrame(Frame);
PrintRifle("spawned");
right.Input.Pos = sl.transform.position;
right.Grab(sl);
right.Input.AXButtonDown = true;
Scene.RunFrames(10, Frame);
PrintRifle("firing hand pressed AX");
right.Input.TriggerFloat = 1f;
Scene.RunFrames(5, Frame);
PrintRifle("trigger pulled with the guard open");
right.Input.TriggerFloat = 0f;
// BY held is read into the weapon's catch flag. In MoveBolt the bolt springs forward from the rear
// at z 0 by 3/90 ≈ 0.033 per frame, passing the lock point at 0.02 on the first frame, where it
// locks.
right.Input.BYButtonPressed = true;
Scene.RunFrame(Frame);
MoveBolt(-0.1f);
right.Input.BYButtonPressed = false;
Scene.RunFrames(5, Frame);
PrintRifle("bolt pulled back with the bolt catch held");
FVRFireArmReloadTriggerMag rifleMag = RifleMag();
// With BoltDropsWhenMagazineInserted set, a magazine taken by the magwell releases a locked bolt.
Scene.Contact(rifleMag.GetComponent<Collider>(), sl.ReloadTriggerWellObject.GetComponent<Collider>());
Scene.RunFrames(5, Frame);
PrintRifle("magazine inserted");
left.Input.Pos = sl.TriggerGuard.transform.position;
left.Grab(sl.TriggerGuard);
Move(left, new Vector3(0f, 0.03f, 0f), 6);
left.Release();
Scene.RunFrames(10, Frame);
PrintRifle("guard pushed shut by hand");
right.Input.TriggerFloat = 1f;
Scene.RunFrames(10, Frame);
PrintRifle("trigger pulled with the guard closed");
right.Input.TriggerFloat = 0f;
Scene.RunFrames(10, Frame);
sl.FireSelectorModeIndex = 0;
MoveBolt(-0.05f);
PrintRifle("on Safe, bolt grabbed and pulled");
sl.FireSelectorModeIndex = 1;
left.Input.Pos = sl.HoldOpenTabs.transform.position;
left.Grab(sl.HoldOpenTabs);
Move(left, new Vector3(0f, 0f, 0.01f), 10);
left.Release();
Scene.RunFrames(5, Frame);
PrintRifle("tab pushed forward");
// 0.03 m is short of the 0.1 m rail, so the bolt is let go before reaching the rear.
MoveBolt(-0.03f);
PrintRifle("bolt pulled part way and let go");

// The hand starts on the bolt, so the grab offset is zero and the bolt follows the hand's world Z.
// The rifle is not rotated, so this is also its rail Z. The ten frames after letting go give it
// time to spring forward or lock.
void MoveBolt(float distance)
{
    left.Input.Pos = sl.Bolt.transform.position;
    left.Grab(sl.Bolt);
    Move(left, new Vector3(0f, 0f, distance), 10);
    left.Release();
    Scene.RunFrames(10, Frame);
}

void PrintLaser(string when)
{
    Console.WriteLine("laser " + when + ": " + (grip.Laser.IsActive ? "on" : "off") + ", button at " + grip.ButtonMesh.localPosition + " " + grip.ButtonMesh.localEulerAngles);
}

void PrintCarrier(string when)
{
    // An empty left hand prints "nothing".
    Console.WriteLine(when + ": carrier " + Signed(loader.Carrier.localEulerAngles.x) + ", gate " + Signed(loader.LoadingGateObject.localEulerAngles.y) + ", tube holds " + tube.m_numRounds
        + ", hand holds " + (left.CurrentInteractable != null ? ((FVRFireArmRound)left.CurrentInteractable).RoundClass.ToString() : "nothing"));
}

void PrintRifle(string when)
{
    Console.WriteLine(when + ": guard " + Signed(sl.TriggerGuard.transform.localEulerAngles.x) + " deg, magwell " + (sl.IsMagWellUnlocked() ? "unlocked" : "locked")
        + " (collider " + (sl.ReloadTriggerWellObject.GetComponent<Collider>().enabled ? "on" : "off") + "), bolt " + sl.Bolt.CurPos + (sl.Bolt.IsBoltLocked() ? " locked" : "")
        + ", tab " + (sl.HoldOpenTabs.IsHoldOpenEngaged() ? "latched" : "at rest") + ", trigger " + Signed(sl.Trigger.localEulerAngles.x) + " deg, release catch y "
        + sl.MagLatchButtonTransform.localPosition.y.ToString("F3") + ", magazine " + (sl.Magazine != null ? "in" : "out") + ", shots " + sl.ShotsFired);
}

static void PrintMag(string when, MagTapeFix m)
{
    Console.WriteLine("mag " + when + ": Mag A shows [" + Shown(m, "MagA") + "], Mag B shows [" + Shown(m, "MagB") + "], top count " + m.m_numRounds + ", pivot " + m.FlipPivot.localEulerAngles);
}

// Maps angles above 180 to negative ones for printing: 350 gives -10.0, while 180 stays 180.0.
static string Signed(float angle)
{
    return (angle > 180f ? angle - 360f : angle).ToString("F1");
}
