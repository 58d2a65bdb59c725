// Stand-in for Unity's object model (Object, GameObject, Component, MonoBehaviour, coroutines,
// ScriptableObject and the attributes the scripts carry), written from the TalleNo client's callers.
// The lifecycle messages (Awake, OnEnable, Start, Update, OnDisable, OnDestroy, OnApplicationQuit)
// are found by reflection, private or public, as Unity finds them; Host.cs drives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        public Object() { Loop.Track(this); }

        /// <summary>Native bytes the object holds, for Profiler.GetRuntimeMemorySizeLong.</summary>
        internal virtual long NativeSize => 0;

        /// <summary>Destroys at the end of the current frame, as Unity does.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) Loop.DestroyLater(obj);
        }

        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>A copy of the object's fields, named "&lt;name&gt;(Clone)" (the scripts copy settings objects only).</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var copy = (T)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            Loop.Track(copy);
            return copy;
        }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Component : Object
    {
        internal GameObject gameObject;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    /// <summary>The player has no camera; the type is here for the scripts that name it.</summary>
    public sealed class Camera : Behaviour { }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, enabledNow, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine(this, routine);
            Loop.coroutines.Add(co);
            co.Advance();
            return co;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (enabledNow) { enabledNow = false; Loop.Message(this, "OnDisable"); }
            if (awoken) Loop.Message(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Loop.gameObjects.Add(this);
        }

        public void SetActive(bool value)
        {
            if (value == active) return;
            active = value;
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour b && !b.destroyed)
                {
                    if (value) Loop.Wake(b);
                    else if (b.enabledNow) { b.enabledNow = false; Loop.Message(b, "OnDisable"); }
                }
        }

        internal bool activeSelf => active;

        /// <summary>Adds the components the type requires first; Awake and OnEnable run now if the object is active.</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (FindComponent(req.type) == null) AddComponent(req.type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                Loop.behaviours.Add(b);
                if (active) Loop.Wake(b);
            }
            return c;
        }

        Component FindComponent(Type t)
        {
            foreach (var c in components) if (!c.destroyed && t.IsInstanceOfType(c)) return c;
            return null;
        }

        internal T GetComponent<T>() => (T)(object)FindComponent(typeof(T));

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var c in components.ToArray()) c.DestroyNow();
            base.DestroyNow();
        }
    }

    /// <summary>A running coroutine: resumes after null (next frame), an AsyncOperation (when done),
    /// a WaitForSecondsRealtime (when its time is up) or another Coroutine (when it ends).</summary>
    public sealed class Coroutine
    {
        readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        object waitFor;
        int frame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

        internal bool Ready()
        {
            if (owner.destroyed || !owner.enabledNow) { done = true; return false; }
            if (Loop.frameCount <= frame) return false;   // never resumes in the frame it yielded
            switch (waitFor)
            {
                case AsyncOperation op: return op.isDone;
                case WaitForSecondsRealtime w: return !w.keepWaiting;
                case Coroutine c: return c.done;
                default: return true;
            }
        }

        internal void Advance()
        {
            bool more;
            try { more = routine.MoveNext(); }
            catch (Exception e) { Loop.LogException(e); more = false; }
            if (!more) { done = true; return; }
            waitFor = routine.Current;
            frame = Loop.frameCount;
        }
    }

    public class WaitForSecondsRealtime
    {
        readonly float waitTime;
        float until = -1f;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        internal bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f;
                return false;
            }
        }
    }

    public class AsyncOperation
    {
        internal volatile bool done;

        public bool isDone => done;
    }

    /// <summary>AddComponent adds the required component first when the object lacks it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type type;

        public RequireComponent(Type requiredComponent) { type = requiredComponent; }
    }
}
