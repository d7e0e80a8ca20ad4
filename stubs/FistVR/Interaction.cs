/*
 * Stand-in for the game's interaction core, written from what the components call: interactive
 * and physical objects, alternate grips, the VR hands and their input, the movement manager, the
 * sound manager (no audio device: each play prints one line and is recorded) and the ammunition
 * data. A hand's grab calls BeginInteraction, its release EndInteraction; StandIn.Scene runs the
 * frames that drive them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        /// <summary>
        /// A simple-interact object is clicked, not held: a grab calls SimpleInteraction.
        /// </summary>
        public bool IsSimpleInteract;

        [NonSerialized]
        public FVRViveHand m_hand;

        /// <summary>
        /// Set once the holding hand's trigger has been let up since the grab began.
        /// </summary>
        [NonSerialized]
        protected bool m_hasTriggeredUpSinceBegin;

        public bool IsHeld { get; internal set; }

        public virtual void Awake()
        {
        }

        public virtual void Start()
        {
        }

        /// <summary>
        /// A destroyed object leaves the hand that held it.
        /// </summary>
        public virtual void OnDestroy()
        {
            if (m_hand != null && m_hand.CurrentInteractable == this)
            {
                m_hand.CurrentInteractable = null;
            }
        }

        public virtual void FVRUpdate()
        {
        }

        public virtual void FVRFixedUpdate()
        {
        }

        public virtual bool IsInteractable()
        {
            return true;
        }

        public virtual void SimpleInteraction(FVRViveHand hand)
        {
        }

        public virtual void BeginInteraction(FVRViveHand hand)
        {
            IsHeld = true;
            m_hand = hand;
            m_hasTriggeredUpSinceBegin = false;
        }

        public virtual void UpdateInteraction(FVRViveHand hand)
        {
            if (hand.Input.TriggerFloat < 0.1f)
            {
                m_hasTriggeredUpSinceBegin = true;
            }
        }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            IsHeld = false;
            m_hand = null;
        }

        /// <summary>
        /// Makes the holding hand let go, which ends the interaction.
        /// </summary>
        public void ForceBreakInteraction()
        {
            FVRViveHand hand = m_hand;
            if (hand != null)
            {
                if (hand.CurrentInteractable == this)
                {
                    hand.CurrentInteractable = null;
                }
                EndInteraction(hand);
            }
        }

        /// <summary>
        /// The point of the segment from a to b nearest to point.
        /// </summary>
        public Vector3 GetClosestValidPoint(Vector3 a, Vector3 b, Vector3 point)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(point - a, ab) / ab.sqrMagnitude) : 0f;
            return a + ab * t;
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum InterpStyle
        {
            Translate,
            Rotation
        }

        public enum Axis
        {
            X,
            Y,
            Z
        }

        /// <summary>
        /// True while the object is held only through one of its alternate grips.
        /// </summary>
        [NonSerialized]
        public bool IsAltHeld;

        [NonSerialized]
        public FVRQuickBeltSlot QuickbeltSlot;

        [NonSerialized]
        public Rigidbody RootRigidbody;

        /// <summary>
        /// The spawn data this object was made from, if any.
        /// </summary>
        public FVRObject ObjectWrapper;

        public override void Awake()
        {
            base.Awake();
            RootRigidbody = GetComponent<Rigidbody>();
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            IsAltHeld = false;
        }

        /// <summary>
        /// Let go by its main hand, the object stays held by another hand on one of its alternate
        /// grips, with IsAltHeld set.
        /// </summary>
        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            foreach (FVRAlternateGrip grip in GetComponentsInChildren<FVRAlternateGrip>(true))
            {
                if (grip.PrimaryObject == this && grip.IsHeld && grip.m_hand != hand)
                {
                    IsHeld = true;
                    m_hand = grip.m_hand;
                    IsAltHeld = true;
                    break;
                }
            }
        }

        /// <summary>
        /// A new, awake copy made as Instantiate makes one, from the prefab this object was spawned
        /// from (or from this object when it has none), placed where this object is.
        /// </summary>
        public virtual GameObject DuplicateFromSpawnLock(FVRViveHand hand)
        {
            GameObject copy = Instantiate(ObjectWrapper != null && ObjectWrapper.Prefab != null ? ObjectWrapper.Prefab : gameObject);
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            copy.SetActive(true);
            return copy;
        }

        public void SetAllCollidersToLayer(bool triggersToo, string layerName)
        {
            foreach (Collider col in GetComponentsInChildren<Collider>(true))
            {
                if (triggersToo || !col.isTrigger)
                {
                    col.gameObject.layer = LayerMask.NameToLayer(layerName);
                }
            }
        }

        /// <summary>
        /// Translate sets that component of the local position; Rotation sets the local rotation to
        /// that angle about that axis alone.
        /// </summary>
        public void SetAnimatedComponent(Transform t, float val, InterpStyle interp, Axis axis)
        {
            Vector3 v = interp == InterpStyle.Translate ? t.localPosition : Vector3.zero;
            if (axis == Axis.X) v.x = val;
            else if (axis == Axis.Y) v.y = val;
            else v.z = val;
            if (interp == InterpStyle.Translate)
            {
                t.localPosition = v;
            }
            else
            {
                t.localEulerAngles = v;
            }
        }
    }

    /// <summary>
    /// A second grip: held while its object's main grip is not (grabbed so, or left so when the main
    /// hand lets go), it makes the object held by that hand with IsAltHeld set.
    /// </summary>
    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public FVRPhysicalObject PrimaryObject;

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            if (PrimaryObject != null && !PrimaryObject.IsHeld)
            {
                PrimaryObject.IsHeld = true;
                PrimaryObject.m_hand = hand;
                PrimaryObject.IsAltHeld = true;
            }
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            if (PrimaryObject != null && PrimaryObject.IsAltHeld && PrimaryObject.m_hand == hand)
            {
                PrimaryObject.IsAltHeld = false;
                PrimaryObject.IsHeld = false;
                PrimaryObject.m_hand = null;
            }
        }
    }

    public class ClosedBoltHandle : FVRInteractiveObject
    {
    }

    public class FVRQuickBeltSlot : MonoBehaviour
    {
    }

    /// <summary>
    /// A laser; IsActive says whether its beam is on. Nothing is drawn.
    /// </summary>
    public class LaserLight : MonoBehaviour
    {
        public bool IsActive;
    }

    /// <summary>
    /// One frame of a controller's input; the Down flags last for the frame they are set in.
    /// </summary>
    public class HandInput
    {
        public Vector3 Pos;
        public Vector2 TouchpadAxes;
        public bool TouchpadDown;
        public bool AXButtonDown;
        public bool BYButtonDown;
        /// <summary>
        /// Held down: on a weapon's main grip this is the bolt catch button.
        /// </summary>
        public bool BYButtonPressed;
        public bool TriggerDown;
        public float TriggerFloat;
    }

    public class FVRHapticBuzzProfile
    {
    }

    public class FVRHapticBuzzer
    {
        public FVRHapticBuzzProfile Buzz_BeginInteraction = new FVRHapticBuzzProfile();
        public FVRHapticBuzzProfile Buzz_OnHoverInteractive = new FVRHapticBuzzProfile();
    }

    public class FVRViveHand : MonoBehaviour
    {
        public HandInput Input = new HandInput();
        public bool IsInStreamlinedMode;
        public Transform PalmTransform;
        public FVRViveHand OtherHand;
        public FVRInteractiveObject CurrentInteractable;
        public FVRHapticBuzzer Buzzer = new FVRHapticBuzzer();

        /// <summary>
        /// Where a held physical object sits relative to the hand, kept from the grab.
        /// </summary>
        internal Vector3 m_heldOffset;

        /// <summary>
        /// Haptics need a device; here a buzz does nothing.
        /// </summary>
        public void Buzz(FVRHapticBuzzProfile profile)
        {
        }

        public void ForceSetInteractable(FVRInteractiveObject interactable)
        {
            CurrentInteractable = interactable;
            m_heldOffset = interactable != null ? interactable.transform.position - Input.Pos : Vector3.zero;
        }

        /// <summary>
        /// Stand-in for the player's grab: a click on a simple-interact object, else a hold.
        /// </summary>
        public void Grab(FVRInteractiveObject interactable)
        {
            transform.position = Input.Pos;
            if (interactable.IsSimpleInteract)
            {
                interactable.SimpleInteraction(this);
                return;
            }
            Release();
            ForceSetInteractable(interactable);
            interactable.BeginInteraction(this);
        }

        /// <summary>
        /// Stand-in for the player letting go of what this hand holds.
        /// </summary>
        public void Release()
        {
            FVRInteractiveObject held = CurrentInteractable;
            if (held != null)
            {
                CurrentInteractable = null;
                held.EndInteraction(this);
            }
        }
    }

    public class FVRMovementManager : MonoBehaviour
    {
        public FVRViveHand[] Hands = new FVRViveHand[0];
        public Vector3 FilteredVelocity;

        public Vector3 GetFilteredVel()
        {
            return FilteredVelocity;
        }
    }

    public class ControlOptionSet
    {
        public bool UseEasyMagLoading;
    }

    public class GameOptions
    {
        public ControlOptionSet ControlOptions = new ControlOptionSet();
    }

    public static class GM
    {
        public static GameOptions Options = new GameOptions();
        public static FVRMovementManager CurrentMovementManager;
    }

    /// <summary>
    /// A sound; Name only labels it in the printed line and the record.
    /// </summary>
    [Serializable]
    public class AudioEvent
    {
        public string Name;
    }

    public enum FVRPooledAudioType
    {
        UIChirp
    }

    /// <summary>
    /// One recorded play: the event, where it played and how it was asked for.
    /// </summary>
    public class SoundPlay
    {
        public AudioEvent Event;
        public Vector3 Position;
        public string Via;
    }

    /// <summary>
    /// There is no audio device: each play prints a line and is kept in Plays.
    /// </summary>
    public static class SM
    {
        public static readonly List<SoundPlay> Plays = new List<SoundPlay>();

        public static void PlayGenericSound(AudioEvent ev, Vector3 pos)
        {
            Record(ev, pos, "generic");
        }

        public static void PlayCoreSound(FVRPooledAudioType type, AudioEvent ev, Vector3 pos)
        {
            Record(ev, pos, "core " + type);
        }

        internal static void Record(AudioEvent ev, Vector3 pos, string via)
        {
            Plays.Add(new SoundPlay { Event = ev, Position = pos, Via = via });
            Console.WriteLine("[SM] sound '" + ev.Name + "' at " + pos + " (" + via + ")");
        }
    }

    /// <summary>
    /// The ammunition data: a round's mesh, material and prefab by type and class, as the scene
    /// registered them; null where nothing is registered.
    /// </summary>
    public static class AM
    {
        private static readonly Dictionary<string, FVRLoadedRound> s_rounds = new Dictionary<string, FVRLoadedRound>();

        public static void Register(FireArmRoundType type, FireArmRoundClass roundClass, Mesh mesh, Material material, FVRObject prefab)
        {
            s_rounds[type + "/" + roundClass] = new FVRLoadedRound { LR_Class = roundClass, LR_Mesh = mesh, LR_Material = material, LR_ObjectWrapper = prefab };
        }

        internal static void Clear()
        {
            s_rounds.Clear();
        }

        private static FVRLoadedRound Find(FireArmRoundType type, FireArmRoundClass roundClass)
        {
            FVRLoadedRound round;
            return s_rounds.TryGetValue(type + "/" + roundClass, out round) ? round : new FVRLoadedRound();
        }

        public static Mesh GetRoundMesh(FireArmRoundType type, FireArmRoundClass roundClass)
        {
            return Find(type, roundClass).LR_Mesh;
        }

        public static Material GetRoundMaterial(FireArmRoundType type, FireArmRoundClass roundClass)
        {
            return Find(type, roundClass).LR_Material;
        }

        public static FVRObject GetRoundSelfPrefab(FireArmRoundType type, FireArmRoundClass roundClass)
        {
            return Find(type, roundClass).LR_ObjectWrapper;
        }
    }
}
