using System;
using UnityEngine;

namespace MIVAREX.Utility
{
    public static class GDbg
    {
        public static void assert(bool condition, string message = "Assertion failed")
        {
            if (!condition)
            {
                Debug.LogError(message);
            }
        }
    }

    /// <summary>
    /// Instance is the live component of type T; when there is none, one is created on a new GameObject.
    /// </summary>
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<T>();
                }
                if (_instance == null)
                {
                    _instance = new GameObject(typeof(T).Name).AddComponent<T>();
                }
                return _instance;
            }
        }
    }

    /// <summary>
    /// Editor-time marker: the editor fills the field with the first instance of the type; at run time the prefab
    /// already holds the reference.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class DefaultToFirstInstanceAttribute : Attribute
    {
        public Type Type { get; }

        public DefaultToFirstInstanceAttribute(Type type)
        {
            Type = type;
        }
    }

    /// <summary>
    /// Steps the physics scene itself in FixedUpdate while RunAutomatically is set, with the engine's own stepping off.
    /// </summary>
    public class PhysicsSimulator : MonoBehaviour
    {
        [SerializeField]
        private bool _runAutomatically = true;

        public bool RunAutomatically
        {
            get => _runAutomatically;
            set => _runAutomatically = value;
        }

        private void Awake()
        {
            Physics.autoSimulation = false;
        }

        private void FixedUpdate()
        {
            if (_runAutomatically)
            {
                Physics.Simulate(Time.fixedDeltaTime);
            }
        }
    }
}
