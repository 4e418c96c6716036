// Stand-in for the Unity engine's player loop: EngineLoop.RunFrame runs one frame (Start, FixedUpdate, Update, Invoke,
// coroutines, LateUpdate, camera callbacks, end of frame, FrameEnd, deferred Destroy). Also the coroutine and yield types.
// Plain code written for the plug-in's tests and example; not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_Until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f) m_Until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_Until) return true;
                m_Until = -1f;
                return false;
            }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return !m_Predicate(); } }
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting { get { return m_Predicate(); } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Seconds, EndOfFrame, Routine, Custom }
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal Wait m_Wait;
        internal float m_Until;
        internal Coroutine m_Target;
        internal CustomYieldInstruction m_Custom;
        internal int m_StepFrame = -1;
        internal Coroutine() { }
    }

    public static class EngineLoop
    {
        internal sealed class MessageSet
        {
            public readonly MethodInfo[] Methods = new MethodInfo[(int)Behaviour.Msg.Count];
            public bool InLoop;
            public int Order;
        }

        private static readonly Dictionary<Type, MessageSet> s_messages = new Dictionary<Type, MessageSet>();
        private static readonly List<MonoBehaviour> s_loop = new List<MonoBehaviour>();
        private static bool s_loopDirty;
        private static long s_seq;
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private sealed class Pending { public MonoBehaviour Owner; public string Name; public float Due, Rate; public bool Dead; }
        private static readonly List<Pending> s_invokes = new List<Pending>();
        private static readonly List<KeyValuePair<Object, float>> s_destroys = new List<KeyValuePair<Object, float>>();

        /// <summary>Raised once per frame after the cameras and end-of-frame coroutines, before deferred destroys.</summary>
        public static event Action FrameEnd;

        // Lifecycle methods found by name on the runtime type or a base (any visibility, no parameters).
        internal static MessageSet Messages(Type type)
        {
            MessageSet s;
            if (s_messages.TryGetValue(type, out s)) return s;
            s = new MessageSet();
            for (int i = 0; i < s.Methods.Length; i++)
            {
                string n = ((Behaviour.Msg)i).ToString();
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (m != null) { s.Methods[i] = m; break; }
                }
            }
            s.InLoop = s.Methods[(int)Behaviour.Msg.Start] != null || s.Methods[(int)Behaviour.Msg.Update] != null
                || s.Methods[(int)Behaviour.Msg.LateUpdate] != null || s.Methods[(int)Behaviour.Msg.FixedUpdate] != null;
            DefaultExecutionOrder o = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            s.Order = o != null ? o.order : 0;
            s_messages[type] = s;
            return s;
        }

        internal static void AddToLoop(MonoBehaviour b)
        {
            if (b.m_InLoop) return;
            b.m_InLoop = true;
            b.m_Seq = ++s_seq;
            s_loop.Add(b);
            s_loopDirty = true;
        }

        /// <summary>Runs one frame.</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            if (s_loopDirty)
            {
                s_loop.RemoveAll(b => b.m_Destroyed);
                s_loop.Sort((a, b) =>
                {
                    int c = Messages(a.GetType()).Order.CompareTo(Messages(b.GetType()).Order);
                    return c != 0 ? c : a.m_Seq.CompareTo(b.m_Seq);
                });
                s_loopDirty = false;
            }
            MonoBehaviour[] snap = s_loop.ToArray();
            int dead = 0;
            foreach (MonoBehaviour b in snap)
            {
                if (b.m_Destroyed) { dead++; continue; }
                if (b.m_Live && !b.m_Started) { b.m_Started = true; Call(b, Behaviour.Msg.Start); }
            }
            if (dead > 0) s_loopDirty = true;
            // FixedUpdate runs exactly once per frame whatever deltaTime is in this stub, unlike
            // Unity, which runs it zero or more times per frame to keep up with the fixed
            // timestep.
            Phase(snap, Behaviour.Msg.FixedUpdate);
            Phase(snap, Behaviour.Msg.Update);
            RunInvokes();
            RunCoroutines(false);
            Phase(snap, Behaviour.Msg.LateUpdate);
            ParticleSystem.StepAll(Time.deltaTime);
            Camera.RenderAll();
            RunCoroutines(true);
            try { FrameEnd?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            RunDestroys(false);
        }

        private static void Phase(MonoBehaviour[] snap, Behaviour.Msg m)
        {
            foreach (MonoBehaviour b in snap)
                if (!b.m_Destroyed && b.m_Live && b.m_Started) b.Send(m);
        }

        private static void Call(MonoBehaviour b, Behaviour.Msg m)
        {
            MethodInfo mi = Messages(b.GetType()).Methods[(int)m];
            if (mi == null) return;
            try
            {
                object r = mi.Invoke(b, null);
                if (r is IEnumerator e) b.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // ----- coroutines -----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { m_Owner = owner, m_Root = routine };
            c.m_Stack.Push(routine);
            s_coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> which)
        {
            foreach (Coroutine c in s_coroutines) if (ReferenceEquals(c.m_Owner, owner) && which(c)) c.m_Done = true;
        }

        private static void Step(Coroutine c)
        {
            c.m_StepFrame = Time.frameCount;
            while (!c.m_Done)
            {
                if (c.m_Stack.Count == 0) { c.m_Done = true; return; }
                IEnumerator top = c.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.m_Done = true; return; }
                if (!more) { c.m_Stack.Pop(); continue; }
                object y = top.Current;
                c.m_Wait = Coroutine.Wait.Frame;
                if (y is WaitForSeconds w) { c.m_Wait = Coroutine.Wait.Seconds; c.m_Until = Time.time + w.m_Seconds; }
                else if (y is WaitForEndOfFrame) c.m_Wait = Coroutine.Wait.EndOfFrame;
                else if (y is Coroutine t) { c.m_Wait = Coroutine.Wait.Routine; c.m_Target = t; }
                else if (y is CustomYieldInstruction cy) { c.m_Wait = Coroutine.Wait.Custom; c.m_Custom = cy; }
                else if (y is IEnumerator nested) { c.m_Stack.Push(nested); continue; }
                return;
            }
        }

        private static bool Ready(Coroutine c, bool endOfFrame)
        {
            switch (c.m_Wait)
            {
                case Coroutine.Wait.EndOfFrame: return endOfFrame;
                case Coroutine.Wait.Seconds: return !endOfFrame && Time.time >= c.m_Until;
                case Coroutine.Wait.Routine: return !endOfFrame && (c.m_Target == null || c.m_Target.m_Done);
                case Coroutine.Wait.Custom: return !endOfFrame && !c.m_Custom.keepWaiting;
                default: return !endOfFrame;
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            Coroutine[] snap = s_coroutines.ToArray();
            foreach (Coroutine c in snap)
            {
                if (!c.m_Done && (c.m_Owner.m_Destroyed || !c.m_Owner.gameObject.activeInHierarchy)) c.m_Done = true;
                if (c.m_Done) continue;
                if (!endOfFrame && c.m_StepFrame == Time.frameCount) continue;
                bool ready;
                try { ready = Ready(c, endOfFrame); }
                catch (Exception e) { Debug.LogException(e); c.m_Done = true; continue; }
                if (ready) Step(c);
            }
            s_coroutines.RemoveAll(c => c.m_Done);
        }

        // ----- Invoke -----
        internal static void AddInvoke(MonoBehaviour owner, string name, float time, float rate)
        {
            s_invokes.Add(new Pending { Owner = owner, Name = name, Due = Time.time + time, Rate = rate });
        }
        internal static void CancelInvoke(MonoBehaviour owner, string name)
        {
            foreach (Pending p in s_invokes) if (ReferenceEquals(p.Owner, owner) && (name == null || p.Name == name)) p.Dead = true;
        }
        internal static bool IsInvoking(MonoBehaviour owner, string name)
        {
            foreach (Pending p in s_invokes) if (!p.Dead && ReferenceEquals(p.Owner, owner) && (name == null || p.Name == name)) return true;
            return false;
        }
        private static void RunInvokes()
        {
            foreach (Pending p in s_invokes.ToArray())
            {
                if (p.Dead || p.Owner.m_Destroyed) { p.Dead = true; continue; }
                if (Time.time < p.Due || !p.Owner.gameObject.activeInHierarchy) continue;
                if (p.Rate > 0f) p.Due += p.Rate; else p.Dead = true;
                MethodInfo m = null;
                for (Type t = p.Owner.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(p.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) { Debug.LogError("Trying to Invoke method: " + p.Owner.GetType().Name + "." + p.Name + " couldn't be called."); continue; }
                try { m.Invoke(p.Owner, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
            s_invokes.RemoveAll(p => p.Dead);
        }

        // ----- Destroy -----
        internal static void QueueDestroy(Object o, float t)
        {
            s_destroys.Add(new KeyValuePair<Object, float>(o, Time.time + Math.Max(0f, t)));
        }
        private static void RunDestroys(bool all)
        {
            for (int pass = 0; pass < 16; pass++)
            {
                List<Object> due = new List<Object>();
                s_destroys.RemoveAll(kv =>
                {
                    if (!all && kv.Value > Time.time) return false;
                    due.Add(kv.Key);
                    return true;
                });
                if (due.Count == 0) return;
                foreach (Object o in due) Object.DestroyNow(o);
            }
        }

        /// <summary>Raises Application.quitting and OnApplicationQuit, then destroys every object.</summary>
        public static void Quit()
        {
            Application.RaiseQuitting();
            foreach (Object o in new List<Object>(Object.s_live.Values))
                if (o is MonoBehaviour b && !b.m_Destroyed && b.m_Awoken) b.Send(Behaviour.Msg.OnApplicationQuit);
            RunDestroys(true);
            foreach (Object o in new List<Object>(Object.s_live.Values))
                if (o is GameObject g && !g.m_Destroyed && (object)g.transform.m_Parent == null) Object.DestroyNow(g);
            // Open asset bundles and what they loaded stay (the process keeps them into the next world).
            foreach (Object o in new List<Object>(Object.s_live.Values)) if (!AssetBundle.Keeps(o)) Object.DestroyNow(o);
        }

        /// <summary>Forgets every object, camera, callback and static engine state.</summary>
        public static void Reset()
        {
            Object.ForgetAll();
            s_loop.Clear(); s_loopDirty = false;
            s_coroutines.Clear(); s_invokes.Clear(); s_destroys.Clear();
            Camera.ResetStatics();
            Light.ResetStatics();
            Physics.ResetStatics();
            Time.Reset();
            Application.Reset();
            Screen.Reset();
            SceneManager.Reset();
            Random.InitState(0);
            RenderStatics.Reset();
        }
    }
}
