// Stand-in for the game's hurt boxes, hit boxes, layers and instance tracking: plain, real enough for the attacks to find their targets.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier
        {
            Normal,
        }

        private static readonly List<HurtBox> enabledList = new List<HurtBox>();
        public static IReadOnlyList<HurtBox> readOnlyEnabledList => enabledList;

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public short indexInGroup = -1;
        public DamageModifier damageModifier;

        private Collider cachedCollider;

        public Collider collider
        {
            get
            {
                if (!cachedCollider) cachedCollider = GetComponent<Collider>();
                return cachedCollider;
            }
        }

        public TeamIndex teamIndex
        {
            get
            {
                if (healthComponent && healthComponent.body && healthComponent.body.teamComponent)
                    return healthComponent.body.teamComponent.teamIndex;
                TeamComponent team = healthComponent ? healthComponent.GetComponent<TeamComponent>() : null;
                return team ? team.teamIndex : TeamIndex.None;
            }
        }

        public Vector3 center => collider ? collider.bounds.center : transform.position;

        // The nearest point of this hurt box to a given point (its collider's, else its own position).
        public Vector3 ClosestPoint(Vector3 point)
        {
            return collider ? collider.ClosestPoint(point) : transform.position;
        }

        private void OnEnable()
        {
            enabledList.Add(this);
        }

        private void OnDisable()
        {
            enabledList.Remove(this);
        }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        private int deactivatorCounter;

        // While above zero, the group's hurt boxes are switched off, so nothing can hit them.
        public int hurtBoxesDeactivatorCounter
        {
            get => deactivatorCounter;
            set
            {
                bool wasOn = deactivatorCounter <= 0;
                deactivatorCounter = value;
                bool on = deactivatorCounter <= 0;
                if (wasOn == on) return;
                foreach (HurtBox hurtBox in hurtBoxes)
                    if (hurtBox) hurtBox.gameObject.SetActive(on);
            }
        }
    }

    public struct HurtBoxReference
    {
        public GameObject rootObject;
        public byte hurtBoxIndexPlusOne;

        public static HurtBoxReference FromHurtBox(HurtBox hurtBox)
        {
            if (!hurtBox) return default(HurtBoxReference);
            return new HurtBoxReference
            {
                rootObject = hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : null,
                hurtBoxIndexPlusOne = (byte)(hurtBox.indexInGroup + 1)
            };
        }

        public HurtBox ResolveHurtBox()
        {
            if (!rootObject || hurtBoxIndexPlusOne == 0) return null;
            ModelLocator locator = rootObject.GetComponent<ModelLocator>();
            HurtBoxGroup group = locator && locator.modelTransform ? locator.modelTransform.GetComponent<HurtBoxGroup>() : null;
            int index = hurtBoxIndexPlusOne - 1;
            return group && index < group.hurtBoxes.Length ? group.hurtBoxes[index] : null;
        }
    }

    // The game's network read/write helpers for its own reference types.
    public static class NetworkExtensions
    {
        public static void Write(this NetworkWriter writer, HurtBoxReference hurtBoxReference)
        {
            writer.Write(hurtBoxReference.rootObject);
            writer.Write(hurtBoxReference.hurtBoxIndexPlusOne);
        }

        public static HurtBoxReference ReadHurtBoxReference(this NetworkReader reader)
        {
            return new HurtBoxReference
            {
                rootObject = reader.ReadGameObject(),
                hurtBoxIndexPlusOne = reader.ReadByte()
            };
        }
    }

    public class HitBox : MonoBehaviour
    {
    }

    /// <summary>
    /// Empty in this stub, unlike the game's HitBoxGroup, which names its group and lists the hit
    /// boxes it holds.
    /// </summary>
    public class HitBoxGroup : MonoBehaviour
    {
    }

    public static class InstanceTracker
    {
        private static class Store<T> where T : MonoBehaviour
        {
            public static readonly List<T> list = new List<T>();
        }

        public static void Add<T>(T instance) where T : MonoBehaviour
        {
            if (!Store<T>.list.Contains(instance)) Store<T>.list.Add(instance);
        }

        public static void Remove<T>(T instance) where T : MonoBehaviour
        {
            Store<T>.list.Remove(instance);
        }

        public static List<T> GetInstancesList<T>() where T : MonoBehaviour
        {
            Store<T>.list.RemoveAll(x => !x);
            return Store<T>.list;
        }
    }

    public struct LayerIndex
    {
        public int intVal;

        public LayerMask mask => (LayerMask)(1 << intVal);

        /// <summary>
        /// Layer numbers are fixed here, unlike the game's LayerIndex, which looks up each layer's
        /// number by the layer's name.
        /// </summary>
        public static readonly LayerIndex manualRender = new LayerIndex { intVal = 9 };
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 12 };
        public static readonly LayerIndex projectile = new LayerIndex { intVal = 14 };
        public static readonly LayerIndex playerBody = new LayerIndex { intVal = 17 };
        public static readonly LayerIndex projectileWorldOnly = new LayerIndex { intVal = 19 };

        public static class CommonMasks
        {
            public static readonly LayerMask bullet = (LayerMask)((1 << world.intVal) | (1 << entityPrecise.intVal));
        }
    }
}
