using System;
using Rentetor.Tools;
using Values;
using UnityEngine;

namespace Rentetor.Rendering
{
    // this component must be on a camera, but any camera, including a secondary "gui" camera,rendered after this one with clear flags at " don't clear depth mode on screen"
    // This camera is responsible for :
    // - Rendering the shadows when they are cast by a transparent character above
    // - Shadow rendering especially hacked for a fixed direction with two height
    // - culling mask on the "transparent" gameobjects to limit the shadowed  above "transparent" characters
    // - Z order maintenance
    // The culling mask principle
    // It renders an empty rendertarget at the start of render with a special replacement shader for the shadow castingelements
    // This way we obtain the shape and z order of any shadow casting that will be needed via the built-in Z priority of texture usual drawing
    // in the next phase we bind this empty target to the culling pass of the main camera, we then have a mask to render the blur
    // and the final shadows cleanly over all the elements around the "Maskable" shadowed ones.
    // In order to avoid over complexifying the drawing pipeline and incurring more passes and shader wrangling : the mask buffer for the culling is executed after
    // all the other elements are drawn, meaning that the translucent elements will blend correctly and at the time of the culling pass, we will only need one
    // texture read and one bit perfect shadow mask and just bind the buffers with no shader variant and just re-blit them with a vanilla shader pass
    // Then it's just a matter of setting up a few callbacks to rebind/release the different cameras and pass-passthrough render targets

    [ExecuteAlways]
    [RequireComponent( typeof( Camera ) )]
    public class CameraProcessor : MonoBehaviour
    {
        [SerializeField]
        private Camera _cam;
        [SerializeField]
        private Camera _skyboxCam;
        [SerializeField]
        private OrthographicShadowProcessor _orthographicShadowProcessor;
        [SerializeField]
        private CharacterVisibilityProcessor _characterVisibilityProcessor;
        [SerializeField]
        private ElevationFocusProcessor _elevationRangeDisplayProcessor;
        [SerializeField]
        private FloatValue _zoomFactor;

        private RenderBuffer _defaultColorBuffer;
        private RenderBuffer _defaultDepthBuffer;

        private RenderTexture _finalRT; // final rt used to collect all the passthrough operations into one rt
        private RenderTexture _color0;
        private RenderTexture _color1;
        private RenderTexture _colorOutline;


        private Vector3 _previousCameraPosition = Vector3.zero;
        private Vector3 _cameraPosition = Vector3.zero;
        private Vector3 _cameraMovementDelta = Vector3.zero;
        private RenderBuffer[] _buffers = new RenderBuffer[3];

        private int _width;
        private int _height;

        private static readonly int _cameraMovementID = Shader.PropertyToID( "_cameraMovement" );
        private float _zoomValue = 1;
        private Action _onZoomChangeCallback;
        /// <summary>
        /// The delegate is cached once so that registering and unregistering pass the same
        /// instance.
        /// </summary>
        private Action OnZoomChangeCallback => _onZoomChangeCallback??(_onZoomChangeCallback = UpdateZoomValue);

        public Camera Cam
        {
            get
            {
                if ( _cam.IsNull() )
                {
                    _cam = gameObject.GetComponent<Camera>();
                }
                return _cam;
            }
        }


        private OrthographicShadowProcessor ShadowProcessor
        {
            get
            {
                // Each processor getter falls back to GetComponent. If that also fails, it
                // disables this component and returns null, so the caller that triggered it throws
                // on that call.
                if ( _orthographicShadowProcessor.IsNull() )
                {
                    _orthographicShadowProcessor = gameObject.GetComponent<OrthographicShadowProcessor>();
                    if ( _orthographicShadowProcessor.IsNull() )
                    {
                        Debug.LogWarning( "Shadow processor missing on : " + this + " Shadows, depth, outline, culling will not render properly" );
                        enabled = false;
                        return null;
                    }
                }
                return _orthographicShadowProcessor;
            }
        }

