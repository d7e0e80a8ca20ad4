/*
 * The objects of each pass, built as a weapon maker's prefab holds them: each builder returns its
 * component on an inactive object with the fields set, so the caller wakes it with SetActive(true)
 * after any change of its own. The example and the tests share these builders and Move.
 */
using FistVR;
using UnityEngine;

public static class Prefabs
{
    public static readonly FireArmRoundClass[] RifleClasses = { FireArmRoundClass.FMJ, FireArmRoundClass.AP, FireArmRoundClass.Tracer };

    /// <summary>
    /// Moves the hand by offset in even steps, one frame of 1/90 s each.
    /// </summary>
    public static void Move(FVRViveHand hand, Vector3 offset, int steps)
    {
        Vector3 start = hand.Input.Pos;
        for (int i = 1; i <= steps; i++)
        {
            hand.Input.Pos = start + offset * ((float)i / steps);
            StandIn.Scene.RunFrame(1f / 90f);
        }
    }

    public static GameObject Child(string name, Transform parent, Vector3 localPos)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        return go;
    }

    public static GameObject Inactive(string name, Vector3 pos)
    {
        GameObject go = Child(name, null, pos);
        go.SetActive(false);
        return go;
    }

    /// <summary>
    /// Wakes the prefab the component belongs to: its root object is activated.
    /// </summary>
    public static T Awake<T>(T component) where T : Component
    {
        Transform root = component.transform;
        while (root.parent != null)
        {
            root = root.parent;
        }
        root.gameObject.SetActive(true);
        return component;
    }

    public static GameObject Spawn(GameObject prefab)
    {
        GameObject spawned = Object.Instantiate(prefab);
        spawned.SetActive(true);
        return spawned;
    }

    public static T WithCollider<T>(GameObject go, bool isTrigger) where T : Component
    {
        go.AddComponent<Collider>().isTrigger = isTrigger;
        return go.AddComponent<T>();
    }

    /// <summary>
    /// A charging handle with a hook on each side that turns 40 degrees about Z when active.
    /// </summary>
    public static DualChargingHandleHooks ChargingHandle()
    {
        GameObject handleObj = Inactive("ChargingHandle", new Vector3(0f, 1f, 0f));
        handleObj.AddComponent<ClosedBoltHandle>();
        DualChargingHandleHooks hooks = handleObj.AddComponent<DualChargingHandleHooks>();
        hooks.LeftHook = Child("LeftHook", handleObj.transform, Vector3.zero).transform;
        hooks.RightHook = Child("RightHook", handleObj.transform, Vector3.zero).transform;
        hooks.LeftHookActiveEulers = new Vector3(0f, 0f, 40f);
        hooks.RightHookActiveEulers = new Vector3(0f, 0f, -40f);
        return hooks;
    }

    /// <summary>
    /// A carbine with a foregrip carrying a laser on a child object and a button mesh.
    /// </summary>
    public static GripLaser GripLaser()
    {
        GameObject carbine = Inactive("Carbine", new Vector3(0f, 1f, 1f));
        GameObject gripObj = Child("Foregrip", carbine.transform, new Vector3(0f, -0.05f, 0.3f));
        GripLaser grip = gripObj.AddComponent<GripLaser>();
        grip.PrimaryObject = carbine.AddComponent<FVRFireArm>();
        Child("LaserModule", gripObj.transform, Vector3.zero).AddComponent<LaserLight>();
        grip.ButtonMesh = Child("LaserButton", gripObj.transform, Vector3.zero).transform;
        grip.ButtonPositionOn = new Vector3(0f, -0.004f, 0f);
        grip.ButtonRotationOn = new Vector3(0f, 0f, 20f);
        grip.AudEvent_LaserOn = new AudioEvent { Name = "LaserOn" };
        grip.AudEvent_LaserOff = new AudioEvent { Name = "LaserOff" };
        return grip;
    }

    /// <summary>
    /// A 5-round taped pair: Mag A (4 FMJ by default) and Mag B (AP, Tracer) under FlipPivot,
    /// 5 display bullets each and the insertion target beside Mag A's, a trigger at each end. Its ObjectWrapper names it as its own
    /// prefab, and the rifle rounds' meshes and materials are registered.
    /// </summary>
    public static MagTapeFix TapedMag()
    {
        foreach (FireArmRoundClass c in RifleClasses)
        {
            AM.Register(FireArmRoundType.a8x57, c, new Mesh(c.ToString()), new Material(c.ToString()), null);
        }
        GameObject root = Inactive("TapedMag", new Vector3(0.5f, 1f, 0.5f));
        MagTapeFix m = root.AddComponent<MagTapeFix>();
        m.ObjectWrapper = new FVRObject { Prefab = root };
        m.MagazineType = FireArmMagazineType.mRifle;
        m.RoundType = FireArmRoundType.a8x57;
        m.m_capacity = 5;
        m.DefaultLoadingPattern = new FVRFireArmMagazine.FVRMagazineLoadingPattern { Classes = new[] { FireArmRoundClass.FMJ, FireArmRoundClass.FMJ, FireArmRoundClass.FMJ, FireArmRoundClass.FMJ } };
        m.SecondaryDefaultLoadingPattern = new FVRFireArmMagazine.FVRMagazineLoadingPattern { Classes = new[] { FireArmRoundClass.AP, FireArmRoundClass.Tracer } };
        m.FlipSoundEvent = new AudioEvent { Name = "MagFlip" };
        m.StateBLocalEuler = new Vector3(180f, 0f, 0f);
        m.FlipPivot = Child("FlipPivot", root.transform, Vector3.zero).transform;
        m.FlipPivot.gameObject.AddComponent<Collider>();
        m.DisplayBullets = Bullets(Child("MagA", m.FlipPivot, new Vector3(0f, 0.1f, 0f)).transform, out m.DisplayMeshFilters, out m.DisplayRenderers);
        Child("InsertionTarget", m.DisplayBullets[0].transform.parent, new Vector3(0f, 0.02f, 0f));
        m.InactiveDisplayBullets = Bullets(Child("MagB", m.FlipPivot, new Vector3(0f, -0.1f, 0f)).transform, out m.InactiveDisplayMeshFilters, out m.InactiveDisplayRenderers);
        m.BottomRoundEjectionPos = Child("BottomOpening", root.transform, new Vector3(0f, -0.2f, 0f)).transform;
        WithCollider<MagTapeFixTrigger>(Child("TopTrigger", root.transform, Vector3.zero), true);
        WithCollider<MagTapeFixTrigger>(Child("BottomTrigger", root.transform, Vector3.zero), true).IsBottomEnd = true;
        return m;
    }

    private static GameObject[] Bullets(Transform side, out MeshFilter[] filters, out Renderer[] renderers)
    {
        GameObject[] bullets = new GameObject[5];
        filters = new MeshFilter[5];
        renderers = new Renderer[5];
        for (int i = 0; i < 5; i++)
        {
            bullets[i] = Child("Bullet" + i, side, new Vector3(0.004f, -0.01f * i, 0f));
            filters[i] = bullets[i].AddComponent<MeshFilter>();
            renderers[i] = bullets[i].AddComponent<Renderer>();
        }
        return bullets;
    }

    /// <summary>
    /// The round classes a side of a taped pair shows, top first, from its display bullets.
    /// </summary>
    public static string Shown(MagTapeFix m, string side)
    {
        string shown = "";
        for (int i = 0; i < 5; i++)
        {
            GameObject bullet = m.FlipPivot.Find(side).Find("Bullet" + i).gameObject;
            Mesh mesh = bullet.GetComponent<MeshFilter>().mesh;
            shown += bullet.activeSelf ? (mesh != null ? mesh.name : "none") + " " : "";
        }
        return shown.Trim();
    }

    /// <summary>
    /// A weapon taking the taped pair's type, with an empty magwell (a trigger tagged as one) at
    /// its mount.
    /// </summary>
    public static FVRFireArmReloadTriggerWell Magwell(FVRFireArm weapon)
    {
        weapon.MagazineType = FireArmMagazineType.mRifle;
        weapon.MagazineMountPos = Child("MagMount", weapon.transform, new Vector3(0f, -0.05f, 0.08f)).transform;
        GameObject wellObj = Child("Magwell", weapon.transform, new Vector3(0f, -0.05f, 0.08f));
        wellObj.tag = "FVRFireArmReloadTriggerWell";
        FVRFireArmReloadTriggerWell well = WithCollider<FVRFireArmReloadTriggerWell>(wellObj, true);
        well.FireArm = weapon;
        return well;
    }

    /// <summary>
    /// A tube shotgun with a 5-round tube, a loader on a 0.1 m rail along +Z, a carrier, a loading
    /// gate and the native reload trigger on a child object of the loader.
    /// </summary>
    public static ManualTubeLoad Shotgun()
    {
        GameObject shotgunObj = Inactive("Shotgun", new Vector3(-1f, 1f, 0f));
        TubeFedShotgun shotgun = shotgunObj.AddComponent<TubeFedShotgun>();
        shotgun.Magazine = Child("Tube", shotgunObj.transform, new Vector3(0f, -0.03f, 0.3f)).AddComponent<FVRFireArmMagazine>();
        shotgun.Magazine.RoundType = FireArmRoundType.a12gauge;
        shotgun.Magazine.m_capacity = 5;
        shotgun.Magazine.FireArm = shotgun;
        shotgun.ReloadTriggerWell = Child("ReloadWell", shotgunObj.transform, new Vector3(0f, -0.05f, 0.1f));
        shotgun.ReloadTriggerWell.AddComponent<Collider>().isTrigger = true;
        ManualTubeLoad loader = Child("ManualLoader", shotgunObj.transform, Vector3.zero).AddComponent<ManualTubeLoad>();
        loader.CarrierComparePoint1 = Child("Point1", shotgunObj.transform, new Vector3(0f, -0.05f, 0.1f)).transform;
        loader.CarrierComparePoint2 = Child("Point2", shotgunObj.transform, new Vector3(0f, -0.05f, 0.2f)).transform;
        loader.Carrier = Child("Carrier", shotgunObj.transform, new Vector3(0f, -0.04f, 0.08f)).transform;
        loader.LoadingGateObject = Child("LoadingGate", shotgunObj.transform, new Vector3(0f, -0.06f, 0.1f)).transform;
        loader.AudEvent_ShellInStart = new AudioEvent { Name = "ShellInStart" };
        loader.AudEvent_ShellIn = new AudioEvent { Name = "ShellIn" };
        Child("NativeReloadTrigger", loader.transform, Vector3.zero).AddComponent<FVRFireArmMagazineReloadTrigger>().Magazine = shotgun.Magazine;
        return loader;
    }

    /// <summary>
    /// A held shell of the first class with the others stacked as proxy rounds in the same hand.
    /// </summary>
    public static FVRFireArmRound Shells(FireArmRoundType type, params FireArmRoundClass[] classes)
    {
        GameObject shellObj = Inactive("Shell", new Vector3(-1f, 1.3f, 0f));
        FVRFireArmRound shell = WithCollider<FVRFireArmRound>(shellObj, false);
        shellObj.AddComponent<Rigidbody>();
        shell.RoundType = type;
        shell.RoundClass = classes[0];
        for (int i = 1; i < classes.Length; i++)
        {
            shell.ProxyRounds.Add(new FVRFireArmRound.ProxyRound { Class = classes[i] });
        }
        return Awake(shell);
    }

    /// <summary>
    /// The rifle: Safe and Single modes (on Single), a bolt on a rail from z 0 to 0.1 with its lock
    /// point at 0.02, a trigger, a trigger guard swinging 15 degrees about X, a hold-open tab that
    /// slides 0.008 m forward, a magwell and a magazine grab trigger, and the front release catch.
    /// </summary>
    public static Selbstlader1916 Selbstlader()
    {
        GameObject rifleObj = Inactive("Selbstlader", new Vector3(2f, 1f, 0f));
        Selbstlader1916 sl = rifleObj.AddComponent<Selbstlader1916>();
        Magwell(sl);
        sl.ReloadTriggerWellObject = sl.transform.Find("Magwell").gameObject;
        sl.FireSelector_Modes = new[] { new ClosedBoltWeapon.FireSelectorMode { ModeType = ClosedBoltWeapon.FireSelectorModeType.Safe }, new ClosedBoltWeapon.FireSelectorMode { ModeType = ClosedBoltWeapon.FireSelectorModeType.Single } };
        sl.FireSelectorModeIndex = 1;
        sl.BoltDropsWhenMagazineInserted = true;
        sl.Trigger = Child("Trigger", rifleObj.transform, new Vector3(0f, -0.03f, 0.05f)).transform;
        sl.Audio_BoltLockedClick = new AudioEvent { Name = "BoltLockedClick" };
        sl.MagLatchButtonTransform = Child("ReleaseCatch", rifleObj.transform, new Vector3(0f, -0.06f, 0.12f)).transform;
        sl.Bolt = Child("Bolt", rifleObj.transform, Vector3.zero).AddComponent<ClosedBolt>();
        sl.Bolt.Weapon = sl;
        sl.Bolt.Point_Bolt_Forward = Child("BoltForward", rifleObj.transform, new Vector3(0f, 0.03f, 0.1f)).transform;
        sl.Bolt.Point_Bolt_LockPoint = Child("BoltLockPoint", rifleObj.transform, new Vector3(0f, 0.03f, 0.02f)).transform;
        sl.Bolt.Point_Bolt_Rear = Child("BoltRear", rifleObj.transform, new Vector3(0f, 0.03f, 0f)).transform;
        sl.TriggerGuard = Child("TriggerGuard", rifleObj.transform, new Vector3(0f, -0.04f, 0.05f)).AddComponent<Selbstlader1916TriggerGuard>();
        sl.TriggerGuard.Weapon = sl;
        sl.TriggerGuard.Audio_Open = new AudioEvent { Name = "GuardOpen" };
        sl.TriggerGuard.Audio_Close = new AudioEvent { Name = "GuardClose" };
        sl.HoldOpenTabs = Child("HoldOpenTab", rifleObj.transform, new Vector3(0.02f, 0.03f, 0.04f)).AddComponent<Selbstlader1916HoldOpenTabs>();
        sl.HoldOpenTabs.Weapon = sl;
        sl.HoldOpenTabs.Audio_TabPush = new AudioEvent { Name = "TabPush" };
        sl.HoldOpenTabs.Audio_TabRelease = new AudioEvent { Name = "TabRelease" };
        sl.MagGrabTriggerObject = Child("MagGrabTrigger", rifleObj.transform, new Vector3(0f, -0.06f, 0.08f));
        WithCollider<FVRInteractiveObject>(sl.MagGrabTriggerObject, true);
        Child("Foregrip", rifleObj.transform, new Vector3(0f, -0.02f, 0.3f)).AddComponent<FVRAlternateGrip>().PrimaryObject = sl;
        return sl;
    }

    /// <summary>
    /// A loose rifle magazine with its reload trigger on a child object.
    /// </summary>
    public static FVRFireArmReloadTriggerMag RifleMag()
    {
        GameObject magObj = Inactive("RifleMag", new Vector3(2f, 0.8f, 0.1f));
        FVRFireArmMagazine mag = magObj.AddComponent<FVRFireArmMagazine>();
        mag.MagazineType = FireArmMagazineType.mRifle;
        FVRFireArmReloadTriggerMag trigger = WithCollider<FVRFireArmReloadTriggerMag>(Child("MagReloadTrigger", magObj.transform, Vector3.zero), true);
        trigger.Magazine = mag;
        Awake(mag);
        return trigger;
    }
}
