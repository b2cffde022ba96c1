using System;
using System.Collections.Generic;
using UnityEngine;

namespace Values
{
    /// <summary>
    /// A float kept in an asset. Setting a different value notifies the listeners.
    /// </summary>
    public class FloatValue : ScriptableObject
    {
        [SerializeField] private float _value;

        private readonly List<(UnityEngine.Object listener, Action callback)> _listeners = new List<(UnityEngine.Object, Action)>();

        public float Value
        {
            get => _value;
            set
            {
                if (_value == value) return;
                _value = value;
                NotifyListeners();
            }
        }

        /// <summary>
        /// Registers or unregisters callback for listener; pass the same delegate instance for
        /// both. Registering twice keeps a single entry.
        /// </summary>
        public void Listen(UnityEngine.Object listener, Action callback, bool toggle)
        {
            _listeners.RemoveAll(entry => ReferenceEquals(entry.listener, listener) && entry.callback == callback);
            if (toggle && callback != null) _listeners.Add((listener, callback));
        }

        /// <summary>
        /// Listeners destroyed without unregistering are dropped instead of called.
        /// </summary>
        private void NotifyListeners()
        {
            _listeners.RemoveAll(entry => !ReferenceEquals(entry.listener, null) && entry.listener == null);
            foreach (var (_, callback) in _listeners.ToArray())
            {
                callback();
            }
        }
    }
}
