// Stand-in for the Unity engine (it can't be had here): components on GameObjects and the frame loop
// that runs their Start, FixedUpdate, Update and coroutines, with only the members the launcher calls.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component
    {
        public Vector3 localScale = new Vector3(1, 1, 1);
    }

    public class GameObject
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string name;

        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            scene.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public void SetActive(bool value)
        {
            // Only the flag changes here: the object's coroutines are kept and simply skipped by
            // Step until it is active again, and no OnEnable or OnDisable is called; in Unity,
            // deactivating a GameObject stops its coroutines and calls OnDisable.
            activeSelf = value;
        }

        // No hierarchy is built here, so the object's own components are all there is to search
        public T GetComponentInChildren<T>()
        {
            // This returns the component whether or not the object is active; Unity's
            // GetComponentInChildren without includeInactive only returns components on active
            // GameObjects.
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class AsyncOperation
    {
        internal System.Threading.Tasks.Task task;

        public bool isDone => task.IsCompleted;
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
        readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        // As in the engine, the coroutine runs at once up to its first yield
        public void StartCoroutine(IEnumerator routine)
        {
            if (Resume(routine))
                coroutines.Add(routine);
        }

        internal void StepCoroutines()
        {
            foreach (IEnumerator routine in coroutines.ToArray())
            {
                if (routine.Current is AsyncOperation operation && !operation.isDone)
                    continue;
                if (!Resume(routine))
                    coroutines.Remove(routine);
            }
        }

        static bool Resume(IEnumerator routine)
        {
            try
            {
                return routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return false;
            }
        }

        internal void Call(string method)
        {
            try
            {
                // Only a parameterless method is found, and a Start that returns IEnumerator has
                // its enumerator dropped, so its body never runs; Unity runs such a Start as a
                // coroutine.
                GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }

    // Runs what is posted to it (an await's continuation, an async void's exception) in the next frame, on the loop
    class LoopContext : SynchronizationContext
    {
        internal readonly ConcurrentQueue<(SendOrPostCallback, object)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback callback, object state)
        {
            posted.Enqueue((callback, state));
        }

        internal void RunPosted()
        {
            for (int count = posted.Count; count > 0 && posted.TryDequeue(out var item); count--)
            {
                try
                {
                    item.Item1(item.Item2);
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
        }
    }

    public static class Application
    {
        static readonly LoopContext context = new LoopContext();
        static bool quit;

        // Calls OnApplicationQuit on the components, then ends the loop and clears the scene
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Behaviours(false))
                behaviour.Call("OnApplicationQuit");
            GameObject.scene.Clear();
            context.posted.Clear();
            quit = true;
        }

        static List<MonoBehaviour> Behaviours(bool activeOnly)
        {
            return GameObject.scene.Where(o => o.activeSelf || !activeOnly).SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
        }

        // Runs one frame; false once Quit has been called in it
        public static bool Step()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                quit = false;
                context.RunPosted();
                List<MonoBehaviour> behaviours = Behaviours(true);
                foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started))
                {
                    behaviour.started = true;
                    if (!quit)
                        behaviour.Call("Start");
                }
                foreach (MonoBehaviour behaviour in behaviours)
                {
                    if (!quit)
                        behaviour.Call("FixedUpdate");
                    if (!quit)
                        behaviour.Call("Update");
                }
                foreach (MonoBehaviour behaviour in behaviours)
                {
                    if (!quit)
                        behaviour.StepCoroutines();
                }
                return !quit;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        // Runs frames until Quit
        public static void Run()
        {
            while (Step())
                Thread.Sleep(15);
        }
    }
}
