/*
 * Stand-in for the game's firearms, written from what the components call: magazine loading and
 * ejection, handling sounds, a closed-bolt weapon whose trigger fires (a shot is printed and
 * counted, the bolt recoils) and whose bolt runs along its rail, locks on its catch and can be
 * wedged by the safety, and a tube-fed shotgun. There is no ballistics and nothing is drawn.
 */
using System;
using UnityEngine;

namespace FistVR
{
    [Serializable]
    public class SecondaryMagazineSlot
    {
        [NonSerialized]
        public FVRFireArmMagazine Magazine;
        [NonSerialized]
        public float m_ejectDelay;
        [NonSerialized]
        public FVRFireArmMagazine m_lastEjectedMag;
    }

    public class AttachableFireArm : MonoBehaviour
    {
        public FireArmMagazineType MagazineType;
        [NonSerialized]
        public FVRFireArmMagazine Magazine;
        [NonSerialized]
        public float EjectDelay;
        [NonSerialized]
        public FVRFireArmMagazine LastEjectedMag;
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public FireArmMagazineType MagazineType;
        public FVRFireArmMagazine Magazine;
        /// <summary>
        /// Where a seated magazine sits; GetMagMountPos gives it.
        /// </summary>
        public Transform MagazineMountPos;
        public SecondaryMagazineSlot[] SecondaryMagazineSlots = new SecondaryMagazineSlot[0];
        [NonSerialized]
        public bool HasBelt;
        /// <summary>
        /// Seconds during which the magazine just ejected cannot go back in.
        /// </summary>
        [NonSerialized]
        public float EjectDelay;
        [NonSerialized]
        public FVRFireArmMagazine LastEjectedMag;

        public override void FVRUpdate()
        {
            base.FVRUpdate();
            if (EjectDelay > 0f)
            {
                EjectDelay -= Time.deltaTime;
            }
        }

        public Transform GetMagMountPos(bool isBeltBox)
        {
            return MagazineMountPos;
        }

        public void PlayAudioAsHandling(AudioEvent ev, Vector3 pos)
        {
            SM.Record(ev, pos, "handling, " + name);
        }

        /// <summary>
        /// Seats the magazine at the mount: it leaves any hand, is parented to the weapon and
        /// locked.
        /// </summary>
        public virtual void LoadMag(FVRFireArmMagazine mag)
        {
            mag.ForceBreakInteraction();
            Magazine = mag;
            mag.FireArm = this;
            mag.State = FVRFireArmMagazine.MagazineState.Locked;
            Transform mount = MagazineMountPos != null ? MagazineMountPos : transform;
            mag.transform.SetParent(mount, false);
            mag.transform.localPosition = Vector3.zero;
            mag.transform.localRotation = Quaternion.identity;
        }

        public virtual void EjectMag(bool PhysicalRelease = false)
        {
            FVRFireArmMagazine mag = Magazine;
            if (mag == null)
            {
                return;
            }
            Magazine = null;
            mag.FireArm = null;
            mag.State = FVRFireArmMagazine.MagazineState.Free;
            mag.transform.SetParent(null);
            LastEjectedMag = mag;
            EjectDelay = 0.4f;
        }
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public enum FireSelectorModeType
        {
            Safe,
            Single
        }

        [Serializable]
        public class FireSelectorMode
        {
            public FireSelectorModeType ModeType;
        }

        public ClosedBolt Bolt;
        public bool HasMagReleaseButton = true;
        public FireSelectorMode[] FireSelector_Modes = new FireSelectorMode[0];
        public int FireSelectorModeIndex;
        public bool HasTrigger = true;
        public Transform Trigger;
        public float Trigger_ForwardValue;
        public float Trigger_RearwardValue = 20f;
        public InterpStyle TriggerInterpStyle = InterpStyle.Rotation;
        public Axis TriggerAxis = Axis.X;
        /// <summary>
        /// The trigger let up below this re-arms it; pulled past it while armed and off Safe, it
        /// fires.
        /// </summary>
        public float TriggerResetThreshold = 0.45f;
        public bool BoltLocksWhenNoMagazineFound;
        public bool BoltDropsWhenMagazineInserted;

