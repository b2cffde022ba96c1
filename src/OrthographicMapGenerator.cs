/*
 * Renders a region of the map through a dedicated orthographic camera into a Texture2D, serving
 * the tilemap depth-map provider it registers with in Awake. Generation is two calls that must
 * alternate. PrepareGeneration sizes a temporary RenderTexture from the bounds at the main
 * camera's pixel density and aims the camera at the bounds centre. FinalizeGeneration renders one
 * layer, copies the result into the target texture and releases the temporary. The component also
 * owns a unit quad mesh that is built once and destroyed with it.
 */
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.Rendering
{
    public class OrthographicMapGenerator : MonoBehaviour
    {
        [SerializeField] private OrthographicTilemapDepthMapProvider _tilemapProvider = default;
        [SerializeField] private Camera _camera = default;
        [SerializeField] private Transform _cameraTransform = default;
        
        private Mesh _mesh;
        private RenderTexture _temporaryRenderTexture;

        private void Awake()
        {
            _tilemapProvider.RegisterMapGenerator(this);
            CreateMesh();
        }

        private void OnDestroy()
        {
            _mesh.SafeDestroy();
        }

        internal Camera GetCamera() => _camera;

        internal Mesh GetMesh() => _mesh;

        internal bool PrepareGeneration(OrthographicTilemapDepthMapRenderer renderer, Vector2 boundsCenter, Vector2 boundsSize, RenderTextureFormat renderTextureFormat, out int textureWidth, out int textureHeight)
        {
            bool result = true;
            
            // A temporary texture that is still held means the previous Finalize never ran. The
            // method refuses to start, and reports zero size.
            if (_temporaryRenderTexture != null)
            {
                Debug.LogError("FinalizeGeneration should be called before calling PrepareGeneration again");
                textureWidth = 0;
                textureHeight = 0;
                return false;
            }
            var cam = Camera.main;
            // 360 pixels span the main camera's vertical view. With orthographicSize 5 that is
            // 360/10 = 36 px per unit, so 12x8 bounds give a 432x288 texture.
            int pixPerUnit = Mathf.RoundToInt(360F / (cam.orthographicSize * 2f));
            textureHeight = Mathf.CeilToInt(boundsSize.y * pixPerUnit);
            textureWidth = Mathf.CeilToInt(boundsSize.x * pixPerUnit);
                
            // Bounds empty in either direction still get a texture of at least 1x1 so the caller
            // can proceed, but false is returned.
            if (textureHeight < 1 || textureWidth < 1)
            {
                result = false;
                textureHeight = Mathf.Max(1, textureHeight);
                textureWidth = Mathf.Max(1, textureWidth);
                // In this fallback the bounds centre is replaced, so the camera is aimed at (0.5,
                // 0.5).
                boundsCenter = new Vector2(.5f, .5f);
            }
            
            OrthographicShadowFactory.Log($"RenderTexture.GetTemporary width: {textureWidth} height: {textureHeight}", renderer);
            _temporaryRenderTexture = RenderTexture.GetTemporary( textureWidth, textureHeight, 24, renderTextureFormat);

            if (_camera.IsNotNull())
            {
                _camera.targetTexture = _temporaryRenderTexture;
                // Half the texture height in world units. For 288 px at 36 px per unit that is 4,
                // so the view covers the rounded-up pixel height exactly.
                _camera.orthographicSize = textureHeight / (float)pixPerUnit * 0.5f;
                // Keeps the main camera's depth and moves only x and y.
                _cameraTransform.position = new Vector3(boundsCenter.x, boundsCenter.y, cam.transform.position.z);
            }

            return result;
        }

        internal void FinalizeGeneration(Texture2D targetTexture, int renderLayer)
        {
            if (_camera.IsNull())
            {
                // Even without a camera the temporary is released and cleared, so the next
                // PrepareGeneration is not blocked.
                RenderTexture.ReleaseTemporary(_temporaryRenderTexture);
                _temporaryRenderTexture = null;
                return;
            }
            
            if (_temporaryRenderTexture == null)
            {
                Debug.LogError("FinalizeGeneration should be called after PrepareGeneration");
                return;
            }
            
            // Renders only the single requested layer. renderLayer must be between 0 and 31 for
            // the shift to select one layer.
            _camera.cullingMask = 1 << renderLayer;
            _camera.Render();
            
            var prevRT = RenderTexture.active;
            RenderTexture.active = _temporaryRenderTexture;
            
            // The target must have the width and height returned by PrepareGeneration for this
            // full-texture copy to match.
            Graphics.CopyTexture(_temporaryRenderTexture, targetTexture);
            
            RenderTexture.active = prevRT;
            RenderTexture.ReleaseTemporary(_temporaryRenderTexture);
            _temporaryRenderTexture = null;
        }
        private void CreateMesh()
        {
            if(_mesh != null)
            {
                return;
            }

            _mesh = new Mesh();
            // A 1x1 quad centred on the origin in the xy plane. Its two triangles are wound to
            // face −Z, which matches the normals.
            _mesh.vertices = new [] { new Vector3(-.5f, -.5f, 0f), new Vector3(.5f, -.5f, 0f), new Vector3(-.5f, .5f, 0f), new Vector3(.5f, .5f, 0f) };
            _mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            _mesh.normals = new []{ -Vector3.forward, -Vector3.forward, -Vector3.forward, -Vector3.forward };
            _mesh.uv = new[] {  new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        }
    }
}
