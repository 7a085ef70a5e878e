// Stand-in for the engine's coroutines: yield null, waits, nested enumerators and coroutines, run by the frame driver.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        /// <summary>
        /// No constructor taking seconds is declared, so m_Seconds stays 0 and the wait ends as
        /// soon as the next NextFrame phase checks it, unlike Unity, whose constructor sets the
        /// scaled delay.
        /// </summary>
        internal readonly float m_Seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_Until = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f)
                {
                    m_Until = Time.realtimeSinceStartup + waitTime;
                }
                if (Time.realtimeSinceStartup < m_Until)
                {
                    return true;
                }
                m_Until = -1f;
                return false;
            }
        }

        public override void Reset()
        {
            m_Until = -1f;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait
        {
            NextFrame,
            Seconds,
            EndOfFrame,
            FixedUpdate
        }

        internal readonly MonoBehaviour m_Owner;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal Wait m_Wait;
        internal float m_Until;
        internal int m_Frame;
        internal Coroutine m_WaitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }

        internal void Stop()
        {
            m_Done = true;
            m_Owner?.m_Coroutines.Remove(this);
        }

        internal bool Ready(Wait phase)
        {
            if (m_Done)
            {
                return false;
            }
            if (m_WaitFor != null)
            {
                return phase == Wait.NextFrame && m_WaitFor.m_Done;
            }
            switch (m_Wait)
            {
                case Wait.NextFrame:
                    return phase == Wait.NextFrame && m_Frame < Time.frameCount;
                case Wait.Seconds:
                    return phase == Wait.NextFrame && Time.time >= m_Until - 1e-5f;
                default:
                    return phase == m_Wait;
            }
        }

        // Runs the routine until its next yield and records what it waits for.
        internal void Step()
        {
            m_WaitFor = null;
            while (!m_Done)
            {
                if (Object.IsNull(m_Owner))
                {
                    Stop();
                    return;
                }
                IEnumerator top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex, m_Owner);
                    Stop();
                    return;
                }
                if (!moved)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0)
                    {
                        Stop();
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                m_Frame = Time.frameCount;
                switch (y)
                {
                    case null:
                        m_Wait = Wait.NextFrame;
                        return;
                    case WaitForSeconds w:
                        m_Wait = Wait.Seconds;
                        m_Until = Time.time + w.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        m_Wait = Wait.EndOfFrame;
                        return;
                    case WaitForFixedUpdate _:
                        m_Wait = Wait.FixedUpdate;
                        return;
                    case Coroutine c:
                        m_Wait = Wait.NextFrame;
                        if (!c.m_Done)
                        {
                            m_WaitFor = c;
                        }
                        return;
                    case IEnumerator e:
                        m_Stack.Push(e);
                        continue;
                    default:
                        m_Wait = Wait.NextFrame;
                        return;
                }
            }
        }
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> s_All = new List<Coroutine>();
        private static readonly List<MonoBehaviour> s_Invokers = new List<MonoBehaviour>();

        public static void Add(Coroutine c)
        {
            s_All.Add(c);
        }

        public static void Resume(Coroutine.Wait phase)
        {
            foreach (Coroutine c in s_All.ToArray())
            {
                if (c.Ready(phase))
                {
                    c.Step();
                }
            }
            s_All.RemoveAll(c => c.m_Done);
        }

        public static void RunInvokes()
        {
            foreach (MonoBehaviour mb in s_Invokers.ToArray())
            {
                if (Object.IsNull(mb) || mb.m_Invokes.Count == 0)
                {
                    s_Invokers.Remove(mb);
                    continue;
                }
                foreach (MonoBehaviour.Invocation inv in mb.m_Invokes.ToArray())
                {
                    if (inv.at > Time.time + 1e-5f || !mb.m_Invokes.Contains(inv))
                    {
                        continue;
                    }
                    if (inv.repeat > 0f)
                    {
                        inv.at += inv.repeat;
                    }
                    else
                    {
                        mb.m_Invokes.Remove(inv);
                    }
                    if (mb.m_GameObject.activeInHierarchy)
                    {
                        Messages.Send(mb, inv.method);
                    }
                }
            }
        }
    }
}
