// Stand-in for UnityEngine.Component (Unity engine, not available here).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject owner;

        /// <summary>
        /// owner is never cleared, so this still returns the GameObject after the component is
        /// destroyed, whereas Unity throws a MissingReferenceException on access to a destroyed
        /// component.
        /// </summary>
        public GameObject gameObject
        {
            get { return owner; }
        }

        public Transform transform
        {
            get { return !ReferenceEquals(owner, null) ? owner.tr : null; }
        }

        public string tag
        {
            get { return owner.tag; }
            set { owner.tag = value; }
        }

        internal override string NameGet()
        {
            return !ReferenceEquals(owner, null) ? owner.name : base.NameGet();
        }

        internal override void NameSet(string value)
        {
            if (!ReferenceEquals(owner, null))
            {
                owner.name = value;
            }
            else
            {
                base.NameSet(value);
            }
        }

        // Called right after the component is added to its GameObject.
        internal virtual void Attached()
        {
        }

        // Called when the GameObject's activeInHierarchy changes.
        internal virtual void ActivationChanged(bool active)
        {
        }

        // Called before a GameObject is cloned by Instantiate: the fresh copy resets its engine-side state here.
        internal virtual void ResetForClone()
        {
        }

        internal override void DestroyNow()
        {
            if (isDestroyed)
            {
                return;
            }
            if (this is Transform && owner != null && !owner.isDestroyed)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            Detach();
            base.DestroyNow();
            if (!ReferenceEquals(owner, null))
            {
                owner.components.Remove(this);
            }
        }

        // Called when the component is being destroyed, before it is marked destroyed.
        internal virtual void Detach()
        {
        }

        public bool CompareTag(string tag)
        {
            return owner.CompareTag(tag);
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return owner.GetComponent(type);
        }

        public Component GetComponent(string type)
        {
            return owner.GetComponent(type);
        }

        public bool TryGetComponent<T>(out T component)
        {
            return owner.TryGetComponent(out component);
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            return owner.TryGetComponent(type, out component);
        }

        public T[] GetComponents<T>()
        {
            return owner.GetComponents<T>();
        }

        public void GetComponents<T>(List<T> results)
        {
            owner.GetComponents(results);
        }

        public Component[] GetComponents(Type type)
        {
            return owner.GetComponents(type);
        }

        public T GetComponentInChildren<T>()
        {
            return owner.GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentInChildren<T>(includeInactive);
        }

        public Component GetComponentInChildren(Type type)
        {
            return owner.GetComponentInChildren(type, false);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return owner.GetComponentInChildren(type, includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return owner.GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }

        public void GetComponentsInChildren<T>(List<T> results)
        {
            owner.GetComponentsInChildren(false, results);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            owner.GetComponentsInChildren(includeInactive, results);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            return owner.GetComponentsInChildren(type, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return owner.GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return owner.GetComponentInParent<T>(includeInactive);
        }

        public Component GetComponentInParent(Type type)
        {
            return owner.GetComponentInParent(type, false);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            return owner.GetComponentsInParent<T>(includeInactive);
        }
    }
}
