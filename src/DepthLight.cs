/*
 * Gives a sprite its own copy of a light material carrying a per-object depth value, and keeps the
 * sprite listed with a shared DepthLightManager while enabled. OnEnable writes _depth into the
 * copy and registers; OnDisable unregisters and destroys the copy. DepthLightRenderer draws the
 * registered renderer with this material.
 */
using UnityEngine;
using Rentetor.Tools;
using UnityEngine.Rendering;
namespace Rentetor.Rendering
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class DepthLight : MonoBehaviour
    {
        [SerializeField]
        private DepthLightManager _depthMaterialManager;
        [SerializeField]
        private Material _lightMaterial;
        [SerializeField]
        private float _depth;

        private SpriteRenderer _renderer;
        private Material _lightMaterialInstance;

        public SpriteRenderer GetRenderer => _renderer;
        public Material GetMaterial => LightMaterial;

        /// <summary>
        /// A missing manager logs an error and disables this component, and the getter still
        /// returns null to its caller.
        /// </summary>
        private DepthLightManager DepthManagerInstance
        {
            get
            {
                if (_depthMaterialManager == null)
                {
                    Debug.LogError("Manager is missing", this);
                    enabled = false;
                }
                return _depthMaterialManager;
            }
        }
        private Material LightMaterial
        {
            get
            {
                // Created lazily from the serialized material so each light holds its own _depth
                // without changing the shared asset.
                if (_lightMaterialInstance == null) _lightMaterialInstance = new Material(_lightMaterial);
                return _lightMaterialInstance;
            }
        }

        /// <summary>
        /// Registers in OnEnable and unregisters in OnDisable, so re-enabling registers again.
        /// </summary>
        private void OnEnable()
        {
            UpdateMaterial();
            RegisterLightData();
        }

        private void OnDisable()
        {
            UnregisterLightData();
            ClearMaterial();
        }

        private void RegisterLightData()
        {
            // The renderer is cached here, so GetRenderer stays null until the component has been
            // enabled once.
            _renderer = GetComponent<SpriteRenderer>();
            DepthManagerInstance.RegisterLight(this);
        }

        private void UnregisterLightData()
        {
            DepthManagerInstance.UnRegisterLight(this);
        }

        private void UpdateMaterial()
        {
            // _depth is pushed only on enable and through OnCameraEventChanged, so editing it has
            // no effect until one of those runs.
            LightMaterial.SetFloat("_depth", _depth);
        }

        private void OnCameraEventChanged()
        {
            UpdateMaterial();
        }

        private void ClearMaterial()
        {
            _lightMaterialInstance.SafeDestroy();
        }
    }
}
