/*
 * Stand-in for the engine's player loop and the game's rig, in the host's place: one call runs one
 * frame, hands are made here, and a contact between two colliders sends OnTriggerEnter as the
 * physics engine would. It is not part of the engine's or the game's API.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace StandIn
{
    public static class Scene
    {
        /// <summary>
        /// Runs one frame of deltaTime seconds: Start for behaviours that have not started, hands
        /// moved to their input with what they hold, FVRFixedUpdate, Update, FVRUpdate,
        /// UpdateInteraction on each held object from its hand, then LateUpdate. Button Down flags
        /// are cleared at the end.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.frameCount++;
            foreach (Behaviour b in Live<Behaviour>())
            {
                if (!b.m_isStarted && b.isActiveAndEnabled)
                {
                    b.m_isStarted = true;
                    Messages.Send(b, "Start");
                }
            }
            List<FVRViveHand> hands = Live<FVRViveHand>();
            foreach (FVRViveHand hand in hands)
            {
                hand.transform.position = hand.Input.Pos;
                FVRPhysicalObject held = hand.CurrentInteractable as FVRPhysicalObject;
                if (held != null && held.m_hand == hand)
                {
                    held.transform.position = hand.Input.Pos + hand.m_heldOffset;
                }
            }
            foreach (FVRInteractiveObject o in Live<FVRInteractiveObject>())
            {
                if (o.isActiveAndEnabled) o.FVRFixedUpdate();
            }
            Send("Update");
            foreach (FVRInteractiveObject o in Live<FVRInteractiveObject>())
            {
                if (o.isActiveAndEnabled) o.FVRUpdate();
            }
            foreach (FVRViveHand hand in hands)
            {
                if (hand.CurrentInteractable != null)
                {
                    hand.CurrentInteractable.UpdateInteraction(hand);
                }
            }
            Send("LateUpdate");
            foreach (FVRViveHand hand in hands)
            {
                hand.Input.TouchpadDown = false;
                hand.Input.AXButtonDown = false;
                hand.Input.BYButtonDown = false;
                hand.Input.TriggerDown = false;
            }
        }

        public static void RunFrames(int count, float deltaTime)
        {
            for (int i = 0; i < count; i++)
            {
                RunFrame(deltaTime);
            }
        }

        /// <summary>
        /// Empties the scene and the game's shared state, for a fresh start.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.s_all)
            {
                go.m_isDestroyed = true;
            }
            GameObject.s_all.Clear();
            Time.frameCount = 0;
            SM.Plays.Clear();
            AM.Clear();
            GM.Options = new GameOptions();
            GM.CurrentMovementManager = null;
        }

        /// <summary>
        /// Makes the player's two hands, each with a palm, and the movement manager that lists
        /// them.
        /// </summary>
        public static FVRViveHand[] CreateHands()
        {
            FVRMovementManager manager = new GameObject("MovementManager").AddComponent<FVRMovementManager>();
            FVRViveHand[] hands = new FVRViveHand[2];
            for (int i = 0; i < 2; i++)
            {
                GameObject go = new GameObject(i == 0 ? "LeftHand" : "RightHand");
                hands[i] = go.AddComponent<FVRViveHand>();
                hands[i].PalmTransform = new GameObject("Palm").transform;
                hands[i].PalmTransform.SetParent(go.transform, false);
            }
            hands[0].OtherHand = hands[1];
            hands[1].OtherHand = hands[0];
            manager.Hands = hands;
            GM.CurrentMovementManager = manager;
            return hands;
        }

        /// <summary>
        /// Two colliders touch: each object gets OnTriggerEnter with the other, when both colliders
        /// are enabled on active objects and one is a trigger.
        /// </summary>
        public static void Contact(Collider a, Collider b)
        {
            if (!IsLive(a) || !IsLive(b) || (!a.isTrigger && !b.isTrigger))
            {
                return;
            }
            SendToObject(a.gameObject, b);
            SendToObject(b.gameObject, a);
        }

        private static bool IsLive(Collider c)
        {
            return c != null && c.enabled && c.gameObject.activeInHierarchy;
        }

        private static void SendToObject(GameObject go, Collider other)
        {
            foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
            {
                Messages.Send(b, "OnTriggerEnter", other);
            }
        }

        private static void Send(string message)
        {
            foreach (Behaviour b in Live<Behaviour>())
            {
                if (b.isActiveAndEnabled)
                {
                    Messages.Send(b, message);
                }
            }
        }

        private static List<T> Live<T>() where T : class
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                found.AddRange(go.GetComponents<T>());
            }
            return found;
        }
    }
}