        private CharacterVisibilityProcessor VisibilityProcessor
        {
            get
            {
                if ( _characterVisibilityProcessor.IsNull() )
                {
                    _characterVisibilityProcessor = gameObject.GetComponent<CharacterVisibilityProcessor>();
                    if ( _characterVisibilityProcessor.IsNull() )
                    {
                        Debug.LogWarning( "Character visibility processor missing on : " + this + " See through and outline will not render properly " );
                        enabled = false;
                        return null;
                    }
                }
                return _characterVisibilityProcessor;
            }
        }

        private ElevationFocusProcessor ElevationProcessor
        {
            get
            {
                if ( _elevationRangeDisplayProcessor.IsNull() )
                {
                    _elevationRangeDisplayProcessor = gameObject.GetComponent<ElevationFocusProcessor>();
                    if ( _elevationRangeDisplayProcessor.IsNull() )
                    {
                        Debug.LogWarning( "Elevation Range Display processor missing on : " + this + " elevation range will not render" );
                        enabled = false;
                        return null;
                    }
                }
                return _elevationRangeDisplayProcessor;
            }

        }

        private void Reset()
        {
            _cam = gameObject.GetComponent<Camera>();
        }

        private void OnEnable()
        {
            ShadowProcessor.EnableShadows();
            VisibilityProcessor.EnableCharacterVisibility();
            ElevationProcessor.EnableElevationRangeDisplay();

            RegisterZoom( true );
        }
        private void OnDisable()
        {
            // Default buffers are restored before the processors release their targets, so the
            // camera never points at freed buffers.
            ClearPersistantRenderTargets();

            ShadowProcessor.DisableShadows();
            VisibilityProcessor.DisableChracterVisibility();
            ElevationProcessor.DisableElevationRangeDisplay();
            ClearMainRenderTargets();
            RegisterZoom( false );
        }


        void OnPreRender()
        {
            // Persistent targets are rebuilt only when the pixel size changes or _color0 is
            // missing. _color0 is released every frame, so after any completed frame this check is
            // true and they are rebuilt each frame.
            if ( CheckIfDirty() )
            {
                ClearPersistantRenderTargets();
                CreatePersistantRenderTargets();
            }

            CreateMainRenderTargets();

            _cameraPosition = Cam.transform.position;
            // Movement is divided by zoom so that shaders see it in zoom-independent units. For
            // example, a 2-unit move at zoom 4 gives 0.5. The sign is previous minus current.
            _cameraMovementDelta = ( _previousCameraPosition - _cameraPosition ) / _zoomValue;
            Shader.SetGlobalVector( _cameraMovementID, _cameraMovementDelta );
            _previousCameraPosition = _cameraPosition;


            if ( _skyboxCam != null )
            {
                // The skybox camera draws into _color0 first, so the main camera then renders on
                // top of it.
                _skyboxCam.targetTexture = _color0;
                _skyboxCam.Render();
            }

            _buffers[0] = _color0.colorBuffer;
            _buffers[1] = _color1.colorBuffer;
            _buffers[2] = _colorOutline.colorBuffer;
            // Three color targets share _color0's depth. The shader outputs are expected in this
            // order: 0 color, 1 mask, 2 outline.
            Cam.SetTargetBuffers( _buffers, _color0.depthBuffer );

            ShadowProcessor.PreRenderShadow(_color1, Cam );
            VisibilityProcessor.PreRenderCharacterVisibility( _cameraMovementDelta.sqrMagnitude );
        }

        /// <summary>
        /// All temporaries are taken in OnPreRender and OnPostRender and released at the end of
        /// this method, so nothing survives between frames.
        /// </summary>
        void OnPostRender()
        {
            // create a final render target to act as render target passthrough for subsequent operations
            _finalRT = RenderTexture.GetTemporary( _width, _height, 24, RenderTextureFormat.ARGBHalf );
            _finalRT.anisoLevel = 0;
            _finalRT.filterMode = FilterMode.Point;
            _finalRT.name = "main render target accumulation";

            // clear it
            var oldActive = RenderTexture.active;
            RenderTexture.active = _finalRT;
            GL.Clear( true, true, Color.clear );
            RenderTexture.active = oldActive;

            // restore default buffers
            Cam.SetTargetBuffers( _defaultColorBuffer, _defaultDepthBuffer );

            ShadowProcessor.PostRenderShadow(_color1, _color0, _finalRT );
            VisibilityProcessor.PostRenderCharacterVisibility(_colorOutline, _finalRT );
            ElevationProcessor.RenderElevationFocus( _finalRT, _cameraMovementDelta.sqrMagnitude );

            // A null destination blits the accumulated result to the screen.
            Graphics.Blit( _finalRT, null );

            ClearMainRenderTargets();
        }

