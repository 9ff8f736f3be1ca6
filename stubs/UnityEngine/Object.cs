// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// MonoBehaviour, Transform, Rigidbody): a plain C# version with no renderer or physics, enough for the
// plug-in's code to run. AddComponent calls Awake; Destroy takes effect at the end of the frame, as
// Unity's does, when OnDestroy runs and the object then equals null, as Unity's overloaded == does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; } = "";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>DestroyNow skips null and what is already destroyed, so a second Destroy changes nothing.</summary>
        public static void Destroy(Object obj) => Engine.doomed.Add(obj);

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                // Every component's OnDestroy runs while its siblings can still be found.
                foreach (var comp in go.components.ToList()) Teardown(comp);
                foreach (var comp in go.components) comp.destroyed = true;
                go.components.Clear();
                Engine.gameObjects.Remove(go);
            }
            else if (obj is Component comp)
            {
                Teardown(comp);
                comp.gameObject.components.Remove(comp);
            }
            obj.destroyed = true;
        }

        private static void Teardown(Component comp)
        {
            if (comp is not MonoBehaviour mb) return;
            Engine.behaviours.Remove(mb);
            mb.coroutines.Clear();
            Engine.Send(mb, "OnDestroy");
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Engine.gameObjects.Add(this);
        }

        public Transform transform { get; }

        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag, unlike Unity, which also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var comp = new T { gameObject = this };
            components.Add(comp);
            if (comp is MonoBehaviour mb)
            {
                Engine.behaviours.Add(mb);
                Engine.Send(mb, "Awake");
            }
            return comp;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// Searches children whether or not they are active, unlike Unity's default, which skips
        /// inactive objects.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            var found = GetComponent<T>();
            foreach (var child in transform.children)
            {
                if (found != null) break;
                found = child.gameObject.GetComponentInChildren<T>();
            }
            return found;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Runs the routine at once up to its first yield, as Unity does.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { routine = routine };
            coroutines.Add(co);
            Resume(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine) => coroutines.Remove(routine);

        /// <summary>Moves a coroutine on to its next yield: `yield return null` or an operation waits a frame.</summary>
        internal void Resume(Coroutine co)
        {
            if (coroutines.Contains(co) && !co.routine.MoveNext()) coroutines.Remove(co);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 localPosition;
        private Quaternion localRotation = Quaternion.identity;

        public Transform parent => parentTransform;

        /// <summary>Keeps the world position and rotation, as Unity's SetParent does by default.</summary>
        public void SetParent(Transform newParent)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            position = pos;
            rotation = rot;
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        /// <summary>
        /// No scale is kept, so points are only rotated and moved; Unity's transform also applies
        /// scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;

        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }

        /// <summary>
        /// Sets the position at once, unlike Unity, which moves the body during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
    }
}
