// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// Animator, Transform). The engine can't run here: this keeps a plain list of the level's game objects,
// their components and a transform hierarchy whose world position and rotation follow the parent.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int s_nextId;
        private readonly int _id = ++s_nextId;

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>
        /// Only a null reference gives false here. In Unity, an object that has been destroyed also
        /// tests false.
        /// </summary>
        public static implicit operator bool(Object obj) => obj is not null;

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
            => new Il2CppArrayBase<T>(GameObject.s_level.Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<T>()).ToArray());

        /// <summary>
        /// Removal here happens at once. Destroying a game object only takes it out of the level
        /// list, so its child objects stay there. Unity waits until the end of the frame to destroy
        /// anything, and it destroys a game object's children and components along with it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component c) c.gameObject.components.Remove(c);
            else if (obj is GameObject go) GameObject.s_level.Remove(go);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_level = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            s_level.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public int layer { get; set; }
        // Nothing in this stand-in's levels is ever deactivated.
        public bool activeInHierarchy => true;

        // Empties the level: every game object made so far is forgotten.
        public static void ClearLevel() => s_level.Clear();

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();

        // By type name, full or short.
        public Component GetComponent(string type)
            => gameObject.components.FirstOrDefault(c => c.GetType().FullName == type || c.GetType().Name == type);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            var pending = new Stack<Transform>();
            pending.Push(transform);
            while (pending.Count > 0)
            {
                Transform t = pending.Pop();
                found.AddRange(t.GetComponents<T>());
                for (int i = t.children.Count - 1; i >= 0; i--) pending.Push(t.children[i]);
            }
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Animator : Behaviour { }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        // Like the engine's parent setter, the world position and rotation stay where they were.
        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 p = position;
                Quaternion r = rotation;
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
                SetPositionAndRotation(p, r);
            }
        }

        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == parent) return true;
            return false;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }
}
