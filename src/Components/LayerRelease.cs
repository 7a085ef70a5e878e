using UnityEngine;
using System.Collections.Generic;

namespace GohanMod.Components
{
    // The wiring the hook/normalized-time machine never got, for layers whose clip has to END for
    // the move to end: Flurry (five running-late punches froze on air mode's frozen clip and
    // locked the move for ~20s) and the ult layer (mid Spirit Cannon dash locked the attack set).
    // LayerEmpty's Empty is a single frame, so the arm can't see it; this can. Two-frame
    // confirmation because Mecanim re-enters the same hash mid-blend WITHOUT endOfProcess - a
    // single blend-through sample must never cancel (recovery sets rewind normalizedTime, so a
    // genuine Empty-match leaves bounds); the fade (0.25 both callers) dominates the 2-frame delay
    // so a blocked move's live body draws once undetected. Cancel only when the very state it saw
    // is still current - user-driven, skip.
    public class LayerRelease : MonoBehaviour
    {
        private static readonly int EmptyHash = Animator.StringToHash("Empty");
        private const float Delay = 0.05f; // 2-3 render frames at 30-60fps
        private Animator animator;
        private readonly List<Pending> pending = new List<Pending>();

        /// <summary>
        /// time is normalizedTime at request; due is Time.time plus Delay; fade is a crossfade
        /// length in seconds.
        /// </summary>
        private struct Pending { public int layer; public int hash; public float time, due, fade; }

        public static void Request(Animator animator, string layerName, float fade)
        {
            if (!animator) return;
            int layer = animator.GetLayerIndex(layerName); if (layer < 0) return;
            var lr = animator.GetComponent<LayerRelease>() ?? animator.gameObject.AddComponent<LayerRelease>();
            lr.animator = animator;
            // Mid-transition, the destination state is the one the move entered.
            var s = animator.IsInTransition(layer) ? animator.GetNextAnimatorStateInfo(layer) : animator.GetCurrentAnimatorStateInfo(layer);
            lr.pending.RemoveAll(p => p.layer == layer); // superseded by a later move's bed
            lr.pending.Add(new Pending { layer = layer, hash = s.shortNameHash, time = s.normalizedTime, due = Time.time + Delay, fade = fade });
        }

        private void Update()
        {
            if (pending.Count == 0 || !animator) return;
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                // Walks backward so RemoveAt doesn't skip entries; a due entry is always dropped,
                // cancelled or not.
                var p = pending[i]; if (Time.time < p.due) continue;
                pending.RemoveAt(i);
                // Skips layers no longer present on the animator.
                if (p.layer >= animator.layerCount) continue;
                var s = animator.IsInTransition(p.layer) ? animator.GetNextAnimatorStateInfo(p.layer) : animator.GetCurrentAnimatorStateInfo(p.layer);
                // Any state change, Empty already playing, or a rewind (beyond 0.001 of float
                // noise) means someone else took the layer.
                if (s.shortNameHash != p.hash || s.shortNameHash == EmptyHash || s.normalizedTime + 0.001f < p.time) continue;
                animator.CrossFadeInFixedTime(EmptyHash, p.fade, p.layer);
            }
        }
    }
}
