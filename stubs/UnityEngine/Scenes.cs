// Stand-in for UnityEngine.SceneManagement and UnityEngine.Events: one scene (assets are in none),
// and events whose persistent targets can be listed and whose listeners run on Invoke.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle;
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { handle = Engine.sceneHandle };
        internal static Scene SceneOf(GameObject g) => g.InScene ? GetActiveScene() : default(Scene);
    }
}

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        public List<Object> persistentTargets = new List<Object>();
        public int GetPersistentEventCount() => persistentTargets.Count;
        public Object GetPersistentTarget(int index) => persistentTargets[index];
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action a) { listeners.Add(a); }
        public void Invoke() { foreach (Action a in listeners.ToArray()) a(); }
    }
}
