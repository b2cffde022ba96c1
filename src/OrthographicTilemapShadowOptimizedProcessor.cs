/*
 * Renders the depth maps with a hidden camera instead of blits. A disabled camera with its own
 * PixelPerfectCamera follows the game camera, and each Execute renders three layer-filtered
 * passes. The first pass clears and fills ShadowTargetBis, and a copy of it is published to
 * TemporaryDepth as a global texture. The second pass draws on top of ShadowTargetBis without
 * clearing, and the third clears and fills ShadowTargetBisSpecialShadow. Init must run before
 * Execute.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.U2D;

namespace Rentetor.Rendering
{
    public class OrthographicTilemapShadowOptimizedProcessor : OrthographicTilemapShadowProcessor
    {
        private Camera _depthMapCamera;
        private Camera _currentNormalCamera;
        private PixelPerfectCamera _currentPixelPerfectNormalCamera;
        private PixelPerfectCamera _depthPixelPerfectNormalCamera;
        
        /// <summary>
        /// Culling masks for the three passes, each one bit taken from a named layer.
        /// </summary>
        private static int _depthMapDisplay = (1 << LayerMask.NameToLayer("DepthMapDisplay"));
        private static int _depthMapDisplayNormalWithSimple = (1 << LayerMask.NameToLayer("DepthMapDisplayNormalWithSimple"));
        private static int _depthMapDisplaySimple = (1 << LayerMask.NameToLayer("DepthMapDisplaySimple"));
        private FieldInfo _willRenderCanvasesFieldInfo;
        
        public OrthographicTilemapShadowOptimizedProcessor()
        {
            var go = new GameObject("DepthMapCamera");
            _depthMapCamera = go.AddComponent<Camera>();
            // Disabled so that it renders only through the explicit Render calls.
            _depthMapCamera.enabled = false;

            _depthPixelPerfectNormalCamera = go.AddComponent<PixelPerfectCamera>();
            // The private static field behind Canvas.willRenderCanvases, read by reflection so
            // Execute can empty it and put it back.
            _willRenderCanvasesFieldInfo = typeof(Canvas).GetField("willRenderCanvases", BindingFlags.NonPublic | BindingFlags.Static);
        }

        public void Init(Camera currentCamera)
        {
            _currentNormalCamera = currentCamera;
            _currentPixelPerfectNormalCamera = currentCamera.GetComponent<PixelPerfectCamera>();
            // The game camera must carry a PixelPerfectCamera. Its reference resolution and
            // snapping are copied once here, while PPU and orthographic size are refreshed on each
            // Execute.
            _depthPixelPerfectNormalCamera.refResolutionX = _currentPixelPerfectNormalCamera.refResolutionX;
            _depthPixelPerfectNormalCamera.refResolutionY = _currentPixelPerfectNormalCamera.refResolutionY;
            _depthPixelPerfectNormalCamera.pixelSnapping = _currentPixelPerfectNormalCamera.pixelSnapping;
            // Parenting makes the depth camera move with the game camera.
            _depthMapCamera.transform.parent = _currentNormalCamera.transform;
            _depthMapCamera.CopyFrom(_currentNormalCamera);
        }

        public override void Execute()
        {
            // Subscribers are detached while the depth camera renders and reattached afterwards,
            // so these extra renders do not run them.
            var willRenderCanvases = _willRenderCanvasesFieldInfo.GetValue(null);
            _willRenderCanvasesFieldInfo.SetValue(null, null);
            SetMaskTexture();
            
            _depthMapCamera.orthographicSize = _currentNormalCamera.orthographicSize;
            _depthPixelPerfectNormalCamera.assetsPPU = _currentPixelPerfectNormalCamera.assetsPPU;
            RenderBasicDepthMaps();
            SetSpriteDepthTemporaryTexture();
            RenderNormalWithSimpleDepthMaps();
            RenderSimpleDepthMaps();
            
            _willRenderCanvasesFieldInfo.SetValue(null, willRenderCanvases);
        }

        private void SetMaskTexture()
        {
            Shader.SetGlobalTexture(OrthographicShadowFactory.PreBakedDepthMaskTexID, ShadowTarget);
        }

        private void RenderBasicDepthMaps()
        {
            _depthMapCamera.clearFlags = CameraClearFlags.SolidColor;
            _depthMapCamera.cullingMask = _depthMapDisplay;
            _depthMapCamera.targetTexture = ShadowTargetBis;
            _depthMapCamera.Render();
        }

        private void SetSpriteDepthTemporaryTexture()
        {
            Graphics.Blit(ShadowTargetBis, TemporaryDepth);
            Shader.SetGlobalTexture(OrthographicShadowFactory.SpriteDepthTemporaryID, TemporaryDepth);
        }

        private void RenderNormalWithSimpleDepthMaps()
        {
            // No clear and no new target, so this pass draws into ShadowTargetBis on top of the
            // basic pass.
            _depthMapCamera.clearFlags = CameraClearFlags.Nothing;
            _depthMapCamera.cullingMask = _depthMapDisplayNormalWithSimple;
            _depthMapCamera.Render();
        }


        private void RenderSimpleDepthMaps()
        {
            _depthMapCamera.clearFlags = CameraClearFlags.SolidColor;
            _depthMapCamera.cullingMask = _depthMapDisplaySimple;
            // The target stays set after Execute; the next basic pass sets it back.
            _depthMapCamera.targetTexture = ShadowTargetBisSpecialShadow;
            _depthMapCamera.Render();
        }

    }
}
