/*
 * Mirrors a source camera, returned by GetValue from the CameraTarget base, onto the Camera on
 * this object. UpdateTarget is handed the source. It caches this object's camera, matches its
 * enabled state to the source, and, if pixel-perfect copying is on, pairs PixelPerfectCamera
 * components before the first copy. OnPreRender repeats the copy before each render, so later
 * edits on the source reach this camera. FillDrivenProperty reports the properties the copy
 * overwrites, following the same flags.
 */
using System.Collections.Generic;
using Rentetor.Tools.PropertyDriver;
using Rentetor.Tools.ValueTarget;
using UnityEngine;
using UnityEngine.U2D;

namespace Rentetor.Tools.GUI
{
    [RequireComponent(typeof(Camera))]
	internal class CameraTargetCamera : CameraTarget
	{
		/// <summary>
		/// When set, orthographic mode, orthographicSize and pixelRect are copied from the source.
		/// </summary>
		[SerializeField]
		private bool _copyDimensions = true;

		/// <summary>
		/// When set, this object may gain a PixelPerfectCamera, and the source's pixel-perfect
		/// settings are copied onto it.
		/// </summary>
		[SerializeField]
		private bool _copyPixelPerfect = true;

		[SerializeField]
		private bool _copyDepth = false;

		[SerializeField]
		private bool _copyCullingMask = false;

        /// <summary>
        /// Assigned only in UpdateTarget. Until then, CopyCamera and FillDrivenProperty return
        /// early.
        /// </summary>
        private Camera _camera;
        private PixelPerfectCamera _pixelCamera;
        /// <summary>
        /// TryGetComponent writes null here when the source has no PixelPerfectCamera, so this
        /// always reflects the last source passed to UpdateTarget.
        /// </summary>
        private PixelPerfectCamera _pixelCameraSource;

        protected override void UpdateTarget( Camera value )
		{
            // _camera is cached first, so a null source disables it too.
            if ( !TryGetComponent( out _camera )) return;
            if ( value.IsNull() )
            {
                _camera.Safe().SafeSetEnabled( false );
                return;
            }

            // Enabled state is mirrored on every update, whatever the copy flags are.
            _camera.SafeSetEnabled( value.enabled );

            if ( _copyPixelPerfect )
            {
                TryGetComponent( out _pixelCamera );
                // A PixelPerfectCamera is added only when the source has one and this object lacks
                // one. An existing component is reused.
                if ( value.TryGetComponent( out _pixelCameraSource ) && _pixelCamera.IsNull())
                {
                    _pixelCamera = gameObject.AddComponentEx<PixelPerfectCamera>();
                }
            }
            CopyCamera();
        }

        /// <summary>
        /// Adds the camera's enabled setter in every case, plus one entry per flagged group. When
        /// UpdateTarget has not yet cached a camera, only the base entries are added.
        /// </summary>
        public override void FillDrivenProperty(HashSet<SDrivenProperty> tracked)
        {
            base.FillDrivenProperty(tracked);
            if (_camera.IsNull()) return;

            tracked.Add((_camera, UnityPropertyPaths.GetSetterPropertyPath(nameof(_camera.enabled))));

            if (_copyDepth)
                tracked.Add((_camera, UnityPropertyPaths.GetSetterPropertyPath(nameof(_camera.depth))));

            if (_copyCullingMask)
                tracked.Add((_camera, UnityPropertyPaths.GetSetterPropertyPath(nameof(_camera.cullingMask))));

            if (_copyDimensions)
            {
                // These two are added by plain property name rather than through a setter path.
                tracked.Add((_camera, nameof(_camera.orthographic)));
                tracked.Add((_camera, nameof(_camera.orthographicSize)));
                tracked.Add((_camera, UnityPropertyPaths.GetSetterPropertyPath(nameof(_camera.pixelRect))));
            }

            // The pixel-perfect entries are added only when a component was found or created in
            // UpdateTarget.
            if (_copyPixelPerfect && _pixelCamera.IsNotNull())
            {
                tracked.Add((_pixelCamera, UnityPropertyPaths.GetSetterPropertyPath(nameof(_pixelCamera.enabled))));
                tracked.Add((_pixelCamera, UnityPropertyPaths.GetSetterPropertyPath(nameof(_pixelCamera.pixelRatio))));
                tracked.Add((_pixelCamera, UnityPropertyPaths.GetSetterPropertyPath(nameof(_pixelCamera.refResolutionX))));
                tracked.Add((_pixelCamera, UnityPropertyPaths.GetSetterPropertyPath(nameof(_pixelCamera.refResolutionY))));
                tracked.Add((_pixelCamera, UnityPropertyPaths.GetSetterPropertyPath(nameof(_pixelCamera.pixelSnapping))));
                tracked.Add((_pixelCamera, UnityPropertyPaths.GetSetterPropertyPath(nameof(_pixelCamera.assetsPPU))));
                tracked.Add((_pixelCamera, UnityPropertyPaths.GetSetterPropertyPath(nameof(_pixelCamera.cropFrameX))));
                tracked.Add((_pixelCamera, UnityPropertyPaths.GetSetterPropertyPath(nameof(_pixelCamera.cropFrameY))));
                tracked.Add((_pixelCamera, UnityPropertyPaths.GetSetterPropertyPath(nameof(_pixelCamera.stretchFill))));
            }
        }

        /// <summary>
        /// Re-copying here keeps this camera in step with any change made to the source after
        /// UpdateTarget.
        /// </summary>
        private void OnPreRender() 
        {
            CopyCamera();
        }

        private void CopyCamera()
        {
            var source = GetValue();
            // A missing source leaves this camera's current settings untouched. Disabling it is
            // done only in UpdateTarget.
            if ( source.IsNull() || _camera.IsNull()) return;

            if ( _copyDepth )
            {
                _camera.depth = source.depth;
            }
            if ( _copyCullingMask )
            {
                _camera.cullingMask = source.cullingMask;
            }
            if ( _copyDimensions )
            {
                _camera.orthographic = source.orthographic;
                _camera.orthographicSize = source.orthographicSize;
                _camera.pixelRect = source.pixelRect;
            }
            // A PixelPerfectCamera found on this object is switched off, and nothing is copied to
            // it, when the source has none.
            if ( _copyPixelPerfect && _pixelCamera.IsNotNull())
            {
                _pixelCamera.SafeSetEnabled( source.IsActiveAndEnabled() && _pixelCameraSource.IsNotNull());
                if ( _pixelCameraSource.IsNull() ) return;
                _pixelCamera.refResolutionX = _pixelCameraSource.refResolutionX;
                _pixelCamera.refResolutionY = _pixelCameraSource.refResolutionY;
                _pixelCamera.pixelSnapping = _pixelCameraSource.pixelSnapping;
                _pixelCamera.assetsPPU = _pixelCameraSource.assetsPPU;
                _pixelCamera.cropFrameX = _pixelCameraSource.cropFrameX;
                _pixelCamera.cropFrameY = _pixelCameraSource.cropFrameY;
                _pixelCamera.stretchFill = _pixelCameraSource.stretchFill;
            }
        }

        /// <summary>
        /// Copies every camera setting through Camera.CopyFrom, not just the flagged subset that
        /// CopyCamera copies.
        /// </summary>
        private void CopyAll()
        {
            var source = GetValue();
            if (source.IsNull() || _camera.IsNull()) return;
            _camera.CopyFrom( source );
        }
    }
}