        /// <summary>
        /// Holds the bolt on its catch as it comes forward past the lock point.
        /// </summary>
        [NonSerialized]
        public bool IsBoltCatchButtonHeld;
        [NonSerialized]
        public int ShotsFired;
        private float m_triggerFloat;

        public bool IsWeaponOnSafe()
        {
            return FireSelectorModeIndex >= 0 && FireSelectorModeIndex < FireSelector_Modes.Length && FireSelector_Modes[FireSelectorModeIndex].ModeType == FireSelectorModeType.Safe;
        }

        /// <summary>
        /// Runs the bolt, then poses the trigger from the finger's pull.
        /// </summary>
        public override void FVRUpdate()
        {
            base.FVRUpdate();
            if (Bolt != null)
            {
                Bolt.UpdateBolt(Time.deltaTime);
            }
            if (HasTrigger && Trigger != null)
            {
                SetAnimatedComponent(Trigger, Mathf.Lerp(Trigger_ForwardValue, Trigger_RearwardValue, m_triggerFloat), TriggerInterpStyle, TriggerAxis);
            }
        }

        /// <summary>
        /// The firing hand: a classic touchpad press to the left steps the fire selector to the
        /// next mode, the trigger re-arms when let up and fires once per pull off Safe, and BY
        /// held is the bolt catch button.
        /// </summary>
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            if (!hand.IsInStreamlinedMode && hand.Input.TouchpadDown && hand.Input.TouchpadAxes.x < -0.5f && FireSelector_Modes.Length > 0)
            {
                FireSelectorModeIndex = (FireSelectorModeIndex + 1) % FireSelector_Modes.Length;
            }
            m_triggerFloat = hand.Input.TriggerFloat;
            if (m_triggerFloat < TriggerResetThreshold)
            {
                m_hasTriggeredUpSinceBegin = true;
            }
            else if (m_hasTriggeredUpSinceBegin && !IsWeaponOnSafe())
            {
                m_hasTriggeredUpSinceBegin = false;
                ShotsFired++;
                Debug.Log("[ClosedBoltWeapon] " + name + " fired shot " + ShotsFired + ".");
                if (Bolt != null)
                {
                    Bolt.m_curBoltSpeed = -Bolt.Speed_Rearward;
                }
            }
            IsBoltCatchButtonHeld = hand.Input.BYButtonPressed;
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            m_triggerFloat = 0f;
        }

