// Plain stand-in for the Unity engine: only the members that the plug-in and the start call.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public class Object
    {
        // Every object made stays live; this stand-in destroys none.
        private static readonly List<Object> Live = new List<Object>();

        public string name;

        public Object()
        {
            lock (Live) Live.Add(this);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            lock (Live) return Live.Find(o => o is T) as T;
        }
    }

    public class MonoBehaviour : Object { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Time
    {
        public static float realtimeSinceStartup =>
            (float)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds;
    }

    public class AudioClip : Object { }

    public class AudioSource : Object
    {
        // What PlayOneShot played, oldest first.
        public readonly List<AudioClip> played = new List<AudioClip>();

        public void PlayOneShot(AudioClip clip) => played.Add(clip);
    }
}
