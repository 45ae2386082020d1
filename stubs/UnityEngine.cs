// Stand-in for the Unity engine: objects, game objects and behaviours, plus the two calls that Unity
// makes by itself (run a frame, load a level). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave,
    }

    public class Object
    {
        // Every object not yet destroyed, oldest first: the stand-in's scene.
        static readonly List<Object> live = new();
        bool destroyed, kept;

        public Object() { live.Add(this); }

        public HideFlags hideFlags { get; set; }
        // No IL2CPP collector frees native objects here; a destroyed one fails the bool conversion.
        public bool WasCollected => false;

        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        public static T FindObjectOfType<T>() where T : Object => live.OfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();

        public static void DontDestroyOnLoad(Object target) => target.kept = true;

        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.components.ForEach(Destroy);
            obj.destroyed = true;
            live.Remove(obj);
        }

        // Unity's own call: Update on every live behaviour of an active game object.
        public static void RunFrame()
        {
            foreach (var behaviour in live.OfType<MonoBehaviour>().ToList())
                if (behaviour && behaviour.gameObject.activeInHierarchy)
                    behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(behaviour, null);
        }

        // Unity's own call: a new level destroys every game object that DontDestroyOnLoad didn't keep.
        public static void LoadLevel()
        {
            foreach (var go in live.OfType<GameObject>().Where(go => !go.kept).ToList()) Destroy(go);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<MonoBehaviour> components = new();

        // The name only labels the object in Unity's editor.
        public GameObject(string name) { }

        public bool activeInHierarchy { get; private set; } = true;

        public void SetActive(bool value) => activeInHierarchy = value;

        // Built through the (IntPtr) constructor, as IL2CPP types are, then awakened.
        public T AddComponent<T>() where T : MonoBehaviour
        {
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            component.gameObject = this;
            components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        public MonoBehaviour(IntPtr ptr) { }

        public GameObject gameObject { get; internal set; }
    }
}
