/*
 * Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
 * MonoBehaviour, ScriptableObject, Transform, RectTransform). It keeps a scene of live game
 * objects, calls a component's Awake when it is added and OnDestroy when it is destroyed, and makes
 * a destroyed object compare equal to null, the way the engine does. There is no rendering,
 * physics or transform hierarchy maths: a position is a plain world position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = string.Empty;
        private bool m_destroyed;

        public virtual string name
        {
            get => m_name;
            set => m_name = value;
        }

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        private static bool IsNull(Object o) => o is null || o.m_destroyed;

        /// <summary>
        /// Destroys at once rather than at the end of the frame: a game object takes its children
        /// and components with it, and each component's OnDestroy runs.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }

            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                go.transform.SetParent(null);
                foreach (Component component in go.m_components.ToArray())
                {
                    Destroy(component);
                }
                GameObject.s_scene.Remove(go);
            }
            else if (obj is Component component)
            {
                GameObject.SendTo(component, "OnDestroy");
                component.gameObject.m_components.Remove(component);
            }

            obj.m_destroyed = true;
        }

        /// <summary>
        /// Game objects of the scene, or their components, of type T; inactive ones only when asked.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.s_scene.ToArray())
            {
                if (!includeInactive && !go.activeInHierarchy)
                {
                    continue;
                }
                found.AddRange(new Object[] { go }.Concat(go.m_components).OfType<T>());
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_scene = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        /// <summary>
        /// The first component is always the transform; a RectTransform among the given types takes
        /// its place, as for UI objects.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_scene.Add(this);
            Type transformType = components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            AddComponent(transformType);
            foreach (Type type in components.Where(t => t != transformType))
            {
                AddComponent(type);
            }
        }

        public Transform transform => (Transform)m_components[0];

        public bool activeSelf => m_active;

        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Creates the component and runs its Awake, private or not, before returning it.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.m_gameObject = this;
            m_components.Add(component);
            SendTo(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>
        /// This object's components first, then each child's in order, depth first.
        /// </summary>
        public List<T> GetComponentsInChildren<T>()
        {
            List<T> found = m_components.OfType<T>().ToList();
            foreach (Transform child in transform.m_children)
            {
                found.AddRange(child.gameObject.GetComponentsInChildren<T>());
            }
            return found;
        }

        /// <summary>
        /// Calls the named parameterless method on every component of this object that has one.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in m_components.ToArray())
            {
                SendTo(component, methodName);
            }
        }

        internal static void SendTo(Component component, string methodName)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(component, null);
                    }
                    catch (TargetInvocationException ex)
                    {
                        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    }
                    return;
                }
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject.transform;

        public override string name
        {
            get => m_gameObject.name;
            set => m_gameObject.name = value;
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 position { get; set; }

        public Transform parent { get; private set; }

        public int childCount => m_children.Count;

        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }

        public Vector2 anchorMax { get; set; }

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; }
    }
}
