using System;
using UnityEngine;

namespace Values
{
    /// <summary>
    /// A float kept in an asset. Setting a different value notifies the listeners.
    /// </summary>
    public class FloatValue : ScriptableObject
    {
        [SerializeField] private float _value;

        private Action _onValueChange;

        public float Value
        {
            get => _value;
            set
            {
                if (_value == value) return;
                _value = value;
                _onValueChange?.Invoke();
            }
        }

        /// <summary>
        /// Registers or unregisters a callback; pass the same delegate instance for both. A callback
        /// is called once when it registers, so every listener starts from the current value.
        /// </summary>
        public void Listen(UnityEngine.Object listener, Action callback, bool toggle)
        {
            if (toggle)
            {
                _onValueChange += callback;
                callback();
            }
            else _onValueChange -= callback;
        }
    }
}
