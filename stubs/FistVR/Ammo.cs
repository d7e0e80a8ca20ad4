/*
 * Stand-in for the game's ammunition side, written from what the components call: magazines with
 * their loaded rounds and display bullets, held rounds with the proxy rounds stacked in the same
 * hand, clips, and the reload triggers that seat a magazine when it touches a magwell.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FireArmRoundType
    {
        a12gauge,
        a8x57
    }

    public enum FireArmRoundClass
    {
        FMJ,
        AP,
        Tracer,
        Buckshot,
        Slug
    }

    public enum FireArmMagazineType
    {
        mNone,
        mRifle,
        mPistol
    }

    /// <summary>
    /// An item's spawn data: the prefab it is made from.
    /// </summary>
    public class FVRObject : UnityEngine.Object
    {
        public GameObject Prefab;
    }

    public class FVRLoadedRound
    {
        public FireArmRoundClass LR_Class;
        public Mesh LR_Mesh;
        public Material LR_Material;
        public FVRObject LR_ObjectWrapper;
    }

    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public enum MagazineState
        {
            Free,
            Locked
        }

        [Serializable]
        public class FVRMagazineLoadingPattern
        {
            public FireArmRoundClass[] Classes = new FireArmRoundClass[0];
        }

        public FireArmMagazineType MagazineType;
        public FireArmRoundType RoundType;
        public int m_capacity = 10;
        public FVRMagazineLoadingPattern DefaultLoadingPattern;
        public bool IsBeltBox;
        public bool IsDropInLoadable;
        public FVRFireArm FireArm;

        public GameObject[] DisplayBullets = new GameObject[0];
        public MeshFilter[] DisplayMeshFilters = new MeshFilter[0];
        public Renderer[] DisplayRenderers = new Renderer[0];
        public bool HideAllProxies;
        public bool DoesDisplayXOscillate;
        public bool UsesFollower;
        public Transform Follower;
        public Vector3[] FollowerPositions;
        public bool UsesFollowerRotation;
        public Vector3[] FollowerEulers;
        public bool UsesFollowerMeshSwapping;
        public MeshFilter FollowerMeshFilter;
        public Mesh[] FollowerMeshes;
        public bool UsesSpring;
        public Transform Spring;
        public float[] SpringScales;

        [NonSerialized]
        public FVRLoadedRound[] LoadedRounds;
        [NonSerialized]
        public int m_numRounds;
        [NonSerialized]
        public MagazineState State;
        [NonSerialized]
        public bool IsNonPhysForLoad;
        [NonSerialized]
        public AttachableFireArm AttachableFireArm;
        /// <summary>
        /// The magazines linked to this one, if any.
        /// </summary>
        [NonSerialized]
        public FVRFireArmMagazine m_magParent;
        [NonSerialized]
        public FVRFireArmMagazine m_magChild;
        /// <summary>
        /// Each display bullet's local position as authored.
        /// </summary>
        protected Vector3[] m_DisplayStartPositions;

        /// <summary>
        /// Sizes the rounds to the capacity, keeps the display bullets' positions and loads
        /// DefaultLoadingPattern, capped by the capacity.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            LoadedRounds = new FVRLoadedRound[m_capacity];
            m_numRounds = 0;
            m_DisplayStartPositions = new Vector3[DisplayBullets.Length];
            for (int i = 0; i < DisplayBullets.Length; i++)
            {
                if (DisplayBullets[i] != null)
                {
                    m_DisplayStartPositions[i] = DisplayBullets[i].transform.localPosition;
                }
            }
            if (DefaultLoadingPattern != null)
            {
                for (int i = 0; i < DefaultLoadingPattern.Classes.Length && m_numRounds < m_capacity; i++)
                {
                    AddRound(DefaultLoadingPattern.Classes[i]);
                }
            }
            UpdateBulletDisplay();
        }

        /// <summary>
        /// The copy also carries this magazine's loaded rounds.
        /// </summary>
        public override GameObject DuplicateFromSpawnLock(FVRViveHand hand)
        {
            GameObject copy = base.DuplicateFromSpawnLock(hand);
            FVRFireArmMagazine mag = copy.GetComponent<FVRFireArmMagazine>();
            mag.m_numRounds = 0;
            for (int i = 0; i < m_numRounds; i++)
            {
                mag.AddRound(LoadedRounds[i].LR_Class);
            }
            mag.UpdateBulletDisplay();
            return copy;
        }

        public FVRFireArmMagazine GetMagParent()
        {
            return m_magParent;
        }

        public FVRFireArmMagazine GetMagChild()
        {
            return m_magChild;
        }

        public bool IsFull()
        {
            return m_numRounds >= m_capacity;
        }

        /// <summary>
        /// Adds one round of the held round's class on top.
        /// </summary>
        public void AddRound(FVRFireArmRound round, bool makeSound, bool updateDisplay, bool animate = false)
        {
            AddRound(round.RoundClass);
            if (updateDisplay)
            {
                UpdateBulletDisplay();
            }
        }

        private void AddRound(FireArmRoundClass roundClass)
        {
            if (m_numRounds < m_capacity)
            {
                LoadedRounds[m_numRounds] = new FVRLoadedRound
                {
                    LR_Class = roundClass,
                    LR_Mesh = AM.GetRoundMesh(RoundType, roundClass),
                    LR_Material = AM.GetRoundMaterial(RoundType, roundClass),
                    LR_ObjectWrapper = AM.GetRoundSelfPrefab(RoundType, roundClass)
                };
                m_numRounds++;
            }
        }

        /// <summary>
        /// Display bullet j shows round count-1-j's mesh and material; the rest are hidden.
        /// </summary>
        public void UpdateBulletDisplay()
        {
            for (int j = 0; j < DisplayBullets.Length; j++)
            {
                int i = m_numRounds - 1 - j;
                bool shown = !HideAllProxies && i >= 0 && LoadedRounds[i] != null;
                if (DisplayBullets[j] == null)
                {
                    continue;
                }
                DisplayBullets[j].SetActive(shown);
                if (shown && j < DisplayMeshFilters.Length && DisplayMeshFilters[j] != null)
                {
                    DisplayMeshFilters[j].mesh = LoadedRounds[i].LR_Mesh;
                }
                if (shown && j < DisplayRenderers.Length && DisplayRenderers[j] != null)
                {
                    DisplayRenderers[j].material = LoadedRounds[i].LR_Material;
                }
            }
        }
    }

    public class FVRFireArmRound : FVRPhysicalObject
    {
        public class ProxyRound
        {
            public FireArmRoundClass Class;
        }

        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;

        /// <summary>
        /// The further rounds held in the same hand as this one.
        /// </summary>
        [NonSerialized]
        public List<ProxyRound> ProxyRounds = new List<ProxyRound>();

        /// <summary>
        /// The next proxy round becomes this held round and leaves the list.
        /// </summary>
        public void CycleToProxy(bool forceFireable, bool isInstant)
        {
            if (ProxyRounds.Count > 0)
            {
                RoundClass = ProxyRounds[0].Class;
                ProxyRounds.RemoveAt(0);
            }
        }
    }

    public class FVRFireArmClip : FVRPhysicalObject
    {
        public FVRFireArm FireArm;
    }

    public class FVRFireArmReloadTriggerWell : MonoBehaviour
    {
        public FVRFireArm FireArm;
        public bool IsBeltBox;
        public bool IsAttachableWell;
        public AttachableFireArm AFireArm;
        public bool UsesTypeOverride;
        public FireArmMagazineType TypeOverride;
        public bool UsesSecondaryMagSlots;
        public int SecondaryMagSlotIndex;
    }

    public class FVRFireArmMagazineReloadTrigger : MonoBehaviour
    {
        public FVRFireArmMagazine Magazine;
    }

    public class FVRFireArmReloadTriggerMag : MonoBehaviour
    {
        public FVRFireArmMagazine Magazine;

        /// <summary>
        /// The plain insertion: a magwell whose weapon has no magazine and takes this type seats
        /// it, unless it is the magazine just ejected within the eject delay.
        /// </summary>
        public void OnTriggerEnter(Collider collider)
        {
            if (Magazine == null || Magazine.FireArm != null || collider.gameObject.tag != "FVRFireArmReloadTriggerWell")
            {
                return;
            }
            FVRFireArmReloadTriggerWell well = collider.GetComponent<FVRFireArmReloadTriggerWell>();
            if (well == null || well.FireArm == null || well.FireArm.Magazine != null)
            {
                return;
            }
            FireArmMagazineType type = well.UsesTypeOverride ? well.TypeOverride : well.FireArm.MagazineType;
            if (type == Magazine.MagazineType && (well.FireArm.EjectDelay <= 0f || well.FireArm.LastEjectedMag != Magazine))
            {
                well.FireArm.LoadMag(Magazine);
            }
        }
    }
}
