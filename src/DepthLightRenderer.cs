/*
 * Draws every registered depth light into a camera through a command buffer attached at a chosen
 * camera event. The buffer records each light's renderer and material from a snapshot of the
 * manager's list, so lights registered later appear only after a rebuild. The camera and event
 * used are remembered so the buffer can later be removed from exactly where it was attached.
 */
using UnityEngine;
using Rentetor.Tools;
using UnityEngine.Rendering;

namespace Rentetor.Rendering
{
    [RequireComponent(typeof(Camera))]
    [ExecuteInEditMode]
    public class DepthLightRenderer : MonoBehaviour
    {
        [SerializeField]
        private DepthLightManager _depthLightlManager;
        [SerializeField]
        private Camera _cam;
        [SerializeField]
        private CameraEvent _cameraEvent = CameraEvent.BeforeImageEffects;

        private CommandBuffer _buffer;
        private Camera _previousCamera;
        private CameraEvent _previousEvent;

        private DepthLight[] lights;

        private DepthLightManager DepthLightManagerInstance
        {
            get
            {
                if (_depthLightlManager == null)
                {
                    Debug.LogError("Manager is missing on light", this);
                    this.enabled = false;
                }
                return _depthLightlManager;
            }
        }

        public void EnableLights()
        {
            // Rebuilds only when no buffer exists or the camera field changed. A changed event
            // alone does not trigger a rebuild here.
            if (_buffer == null || _cam != _previousCamera) UpdateCommmand();
        }

        public void DisableLights()
        {
            ClearCommand();
        }

        private void OnDisable()
        {
            DisableLights();
        }

        private void ClearCommand()
        {
            // Removal uses the remembered camera and event rather than the current fields, so it
            // matches where the buffer was added.
            if (_buffer != null)
            {
                _previousCamera.RemoveCommandBuffer(_previousEvent, _buffer);
                _buffer.Release();
                _buffer = null;
            }
            if (lights != null)
            {
                lights = null;
            }
        }

        private void UpdateCommmand()
        {
            // Clearing first ensures this component never leaves an older buffer attached
            // alongside the new one.
            ClearCommand();
            _buffer = new CommandBuffer();
            _buffer.name = "light Drawer";
            lights = DepthLightManagerInstance.GetLights();
            if (lights != null)
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    _buffer.DrawRenderer(lights[i].GetRenderer, lights[i].GetMaterial);
                }
            }

            _cam.AddCommandBuffer(_cameraEvent, _buffer);
            _previousCamera = _cam;
            _previousEvent = _cameraEvent;
        }

        private void OnCameraEventChanged()
        {
            // Rebuilds only while enabled and after a buffer already exists, so this never
            // attaches a first buffer before EnableLights does.
            if (isActiveAndEnabled && _buffer != null)
            {
                UpdateCommmand();
            }
        }
    }
}