        private bool CheckIfDirty()
        {
            // check dimensions
            if ( _width != Cam.pixelWidth || _height != Cam.pixelHeight )
            {
                return true;
            }
            // and race condition just in case
            if ( _color0.IsNull() )
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Sets the width and height that CheckIfDirty compares against. _color0 carries the only
        /// 24-bit depth buffer, which all three outputs share.
        /// </summary>
        private void CreateMainRenderTargets()
        {

            _width = Cam.pixelWidth;
            _height = Cam.pixelHeight;

            // rt to store skybox output
            _color0 = RenderTexture.GetTemporary( _width, _height, 24, RenderTextureFormat.ARGBHalf );
            _color0.anisoLevel = 0;
            _color0.filterMode = FilterMode.Point;
            _color0.name = "Orthographic shadow color0";
            // This leaves RenderTexture.active set to the last target cleared here, without
            // restoring the previous one.
            RenderTexture.active = _color0;
            GL.Clear( true, true, Color.clear );

            // rt to store 'maskless' pass, persistent rt refering to this are assigned . Used to store the character shapes once rendered
            _color1 = RenderTexture.GetTemporary( _width, _height, 0, RenderTextureFormat.ARGBHalf );
            _color1.anisoLevel = 0;
            _color1.filterMode = FilterMode.Point;
            _color1.name = "Orthographic shadow color1";
            RenderTexture.active = _color1;
            GL.Clear( true, true, Color.clear );

            // rt to store the outline for translucent objects
            _colorOutline = RenderTexture.GetTemporary( _width, _height, 0, RenderTextureFormat.ARGBHalf );
            _colorOutline.anisoLevel = 0;
            _colorOutline.filterMode = FilterMode.Point;
            _colorOutline.name = "Character Outline target";
            RenderTexture.active = _colorOutline;
            GL.Clear( true, true, Color.clear );


        }

        private void ClearPersistantRenderTargets()
        {
            Cam.SetTargetBuffers( _defaultColorBuffer, _defaultDepthBuffer );

            ShadowProcessor.ClearPersistantRenderTargets();
        }

        private void CreatePersistantRenderTargets()
        {
            // Captures whatever buffers are active when the rebuild happens, and these are treated
            // as the camera's default target.
            _defaultColorBuffer = Graphics.activeColorBuffer;
            _defaultDepthBuffer = Graphics.activeDepthBuffer;

            ShadowProcessor.CreatePersistantRenderTargets();
        }


        /// <summary>
        /// Releases the temporaries and sets each field to null, so a second call does nothing and
        /// CheckIfDirty sees _color0 as missing.
        /// </summary>
        private void ClearMainRenderTargets()
        {
            // release all temporary render targets

            if ( _color0.IsNotNull() )
            {
                RenderTexture.ReleaseTemporary( _color0 );
                _color0 = null;
            }


            if ( _color1.IsNotNull() )
            {
                RenderTexture.ReleaseTemporary( _color1 );
                _color1 = null;
            }

            if ( _colorOutline.IsNotNull() )
            {
                RenderTexture.ReleaseTemporary( _colorOutline );
                _colorOutline = null;
            }

            if ( _finalRT.IsNotNull() )
            {
                RenderTexture.ReleaseTemporary( _finalRT );
                _finalRT = null;
            }
        }

		/// <summary>
		/// With no zoom value assigned, _zoomValue stays at 1 and movement is not scaled.
		/// </summary>
		private void RegisterZoom(bool register)
		{
			if ( _zoomFactor == null)
			{
				return;
			}
			_zoomFactor.Listen(this, OnZoomChangeCallback, register);
		}

		private void UpdateZoomValue()
		{
			_zoomValue = _zoomFactor.SafeGetValue();
			// Clamped to avoid dividing by zero or by a negative number when computing the
			// movement delta.
			_zoomValue = Math.Max(0.001f, _zoomValue);
		}
	}
}