        public override void LoadMag(FVRFireArmMagazine mag)
        {
            base.LoadMag(mag);
            if (BoltDropsWhenMagazineInserted && Bolt != null && Bolt.IsBoltLocked())
            {
                Bolt.ReleaseBolt();
            }
        }
    }

    /// <summary>
    /// A bolt on a straight rail along its parent's local Z, forward being the larger Z. Held, it
    /// follows the hand; let go, it springs forward. Coming forward past the lock point while the
    /// weapon's catch is held (or with no magazine where the weapon locks then), it locks there.
    /// A locked bolt pulled to the rear and let go springs forward. With UsesAKSafetyLock on a
    /// weapon on Safe, a bolt at the safety lock point cannot move back.
    /// </summary>
    public class ClosedBolt : FVRInteractiveObject
    {
        public enum BoltPos
        {
            Forward,
            ForwardToMid,
            Locked,
            LockedToRear,
            Rear
        }

        public ClosedBoltWeapon Weapon;
        public Transform Point_Bolt_Forward;
        public Transform Point_Bolt_LockPoint;
        public Transform Point_Bolt_Rear;
        public Transform Point_Bolt_SafetyLock;
        public bool UsesAKSafetyLock;
        public float Speed_Forward = 3f;
        public float Speed_Rearward = 3f;

        [NonSerialized]
        public BoltPos CurPos;
        [NonSerialized]
        public float m_boltZ_current;
        [NonSerialized]
        public float m_boltZ_safetylock;
        [NonSerialized]
        public float m_curBoltSpeed;

        private bool m_isLocked;
        private bool m_isPulledBackWhileLocked;
        private float m_grabOffset;

        public override void Awake()
        {
            base.Awake();
            m_boltZ_current = Point_Bolt_Forward.localPosition.z;
            transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, m_boltZ_current);
        }

        public bool IsBoltLocked()
        {
            return m_isLocked;
        }

        public void ReleaseBolt()
        {
            m_isLocked = false;
            m_isPulledBackWhileLocked = false;
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            m_grabOffset = m_boltZ_current - HandZ(hand);
        }

        private float HandZ(FVRViveHand hand)
        {
            return transform.parent.InverseTransformPoint(hand.Input.Pos).z;
        }

        internal void UpdateBolt(float dt)
        {
            float forwardZ = Point_Bolt_Forward.localPosition.z;
            float rearZ = Point_Bolt_Rear.localPosition.z;
            float lockZ = Point_Bolt_LockPoint.localPosition.z;
            float prevZ = m_boltZ_current;
            float z = prevZ;
            if (IsHeld && m_hand != null)
            {
                z = Mathf.Clamp(HandZ(m_hand) + m_grabOffset, rearZ, m_isLocked ? lockZ : forwardZ);
                m_curBoltSpeed = 0f;
                m_isPulledBackWhileLocked |= m_isLocked && z <= rearZ + 0.001f;
            }
            else if (m_isLocked && !m_isPulledBackWhileLocked)
            {
                z = lockZ;
                m_curBoltSpeed = 0f;
            }
            else
            {
                // A locked bolt let go after being pulled to the rear springs forward.
                ReleaseBolt();
                if (m_curBoltSpeed < 0f)
                {
                    z += m_curBoltSpeed * dt;
                    if (z <= rearZ)
                    {
                        z = rearZ;
                        m_curBoltSpeed = Speed_Forward;
                    }
                }
                else if (z < forwardZ)
                {
                    z = Mathf.Min(z + Speed_Forward * dt, forwardZ);
                    m_curBoltSpeed = z < forwardZ ? Speed_Forward : 0f;
                    bool catchHeld = Weapon.IsBoltCatchButtonHeld || (Weapon.BoltLocksWhenNoMagazineFound && Weapon.Magazine == null);
                    if (catchHeld && prevZ < lockZ && z >= lockZ)
                    {
                        z = lockZ;
                        m_isLocked = true;
                        m_curBoltSpeed = 0f;
                    }
                }
            }
            if (UsesAKSafetyLock && Weapon.IsWeaponOnSafe() && prevZ >= m_boltZ_safetylock - 0.0005f && z < m_boltZ_safetylock)
            {
                z = m_boltZ_safetylock;
                m_curBoltSpeed = 0f;
            }
            m_boltZ_current = z;
            transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, z);
            if (z >= forwardZ - 0.001f) CurPos = BoltPos.Forward;
            else if (z <= rearZ + 0.001f) CurPos = BoltPos.Rear;
            else if (Mathf.Abs(z - lockZ) < 0.001f) CurPos = BoltPos.Locked;
            else CurPos = z > lockZ ? BoltPos.ForwardToMid : BoltPos.LockedToRear;
        }
    }

    public class ClosedBoltSecondarySwitch : MonoBehaviour
    {
        public ClosedBoltWeapon Weapon;
    }

    public class TubeFedShotgun : FVRFireArm
    {
        public bool UsesAnimatedCarrier = true;
        /// <summary>
        /// The object holding the tube's reload trigger colliders.
        /// </summary>
        public GameObject ReloadTriggerWell;
        /// <summary>
        /// Whether the action shows a round taken from the tube, and whether it is on the lower
        /// path.
        /// </summary>
        [NonSerialized]
        public bool m_hasExtractedRound;
        [NonSerialized]
        public bool m_isExtractedRoundOnLowerPath;

        public bool HasExtractedRound()
        {
            return m_hasExtractedRound;
        }
    }
}
