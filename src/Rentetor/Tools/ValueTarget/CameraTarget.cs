using System.Collections.Generic;
using Rentetor.Tools.PropertyDriver;
using UnityEngine;

namespace Rentetor.Tools.ValueTarget
{
    /// <summary>
    /// A component driven by a source camera. UpdateTarget is called when the source is set and
    /// when the component is enabled.
    /// </summary>
    internal abstract class CameraTarget : MonoBehaviour
    {
        [SerializeField] private Camera _source;

        public Camera Value
        {
            get => _source;
            set
            {
                _source = value;
                UpdateTarget(value);
            }
        }

        public Camera GetValue() => _source;

        protected virtual void OnEnable() => UpdateTarget(_source);

        protected abstract void UpdateTarget(Camera value);

        /// <summary>
        /// Adds the properties this component overwrites; the base adds none.
        /// </summary>
        public virtual void FillDrivenProperty(HashSet<SDrivenProperty> tracked) { }
    }
}
