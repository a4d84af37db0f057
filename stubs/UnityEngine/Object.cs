// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform,
// MonoBehaviour, Time) so the plugin runs without Unity. Written from the mod's and the host's
// calls; EngineLoop is the host's frame step, not a Unity API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// A GameObject owns its components and a Transform tree; activating it, or parenting it under
    /// an active tree, runs Awake once by reflection on the behaviours now active. Destroy cascades
    /// through children, and EngineLoop.Step sends Update to the awake behaviours kept in one
    /// static list.
    /// </summary>
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        private bool destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Destroys at once rather than at the end of the frame; a destroyed object then compares
        /// equal to null, as in Unity.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target == null)
            {
                return;
            }
            target.OnDestroying();
            target.destroyed = true;
        }

        internal virtual void OnDestroying()
        {
        }

        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = (object)left == null || left.destroyed;
            bool rightNull = (object)right == null || right.destroyed;
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Equals compares references only, so a destroyed object does not equal null here, unlike
        /// Unity, whose Equals treats it as null the way == does.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            // A RectTransform asked for at creation takes the place of the plain Transform.
            transform = Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in types)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable is ever sent, unlike Unity, which calls them when a behaviour's
        /// GameObject becomes active or inactive.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            Wake();
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
            {
                behaviour.WakeOnce();
            }
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        /// <summary>
        /// Runs Awake on every behaviour of this tree that has just become active in the hierarchy.
        /// </summary>
        internal void Wake()
        {
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(false))
            {
                behaviour.WakeOnce();
            }
        }

        internal void Detach(Component component)
        {
            components.Remove(component);
        }

        internal override void OnDestroying()
        {
            // OnDestroy runs on every behaviour of the tree before any GameObject or other component
            // is destroyed, so the game's and the mod's handlers still see the tree whole.
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true))
            {
                Destroy(behaviour);
            }
            foreach (Transform child in transform.children.ToArray())
            {
                Destroy(child.gameObject);
            }
            transform.SetParent(null, false);
            foreach (Component component in components.ToArray())
            {
                Destroy(component);
            }
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            components.Add(component);
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        internal override void OnDestroying()
        {
            gameObject.Detach(this);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// worldPositionStays is ignored and no world pose is kept, unlike Unity, which with true
        /// changes the local rotation and scale to keep it.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays)
        {
            if (parent != null)
            {
                parent.children.Remove(this);
            }
            parent = value;
            if (value != null)
            {
                value.children.Add(this);
                gameObject.Wake();
            }
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> awakeBehaviours = new List<MonoBehaviour>();
        private bool awake;

        internal static MonoBehaviour[] Running => awakeBehaviours.ToArray();

        internal void WakeOnce()
        {
            if (awake)
            {
                return;
            }
            awake = true;
            awakeBehaviours.Add(this);
            Send("Awake");
        }

        /// <summary>
        /// Calls an engine message by reflection, as the engine does, so patches on it run.
        /// </summary>
        internal void Send(string message)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }

        internal override void OnDestroying()
        {
            if (awake && awakeBehaviours.Remove(this))
            {
                Send("OnDestroy");
            }
            base.OnDestroying();
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        internal static void Advance(float deltaTime)
        {
            unscaledDeltaTime = deltaTime;
            unscaledTime += deltaTime;
        }
    }

    /// <summary>
    /// The host's frame step: advances the clock and calls Update on every awake behaviour whose
    /// GameObject is active in the hierarchy.
    /// </summary>
    public static class EngineLoop
    {
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (MonoBehaviour behaviour in MonoBehaviour.Running)
            {
                if (behaviour != null && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.Send("Update");
                }
            }
        }
    }
}
