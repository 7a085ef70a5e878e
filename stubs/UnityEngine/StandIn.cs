// Stand-in driver of the engine: runs frames at a fixed step and sets the input the engine would read.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class StandIn
    {
        internal static Transform s_PrefabHolder;
        private static float s_FixedAccumulator;

        // A hidden, inactive, persistent object: whatever is parented under it is a prefab, not active, and gets no messages.
        public static Transform PrefabHolder
        {
            get
            {
                if (Object.IsNull(s_PrefabHolder))
                {
                    var go = new GameObject("StandInPrefabHolder");
                    go.SetActive(false);
                    go.hideFlags = HideFlags.HideAndDontSave;
                    go.m_SceneHandle = Scenes.DontDestroyHandle;
                    s_PrefabHolder = go.transform;
                }
                return s_PrefabHolder;
            }
        }

        public static bool IsPrefab(GameObject go) => !Object.IsNull(go) && Engine.IsPrefab(go);

        // One frame of 1/60 s: Start, FixedUpdate, Update, coroutines and invokes, LateUpdate, onBeforeRender,
        // end-of-frame coroutines, then the destroys that fell due.
        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = Time.Step;
            Time.unscaledTime += Time.Step;
            // Each frame is exactly 1/60 s of unscaled time here, so deltaTime is that step times
            // timeScale, unlike Unity, where it follows the measured frame time.
            Time.deltaTime = Math.Min(Time.Step, Time.maximumDeltaTime) * Time.timeScale;
            Time.time += Time.deltaTime;
            Input.Sample();

            RunStarts();
            s_FixedAccumulator += Time.deltaTime;
            int steps = 0;
            // At most eight fixed steps run in one frame here and the rest stays in the
            // accumulator, whereas Unity bounds catch-up through maximumDeltaTime.
            while (s_FixedAccumulator >= Time.fixedDeltaTime - 1e-6f && steps < 8)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                steps++;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.s_InFixed = true;
                try
                {
                    RunMessage("FixedUpdate");
                    Coroutines.Resume(Coroutine.Wait.FixedUpdate);
                }
                finally
                {
                    Time.s_InFixed = false;
                }
            }
            if (s_FixedAccumulator < 0f)
            {
                s_FixedAccumulator = 0f;
            }

            RunStarts();
            SendScroll();
            RunMessage("Update");
            Coroutines.RunInvokes();
            Coroutines.Resume(Coroutine.Wait.NextFrame);
            RunMessage("LateUpdate");
            Application.BeforeRender();
            Coroutines.Resume(Coroutine.Wait.EndOfFrame);
            Engine.ProcessDestroys();
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Frame();
            }
        }

        // Runs frames for the given simulated seconds.
        public static void Seconds(float seconds)
        {
            Frames(Mathf.CeilToInt(seconds / Time.Step));
        }

        public static void SetKey(KeyCode key, bool held)
        {
            if (held)
            {
                Input.s_Held.Add(key);
            }
            else
            {
                Input.s_Held.Remove(key);
            }
        }

        // The wheel delta seen during the next frame only.
        public static void SetMouseScroll(Vector2 delta)
        {
            Input.s_PendingScroll = delta;
        }

        public static void EnterScene(string name)
        {
            SceneManagement.SceneManager.Enter(name, SceneManagement.LoadSceneMode.Single);
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in Engine.s_Behaviours.ToArray())
            {
                if (!mb.m_Started && !mb.m_Destroyed && mb.m_OnEnableState)
                {
                    mb.m_Started = true;
                    Messages.Send(mb, "Start");
                }
            }
        }

        // The event system's wheel event: nothing is ray-cast, so the pointer counts as over every active scroll handler.
        private static void SendScroll()
        {
            if (Input.mouseScrollDelta == Vector2.zero)
            {
                return;
            }
            var data = new EventSystems.PointerEventData(EventSystems.EventSystem.current) { scrollDelta = Input.mouseScrollDelta };
            foreach (MonoBehaviour mb in Engine.s_Behaviours.ToArray())
            {
                if (mb is EventSystems.IScrollHandler handler && !mb.m_Destroyed && mb.m_OnEnableState)
                {
                    handler.OnScroll(data);
                }
            }
        }

        private static void RunMessage(string message)
        {
            foreach (MonoBehaviour mb in Engine.s_Behaviours.ToArray())
            {
                if (mb.m_Destroyed || !mb.m_OnEnableState || !Messages.Has(mb, message))
                {
                    continue;
                }
                if (!mb.m_Started)
                {
                    mb.m_Started = true;
                    Messages.Send(mb, "Start");
                    if (mb.m_Destroyed || !mb.m_OnEnableState)
                    {
                        continue;
                    }
                }
                Messages.Send(mb, message);
            }
        }
    }
}
