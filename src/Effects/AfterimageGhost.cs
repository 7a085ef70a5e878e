using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GohanMod.Effects
{
    /// <summary>
    /// Standalone afterimage ghosts: a frozen copy of a body's meshes that holds still in the world, fades out, and is recycled.
    ///
    /// Skinned renderers are baked with BakeMesh, plain MeshRenderers reuse their MeshFilter's mesh. Each frame the ghost is drawn
    /// with Graphics.DrawMesh and a MaterialPropertyBlock whose "_ExternalAlpha" falls to 0 over the ghost's life.
    ///
    /// A small private driver ticks the ghosts and clears them on scene change. Pooled meshes and the driver's GameObject are
    /// created with HideFlags.HideAndDontSave.
    /// </summary>
    public static class AfterimageGhost
    {
        /// <summary>Default ghost lifetime in seconds.</summary>
        public const float DefaultLife = 0.35f;

        private const int MaxPooledMeshes = 24;
        /// <summary>Ghosts one body may have alive at once. Once saturated, each new ghost recycles the oldest instead.</summary>
        public const int MaxPerBody = 3;

        // ExternalAlpha fades as (1 - t)^FadeExponent over the ghost's life: fast early, a short lingering tail.
        private const float FadeExponent = 1.3f;

        private static readonly List<Ghost> live = new List<Ghost>(16);
        private static readonly Stack<Ghost> ghostPool = new Stack<Ghost>();
        private static readonly Stack<Mesh> meshPool = new Stack<Mesh>();
        private static readonly Dictionary<Color, Material> materials = new Dictionary<Color, Material>();

        private const string OverlayKey = "RoR2/Base/Huntress/matHuntressFlashBright.mat";

        private static MaterialPropertyBlock block;
        private static Driver driver;
        /// <summary>
        /// Static scratch lists, so collection and spawning are not reentrant.
        /// </summary>
        private static readonly List<Renderer> rendererBuffer = new List<Renderer>(16);
        private static readonly List<MeshRenderer> propBuffer = new List<MeshRenderer>(8);
        private static readonly int ExternalAlphaId = Shader.PropertyToID("_ExternalAlpha");
        /// <summary>
        /// Static and never reset, so the unreadable-mesh warning is logged at most once per
        /// session.
        /// </summary>
        private static bool warnedUnreadable;

        //==== colors

        /// <summary>The body's color, brightened; a fallback blue when there is no body.</summary>
        public static Color ColorFor(CharacterBody body)
        {
            return Brighten(body ? body.bodyColor : new Color(0.4f, 0.8f, 1f));
        }

        /// <summary>Lifted 30% toward white with alpha forced to 1; a near-black color is replaced by a fallback blue first.</summary>
        public static Color Brighten(Color c)
        {
            // For example, black (0,0,0) becomes (0.4,0.8,1), which the lift below turns into
            // (0.58,0.86,1).
            if (c.maxColorComponent < 0.05f) c = new Color(0.4f, 0.8f, 1f);
            c = Color.Lerp(c, Color.white, 0.3f);
            c.a = 1f;
            return c;
        }

        //==== spawn

        /// <summary>Freeze the model into a fading ghost at its current pose. False when the model is missing or nothing
        /// under it could be drawn.</summary>
        public static bool Spawn(CharacterModel model, Color color, float life = DefaultLife)
        {
            return model && Spawn(model.transform, model, color, life, Vector3.zero);
        }

        /// <summary>Freeze everything under this transform into a fading ghost at its current pose.</summary>
        public static bool Spawn(Transform modelTransform, Color color, float life = DefaultLife)
        {
            return modelTransform && Spawn(modelTransform, modelTransform.GetComponent<CharacterModel>(), color, life, Vector3.zero);
        }

        /// <summary>Same, with the whole cloud offset by worldOffset.</summary>
        public static bool Spawn(Transform modelTransform, Color color, float life, Vector3 worldOffset)
        {
            return modelTransform && Spawn(modelTransform, modelTransform.GetComponent<CharacterModel>(), color, life, worldOffset);
        }

        private static bool Spawn(Transform modelTransform, CharacterModel model, Color color, float life, Vector3 worldOffset)
        {
            // Rejecting non-positive life here also keeps age / life in Tick from dividing by
            // zero.
            if (life <= 0f) return false;
            CollectRenderers(modelTransform, model);
            if (rendererBuffer.Count == 0) return false; // nothing to draw
            // The per-body cap is keyed by the model transform's instance ID, so ghosts of the
            // same model count together.
            int owner = modelTransform.GetInstanceID();
            Ghost g = TakeGhost(owner);
            g.owner = owner;
            g.age = 0f;
            g.life = life;
            g.color = color;
            g.material = MaterialFor(color);
            for (int i = 0; i < rendererBuffer.Count; i++)
            {
                Renderer r = rendererBuffer[i];
                Transform rt = r.transform;
                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    // The bake is drawn at the renderer's position and rotation; an unreadable mesh bakes to zero verts and is skipped.
                    Mesh src = skinned.sharedMesh;
                    if (!src) continue;
                    Mesh baked = TakeMesh();
                    // With useScale true, scale is baked into the vertices, so the part's matrix
                    // uses unit scale. Scaling again would double it.
                    skinned.BakeMesh(baked, true);
                    if (baked.vertexCount == 0)
                    {
                        ReturnMesh(baked);
                        if (!warnedUnreadable)
                        {
                            warnedUnreadable = true;
                            Debug.LogWarning("[GohanMod] AfterimageGhost: could not bake '" + src.name + "' (mesh not readable?); skipping it.");
                        }
                        continue;
                    }
                    g.parts.Add(new Part { mesh = baked, pooled = true, matrix = Matrix4x4.TRS(rt.position + worldOffset, rt.rotation, Vector3.one), layer = r.gameObject.layer });
                }
                else if (r is MeshRenderer)
                {
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    if (!mf || !mf.sharedMesh) continue;
                    // The shared mesh is drawn in place with its full world matrix, and the offset
                    // is applied afterwards in world space. The part is not pooled, so it is never
                    // returned or destroyed.
                    g.parts.Add(new Part { mesh = mf.sharedMesh, pooled = false, matrix = Matrix4x4.Translate(worldOffset) * rt.localToWorldMatrix, layer = r.gameObject.layer });
                }
            }
            // The scratch buffer is shared, so it is cleared to hold no renderer references
            // between spawns.
            rendererBuffer.Clear();
            if (g.parts.Count == 0)
            {
                ReleaseGhost(g);
                return false;
            }
            live.Add(g);
            EnsureDriver();
            return true;
        }

        //==== internals

        /// <summary>The model's own renderer roster plus any further enabled MeshRenderers under it (hitboxes excluded) when the
        /// roster has something active, else every enabled skinned or mesh renderer under the transform.</summary>
        private static void CollectRenderers(Transform modelTransform, CharacterModel model)
        {
            rendererBuffer.Clear();
            if (model && model.baseRendererInfos != null && model.baseRendererInfos.Length > 0)
            {
                CharacterModel.RendererInfo[] roster = model.baseRendererInfos;
                for (int i = 0; i < roster.Length; i++)
                {
                    Renderer r = roster[i].renderer;
                    // Roster renderers are kept when their GameObject is active. The renderer's
                    // own enabled flag is not checked here.
                    if (!r || !r.gameObject.activeInHierarchy) continue;
                    if (r is SkinnedMeshRenderer || r is MeshRenderer) rendererBuffer.Add(r);
                }
                if (rendererBuffer.Count > 0)
                {
                    modelTransform.GetComponentsInChildren<MeshRenderer>(false, propBuffer);
                    for (int i = 0; i < propBuffer.Count; i++)
                    {
                        MeshRenderer m = propBuffer[i];
                        // Props already on the roster, disabled ones, and anything carrying a
                        // HitBox are skipped.
                        if (!m || !m.enabled || rendererBuffer.Contains(m) || m.GetComponent<HitBox>()) continue;
                        rendererBuffer.Add(m);
                    }
                    propBuffer.Clear();
                    return;
                }
            }
            // This call refills the buffer with enabled-hierarchy renderers only. Other renderer
            // kinds are dropped by the backward pass below.
            modelTransform.GetComponentsInChildren<Renderer>(false, rendererBuffer);
            for (int i = rendererBuffer.Count - 1; i >= 0; i--)
            {
                Renderer r = rendererBuffer[i];
                if (!r.enabled || (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer))) rendererBuffer.RemoveAt(i);
            }
        }

        /// <summary>A ghost for this body, recycling its oldest past MaxPerBody and reusing a pooled husk if there is one.</summary>
        private static Ghost TakeGhost(int owner)
        {
            int count = 0;
            int oldest = -1;
            for (int i = 0; i < live.Count; i++)
            {
                if (live[i].owner != owner) continue;
                count++;
                if (oldest < 0) oldest = i;
            }
            // Ghosts are appended in spawn order, so the first match is this owner's oldest. With
            // 3 alive, the 4th spawn reuses that ghost, and the count per owner never exceeds
            // MaxPerBody.
            if (count >= MaxPerBody && oldest >= 0)
            {
                Ghost g = live[oldest];
                live.RemoveAt(oldest);
                ClearParts(g);
                return g;
            }
            return ghostPool.Count > 0 ? ghostPool.Pop() : new Ghost();
        }

        private static void ReleaseGhost(Ghost g)
        {
            ClearParts(g);
            g.material = null; // shared, dictionary-owned: returning the ghost does not own the material behind it
            ghostPool.Push(g);
        }

        private static void ClearParts(Ghost g)
        {
            for (int i = 0; i < g.parts.Count; i++)
            {
                // shared model meshes go untouched: the ghost drew them, it did not take them
                if (g.parts[i].pooled) ReturnMesh(g.parts[i].mesh);
            }
            g.parts.Clear();
        }

        private static Mesh TakeMesh()
        {
            // Pooled meshes destroyed elsewhere compare as null and are skipped.
            while (meshPool.Count > 0)
            {
                Mesh pooled = meshPool.Pop();
                if (pooled) return pooled;
            }
            // hidden and never saved with the scene
            Mesh m = new Mesh { name = "DBZAfterimageGhost" };
            // Marked dynamic because the mesh is rebaked each time it is reused.
            m.MarkDynamic();
            m.hideFlags = HideFlags.HideAndDontSave;
            return m;
        }

        private static void ReturnMesh(Mesh m)
        {
            if (!m) return;
            // At most 24 meshes are kept. Past that, returned meshes are destroyed.
            if (meshPool.Count < MaxPooledMeshes)
            {
                meshPool.Push(m);
            }
            else
            {
                Object.Destroy(m);
            }
        }

        private static Material MaterialFor(Color color)
        {
            Material m;
            // Colors are matched by exact float equality, so each distinct color adds an entry. A
            // destroyed material is rebuilt and overwrites its entry.
            if (materials.TryGetValue(color, out m) && m) return m; // shared by color, not per cloud
            m = GohanMod.Modules.GohanAssets.TintedMaterial(OverlayKey, color);
            m.renderQueue = 3000; // transparent queue
            materials[color] = m;
            return m;
        }

        private static void EnsureDriver()
        {
            if (driver) return;
            var go = new GameObject("DBZAfterimageDriver") { hideFlags = HideFlags.HideAndDontSave };
            // The driver outlives scene loads, and its scene-change hook clears ghosts and pools
            // instead.
            Object.DontDestroyOnLoad(go);
            driver = go.AddComponent<Driver>();
        }

        private static void Tick(float dt)
        {
            if (live.Count == 0) return;
            if (block == null) block = new MaterialPropertyBlock();
            // Iterating backwards lets expired ghosts be removed in place.
            for (int gi = live.Count - 1; gi >= 0; gi--)
            {
                Ghost g = live[gi];
                g.age += dt;
                // A material destroyed under a live ghost ends that ghost on this tick.
                if (g.age >= g.life || !g.material)
                {
                    live.RemoveAt(gi);
                    ReleaseGhost(g);
                    continue;
                }
                float n = g.age / g.life;
                // For example, life 0.35 s and age 0.175 s give n 0.5 and alpha 0.5^1.3, about
                // 0.41.
                float alpha = Mathf.Pow(1f - n, FadeExponent);
                // One block is reused for every ghost, so it is cleared to carry only this ghost's
                // alpha.
                block.Clear();
                block.SetFloat(ExternalAlphaId, alpha);
                for (int i = 0; i < g.parts.Count; i++)
                {
                    Part p = g.parts[i];
                    Mesh m = p.mesh;
                    if (!m) continue;
                    int subMeshes = m.subMeshCount;
                    // Graphics.DrawMesh queues the mesh for the current frame only, so ghosts show
                    // only on frames when Tick runs. Each submesh is drawn with the one tint
                    // material, for every camera, with no shadows or light probes.
                    for (int s = 0; s < subMeshes; s++) Graphics.DrawMesh(m, p.matrix, g.material, p.layer, null, s, block, false, false, false);
                }
            }
        }

        private static void ClearAll()
        {
            // Releasing first returns each ghost's baked meshes to the pool, so the drain below
            // destroys them too. Reversing these two steps would leave baked meshes alive past the
            // scene change.
            for (int i = live.Count - 1; i >= 0; i--) ReleaseGhost(live[i]);
            live.Clear();
            // pooled meshes are destroyed too, so nothing is held past the scene change
            while (meshPool.Count > 0)
            {
                Mesh m = meshPool.Pop();
                if (m) Object.Destroy(m);
            }
        }

        private class Ghost
        {
            public int owner;
            public Material material;
            public Color color;
            public float age;
            public float life;
            public readonly List<Part> parts = new List<Part>(8);
        }

        /// <summary>Ticks the ghosts every frame and clears them on scene change.</summary>
        private class Driver : MonoBehaviour
        {
            private void OnEnable()
            {
                UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnSceneChanged;
            }

            private void OnDisable()
            {
                UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnSceneChanged;
            }

            private static void OnSceneChanged(UnityEngine.SceneManagement.Scene a, UnityEngine.SceneManagement.Scene b)
            {
                ClearAll();
            }

            private void LateUpdate()
            {
                Tick(Time.deltaTime);
            }
        }

        private struct Part
        {
            public Mesh mesh;
            public bool pooled;     // a BakeMesh result we own and recycle, vs a shared model mesh we must leave alone
            public Matrix4x4 matrix;
            public int layer;
        }
    }

    /// <summary>
    /// Ghosts for a movement ability: one where the body stands when the move begins, then one behind each teleport the
    /// body makes while the tracker is armed.
    /// </summary>
    public class AfterimageHopTracker
    {
        /// <summary>Teleports shorter than this leave no ghost.</summary>
        public const float MinHopDistance = 1.5f;
        /// <summary>A new ghost closer than this to the last one, or a body this far from a fresh teleport's arrival, counts as
        /// the same spot.</summary>
        public const float SameSpotDistance = 2.5f;
        /// <summary>How recent an unconsumed teleport must be for Begin to place its ghost at that teleport's departure point.</summary>
        public const float RecentTeleportWindow = 0.25f;
        /// <summary>How long an armed tracker waits for its teleport.</summary>
        public const float ArmGrace = 0.3f;

        private Transform body;
        private Transform model;
        private Color color;
        private float hopLife = 0.4f;
        private Vector3 lastGhostAt;
        private bool hasGhost;
        private float armedUntil;

        private Listener listener;
        private static bool prepared;

        public AfterimageHopTracker()
        {
            Prepare();
        }

        /// <summary>Puts a teleport listener on every body with a GohanController, both those already alive and those that start later.</summary>
        public static void Prepare()
        {
            if (prepared) return;
            // Static flag, so the global hook is added once however many trackers are built.
            prepared = true;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            // bodies that started before this registered
            var bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++) OnBodyStart(bodies[i]);
        }

        private static void OnBodyStart(CharacterBody b)
        {
            // Only GohanController bodies get a listener here. Begin adds one to its own body in
            // any case.
            if (b && b.GetComponent<GohanMod.Components.GohanController>()) Listener.For(b.gameObject);
        }

        /// <summary>Called the frame the move begins: ghosts the model where it stands and arms the body's listener for ArmGrace.</summary>
        public void Begin(Transform bodyTransform, Transform modelTransform, Color ghostColor, float life = 0.45f)
        {
            body = bodyTransform;
            model = modelTransform;
            color = AfterimageGhost.Brighten(ghostColor);
            hasGhost = false;
            listener = body ? Listener.For(body.gameObject) : null;

            if (!body) return;
            Vector3 origin = body.position;
            Vector3 offset = Vector3.zero;
            // The teleport landed before the move began on this client, so it would otherwise
            // never reach an armed tracker.
            if (listener.HasFreshTeleport(origin) && !Util.HasEffectiveAuthority(body.gameObject))
            {
                // a teleport already landed without authority here: the first ghost goes where it departed
                listener.consumed = true;
                origin = listener.from;
                offset = model ? DepartureOffset(body, model, listener.from, listener.to) : Vector3.zero;
            }
            if (model && AfterimageGhost.Spawn(model, color, life, offset))
            {
                // When a fresh teleport was taken, this is its departure point, so the throttle
                // measures from there.
                lastGhostAt = origin;
                hasGhost = true;
            }
            // Arming overwrites any other tracker on this body. The last Begin wins.
            listener.armed = this;
            armedUntil = Time.time + ArmGrace;
        }

        /// <summary>Sets the life of later hop ghosts and, while still armed, renews the arming.</summary>
        public void Tick(float age, float life = 0.4f)
        {
            hopLife = life;
            // While Tick keeps being called, the arming never lapses. Once calls stop, it expires
            // ArmGrace later.
            if (listener && listener.armed == this) armedUntil = Time.time + ArmGrace;
        }

        public void End()
        {
            // Only this tracker's own arming is cleared, leaving a newer tracker's in place.
            if (listener && listener.armed == this) listener.armed = null;
            listener = null;
        }

        private void OnTeleport(Vector3 from, Vector3 to)
        {
            if (!body || !model) return;
            // Compared squared: hops under 1.5 m (2.25) leave no ghost.
            if ((to - from).sqrMagnitude < MinHopDistance * MinHopDistance) return;
            // 6.25 is SameSpotDistance squared (2.5 m). Departures this close to the last ghost
            // leave none.
            if (hasGhost && (from - lastGhostAt).sqrMagnitude < 6.25f) return; // throttle: no stack of clouds

            if (AfterimageGhost.Spawn(model, color, hopLife, DepartureOffset(body, model, from, to)))
            {
                lastGhostAt = from;
                hasGhost = true;
            }
        }

        /// <summary>Offset that puts the ghost back at 'from': the whole hop for a model under the body, else the model's
        /// projected share of the hop, clamped to [0, 1].</summary>
        private static Vector3 DepartureOffset(Transform body, Transform model, Vector3 from, Vector3 to)
        {
            Vector3 hop = to - from;
            float sqr = hop.sqrMagnitude;
            // Below 1 cm of hop, no offset is applied, which also avoids the divide below.
            if (sqr < 1e-4f) return Vector3.zero;
            // A child of the body moved with the whole hop, so the whole hop is undone.
            if (model.IsChildOf(body)) return -hop;
            // For example, a hop from (0,0,0) to (10,0,0) with the model at (4,0,0) gives t =
            // 40/100 = 0.4 and offset (-4,0,0), which puts the ghost back at the departure point.
            float t = Mathf.Clamp01(Vector3.Dot(model.position - from, hop) / sqr);
            return -hop * t;
        }

        /// <summary>Per-body teleport hook: records the last teleport and forwards it to the armed tracker.</summary>
        private sealed class Listener : MonoBehaviour, ITeleportHandler
        {
            public AfterimageHopTracker armed;

            // the last teleport seen; consumed once a tracker has used it. Starts at -inf and consumed, so nothing reads as fresh
            // before a teleport is recorded.
            public float time = float.NegativeInfinity;
            public Vector3 from;
            public Vector3 to;
            public bool consumed = true;

            public static Listener For(GameObject go)
            {
                Listener l = go.GetComponent<Listener>();
                return l ? l : go.AddComponent<Listener>();
            }

            public bool HasFreshTeleport(Vector3 bodyPosition)
            {
                // Fresh means unconsumed, at most 0.25 s old, and with the body within 2.5 m (6.25
                // squared) of the arrival point.
                return !consumed && Time.time - time <= RecentTeleportWindow && (bodyPosition - to).sqrMagnitude < 6.25f;
            }

            public void OnTeleport(Vector3 oldPosition, Vector3 newPosition)
            {
                // Every teleport is recorded, armed or not, so a later Begin can still find it.
                from = oldPosition; to = newPosition; time = Time.time; consumed = false;

                AfterimageHopTracker t = armed;
                if (t == null) return;
                // A stale arming is dropped, and the teleport stays unconsumed for a later Begin.
                if (Time.time > t.armedUntil)
                {
                    armed = null;
                    return;
                }
                // the tracker stays armed; its grace bounds how late a teleport can still reach it
                consumed = true;
                t.OnTeleport(oldPosition, newPosition);
            }
        }
    }
}
