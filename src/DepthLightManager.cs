/*
 * Shared asset listing the DepthLight components that registered on enable and have not yet
 * unregistered. DepthLightRenderer reads a copy of this list.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rentetor.Rendering
{
    [CreateAssetMenu(menuName = "ValleLia/Rendering/DepthLightManager")]
    public class DepthLightManager : RentetorScriptableObject
    {
        public List<DepthLight> _activeDepthLights;

        private List<DepthLight> ActiveDepthLights
        {
            get
            {
                if (_activeDepthLights == null) _activeDepthLights = new List<DepthLight>();
                return _activeDepthLights;
            }
        }
        /// <summary>
        /// There is no duplicate check, and each UnRegisterLight call removes only one matching
        /// entry.
        /// </summary>
        public void RegisterLight(DepthLight lightToAdd)
        {
            ActiveDepthLights.Add(lightToAdd);
        }

        public void UnRegisterLight(DepthLight lightToRemove)
        {
            ActiveDepthLights.Remove(lightToRemove);
        }

        public void ClearAll()
        {
            _activeDepthLights.Clear();
        }

        /// <summary>
        /// Returns a new array, so later registrations do not change an array already handed out.
        /// </summary>
        public DepthLight[] GetLights()
        {
            return ActiveDepthLights.ToArray();
        }
    }

}
