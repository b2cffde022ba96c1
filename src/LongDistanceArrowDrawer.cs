/*
 * Draws an arrow between two points as a line-strip mesh that is rendered offscreen and then
 * composited onto a camera. Each DisplayArrow call rebuilds the mesh, either as a raised polyline
 * with short vertical ends or as a parabolic arc. It gives the mesh to this object's MeshRenderer,
 * which is kept disabled. The CommandBuffer is rebuilt only when none exists or the camera
 * changed. That buffer draws the renderer into a 640x360 temporary target and blits the result
 * onto the camera's colour buffer through a second material copy. DisableArrow, also run from
 * OnDisable, detaches the buffer and destroys the mesh and both material copies.
 */
using System;
using Rentetor.Tools;
using UnityEngine;
using UnityEngine.Rendering;

namespace Rentetor.Rendering
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(MeshFilter))]
    [RequireComponent(typeof(MeshRenderer))]
    public class LongDistanceArrowDrawer : MonoBehaviour
    {
        #region Fields

        [SerializeField] private Material _arrowMaterial = null;
        /// <summary>
        /// Sample density per world unit of distance between the endpoints. In base mode it also
        /// sets how far below the jump height the second and second-to-last points sit (jump height
        /// minus 1/definition).
        /// </summary>
        [SerializeField] private float _arrowDefinition = 1f;
        [SerializeField] private float _jumpHeight = 1f;
        /// <summary>
        /// Chooses between the parabolic arc and the flat raised path. It also changes how
        /// GenerateArrowMesh assigns normals.
        /// </summary>
        [SerializeField] private bool _parabola = false;
        /// <summary>
        /// Distance of the second parabola point from the end point, measured toward a point on the
        /// arc one tenth of the way along.
        /// </summary>
        [SerializeField] private float _parabolaTipLenght = .01f;
        [SerializeField] private Material _arrowToCameraMaterial = null;
        /// <summary>
        /// Camera event the buffer is attached to. It is read when the buffer is rebuilt, not on
        /// every frame.
        /// </summary>
        [SerializeField] private CameraEvent _cameraEvent = CameraEvent.AfterImageEffects;

        [SerializeField] public bool _enableDebugArrow = false;
        [SerializeField] public bool _displayInSceneView = false;
        
        [SerializeField]
        public Camera _debugCam;
        [SerializeField] 
        public Transform _pointA;
        [SerializeField] 
        public Transform _pointB;

        private Camera _cam;
        private Mesh _arrowGeo = null;
        private Renderer _arrowRenderer = null;
        private CommandBuffer _buffer = null;
        /// <summary>
        /// Zero means the shader property ID has not been resolved yet.
        /// </summary>
        private int _arrowBuffer = 0;

        private Material _arrowMaterialInstance = null;
        private Material _arrowToCameraMaterialInstance = null;

        /// <summary>
        /// Camera and event the current buffer was added with. ClearCommand uses them to detach it
        /// from the same place even after _cameraEvent or the target camera changes.
        /// </summary>
        private Camera _previousCamera = null;
        private CameraEvent _previousEvent = 0;

        private RenderBuffer _defaultColorBuffer;
        #endregion

        #region Properties

        private int ArrowBuffer
        {
            get
            {
                if(_arrowBuffer == 0)
                {
                    _arrowBuffer = Shader.PropertyToID("arrowRT");
                }
                return _arrowBuffer;
            }
        }

        /// <summary>
        /// The serialized material is copied on first access, so the Destroy in ClearMaterial only
        /// removes this copy and never the asset.
        /// </summary>
        public Material ArrowMaterial
        {
            get
            {
                if(_arrowMaterialInstance == null)
                {
                    _arrowMaterialInstance = new Material(_arrowMaterial);
                }
                return _arrowMaterialInstance;
            }
        }
        
        public Material ArrowToCameraMaterial
        {
            get
            {
                if(_arrowToCameraMaterialInstance == null)
                {
                    _arrowToCameraMaterialInstance = new Material(_arrowToCameraMaterial);
                }
                return _arrowToCameraMaterialInstance;
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Endpoints arrive as Vector4. Update passes Transform positions, which convert with w =
        /// 0. A null camera only logs an error and leaves the current mesh and buffer untouched.
        /// </summary>
        public void DisplayArrow(Vector4 curveStart, Vector4 curveEnd, Camera targetCamera)
        {
            if(targetCamera != null)
            {
                _cam = targetCamera;
            }
            else
            {
                Debug.LogError("No camera to display arrow", this);
                return;
            }

            if(_parabola)
            {
                GenerateMeshParabolaCoordinates(curveStart, curveEnd);
            }  
            else
            {
                GenerateMeshBaseCoordinates(curveStart, curveEnd);
            }

            // The buffer records the renderer rather than a specific mesh, so a fresh mesh on the
            // same renderer needs no new buffer. Only a missing buffer or a different camera
            // triggers a rebuild.
            if(_buffer == null || targetCamera != _previousCamera)
            {
                UpdateCommmand();
            }
        }

        public void DisableArrow()
        {
            ClearCommand();
            ClearMesh();
            ClearMaterial();
        }

        private void OnDisable()
        {
            DisableArrow();
        }

        private void Update()
        {
            // The debug arrow follows its two points through the debug camera.
            if (_enableDebugArrow)
            {
                DisplayArrow(_pointA.position, _pointB.position, _debugCam);
            }
        }

        /// <summary>
        /// Removes the buffer from the camera and event it was originally added to, then releases
        /// it. With no buffer this does nothing.
        /// </summary>
        private void ClearCommand()
        {
            if (_buffer != null)
            {
                _previousCamera.RemoveCommandBuffer(_previousEvent, _buffer);
                _buffer.Release();
                _buffer = null;
            }
        }

        private void UpdateCommmand()
        {
            // The colour buffer active at rebuild time becomes the blit destination baked into the
            // command list.
            _defaultColorBuffer = Graphics.activeColorBuffer;
            int bufferID = ArrowBuffer;
            // Clearing first ensures at most one arrow buffer stays attached to a camera.
            ClearCommand();
            _buffer = new CommandBuffer();
            _buffer.name = "Arrow Drawer";
            
            // Fixed 640x360 size with a 16-bit depth buffer and point filtering, whatever the
            // camera resolution is.
            _buffer.GetTemporaryRT(bufferID, 640, 360, 16, FilterMode.Point, RenderTextureFormat.Default);
            _buffer.SetRenderTarget(bufferID, bufferID);
            // Clearing to transparent black leaves alpha zero everywhere the arrow is not drawn,
            // which the composite material then receives.
            _buffer.ClearRenderTarget(true, true, new Color(0f, 0f, 0f, 0f));
            _buffer.DrawRenderer(_arrowRenderer, _arrowRenderer.sharedMaterial);
            _buffer.SetRenderTarget(_defaultColorBuffer, _defaultColorBuffer);
            _buffer.Blit(bufferID, _defaultColorBuffer, ArrowToCameraMaterial);
            _buffer.ReleaseTemporaryRT(bufferID);
            _cam.AddCommandBuffer(_cameraEvent, _buffer);

            // Stored for ClearCommand and for the camera-change check in DisplayArrow.
            _previousCamera = _cam;
            _previousEvent = _cameraEvent;
        }

        /// <summary>
        /// Points run from curveEnd to curveStart. With definition 2, distance 3 and jump 1, count
        /// is floor(6) = 6 and the array holds 9 points: end, end raised 0.5, five points at t =
        /// 1/6 through 5/6 raised 1, start raised 0.5, and start. At distance 0, count is clamped
        /// to 2, which gives 5 points.
        /// </summary>
        private void GenerateMeshBaseCoordinates(Vector4 curveStart, Vector4 curveEnd)
        {
            ClearMesh();
            
            int count = Mathf.Max(Mathf.FloorToInt(_arrowDefinition * Vector4.Distance(curveStart, curveEnd)), 2);
            // Only the y offset matters here. The Vector4 converts to a Vector3 of (0, jump, 0).
            Vector3 heightVec = new Vector4(0f, _jumpHeight);
            Vector4[] points = new Vector4[count + 3];
            points[0] = curveEnd;
            points[1] = curveEnd;
            points[1].y = points[1].y + (_jumpHeight - 1f / _arrowDefinition);
            float inv = 1f / count;
            for (int i = 1; i < count; i++)
            {
                // Vector3.Lerp drops w, so every interior point ends up with w = 0.
                points[i + 1] = Vector3.Lerp(curveEnd, curveStart, inv * i) + heightVec;
            }
            points[count + 1] = curveStart;
            points[count + 1].y = points[count + 1].y + (_jumpHeight - 1f / _arrowDefinition);
            points[count + 2] = curveStart;

            _arrowGeo = GenerateArrowMesh(points);
            PrepareRenderer();
        }

        private void GenerateMeshParabolaCoordinates(Vector4 curveStart, Vector4 curveEnd)
        {
            ClearMesh();
            
            // At least 3 samples. For example, definition 1, distance 10 and jump 1 give 3 +
            // floor(10 * 0.5 * 1) = 8 samples, plus one extra array slot for the tip.
            int count = 3 + Mathf.FloorToInt(_arrowDefinition * Vector4.Distance(curveStart, curveEnd) * 0.5f * (0.5f + _jumpHeight * 0.5f));
            Vector4[] points = new Vector4[count + 1];

            float inv = 1f / (count - 1);
            float decay = .1f;
            Vector4 destination = Vector3.Lerp(curveEnd, curveStart, decay);
            // Applies the arc height 4h·t(1−t) at t = 0.1, which is 0.36h, so the tip points
            // toward where the arc would be shortly after leaving the end.
            destination.y = -4f * _jumpHeight * decay * decay + 4f * _jumpHeight * decay + destination.y;

            points[0] = curveEnd;
            points[1] = points[0] + Vector4.Normalize(destination - curveEnd) * _parabolaTipLenght;

            // At t = 0 this loop rewrites points[1] to the same position with w = 0. The arc then
            // runs from the tip to curveStart, and its height peaks at jumpHeight when t = 0.5.
            for(int i = 1; i < count + 1; i ++)
            {
                float t = inv * (i - 1);
                Vector3 xzpos = Vector3.Lerp(points[1], curveStart, t);
                float jumpLvlY = -4f * _jumpHeight * t * t + 4f * _jumpHeight * t;
                points[i] = new Vector4(xzpos.x, jumpLvlY + Mathf.Lerp(points[1].y, curveStart.y, t), xzpos.z, 0f);
            }

            _arrowGeo = GenerateArrowMesh(points);
            PrepareRenderer();
        }

        private void ClearMesh()
        {
            // The components are cleared before the mesh is destroyed, so the MeshFilter never
            // holds a destroyed mesh.
            GetComponent<MeshFilter>().sharedMesh = null;
            GetComponent<MeshRenderer>().sharedMaterial = null;
            
            if (_arrowGeo != null)
            {
                Destroy(_arrowGeo);
                _arrowGeo = null;
            }
        }

        /// <summary>
        /// Builds a line strip: indices pair each vertex with the next, e.g. 4 vertices give
        /// 0,1,1,2,2,3.
        /// </summary>
        private Mesh GenerateArrowMesh(Vector4[] vertices)
        {
            Mesh result = new Mesh();
            int count = vertices.Length;
            // Unity's Mathf.Sign returns 1 for zero, so equal coordinates count as positive.
            float directionX = Mathf.Sign(vertices[0].x - vertices[count - 1].x);
            // Because both arguments are signs, the angle is always a multiple of 45°. For
            // example, an end point up and right of the start gives atan2(1, 1) = π/4.
            float directionAngle = Mathf.Atan2(Mathf.Sign(vertices[0].y - vertices[count - 1].y), directionX);
            Vector3[] targetVertices = new Vector3[count];
            Vector3[] targetVertexNormals = new Vector3[count];
            Vector2[] targetUV = new Vector2[count];
            Vector2[] targetUV2 = new Vector2[count];
            Vector4[] targetTangent = new Vector4[count];
            Color[] targetColor = new Color[count];
            // A strip of count vertices has count − 1 segments, so it needs 2·count − 2 indices.
            int[] targetIndices = new int[(count) * 2 - 2];

            for(int i = 0; i < count * 2 - 2; i+=2)
            {
                targetIndices[i] = i/2;
                targetIndices[i + 1] = i/2 + 1;
            }
            
            float inv = 1f / count;
            Vector4 color = new Vector4(0 , 0, 0, 1f);
            float currentLenght = 0f;
            Vector3 vec = vertices[count - 1] - vertices[0];
            vec = Vector3.Normalize(vec);
            // A perpendicular to the overall chord in the xy plane. It is the normal for every
            // vertex unless parabola mode replaces it per vertex.
            Vector3 cross = Vector3.Cross(new Vector3(0f, 0f, -1f), vec);
            // Every vertex gets the same tangent, with the direction angle carried in w.
            Vector4 tangent = new Vector4(0f, 0f, -1f, directionAngle);
            
            for(int i = 0; i < count; i++)
            {
                Vector3 currentPos = vertices[i];
                targetVertices[i] = currentPos;

                Vector3 prevPos;
                Vector3 nextPos;

                if(i < count - 1)
                {
                    nextPos = vertices[i + 1];
                }
                else
                {
                    // The last vertex has no real neighbour, so a point 0.1 above it stands in
                    // (subtracting −0.1 in y adds 0.1).
                    nextPos = vertices[i] - new Vector4(0, -.1f, 0, 0);
                }

                // Calculate UV
                if(i == 0)
                {
                    targetUV[i] = new Vector2(0.5f, 0f);
                    prevPos = vertices[i] - new Vector4(0, -.1f, 0, 0);
                }
                else
                {
                    // The running sum adds i/count at each step, so after vertex i it equals
                    // i(i+1)/(2·count). With count 4 that gives 0.25, 0.75 and 1.5, so v grows
                    // faster than linearly and can pass 1. uv2 for vertex 0 stays (0, 0).
                    currentLenght += 1f / count * i;
                    float vertical = currentLenght;
                    float horizontal = inv * i;
                    targetUV[i] = new Vector2(0.5f, vertical);
                    targetUV2[i] = new Vector2(0.5f, horizontal);
                    prevPos = vertices[i - 1];
                }

                targetTangent[i] = tangent;

                if(_parabola)
                {
                    // Converting to Vector3 drops the angle stored in w, so this crosses (0,0,−1)
                    // with the local direction from the previous vertex to the next.
                    cross = Vector3.Cross(tangent, Vector3.Normalize(nextPos - prevPos));
                }
                
                
                targetVertexNormals[i] = cross;
                targetColor[i] = color;
            }

            // Only vertex 0, which is curveEnd, is white. Every other vertex is opaque black.
            targetColor[0] = new Vector4(1f,1f,1f,1f);

            if(!_parabola)
            {
                // In base mode the two vertices of the vertical segment at curveEnd get +x normals
                // and the two at curveStart get −x. Base meshes always have at least 5 points, so
                // these indices exist.
                targetVertexNormals[0] = new Vector3(1, 0, 0);
                targetVertexNormals[1] = targetVertexNormals[0];
                targetVertexNormals[count - 1] = -targetVertexNormals[0];
                targetVertexNormals[count - 2] = targetVertexNormals[count -1];
            }
            

            result.vertices = targetVertices;
            result.normals = targetVertexNormals;
            result.tangents = targetTangent;
            result.colors = targetColor;
            result.uv = targetUV;
            result.uv2 = targetUV2;
            result.name = "arrow Mesh";
            result.SetIndices(targetIndices, MeshTopology.Lines, 0);

            return result;
        }

        private void PrepareRenderer()
        {
            GetComponent<MeshFilter>().sharedMesh = _arrowGeo;
            _arrowRenderer = GetComponent<MeshRenderer>();
            _arrowRenderer.sharedMaterial = ArrowMaterial;
            // The renderer is disabled so the normal pipeline does not draw the mesh. It is drawn
            // only through the command buffer.
            _arrowRenderer.enabled = false;
            _arrowRenderer.receiveShadows = false;
            _arrowRenderer.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>
        /// The properties recreate fresh copies from the serialized materials the next time they
        /// are accessed.
        /// </summary>
        private void ClearMaterial()
        {
            if (_arrowMaterialInstance != null)
            {
                Destroy(_arrowMaterialInstance);
                _arrowMaterialInstance = null;
            }

            if(_arrowToCameraMaterialInstance != null)
            {
                Destroy(_arrowToCameraMaterialInstance);
                _arrowToCameraMaterialInstance = null;
            }
        }

        /// <summary>
        /// Only an already existing buffer is rebuilt, so it moves to the newly chosen event.
        /// ClearCommand inside uses the previous event to detach the old one.
        /// </summary>
        private void OnCameraEventChanged()
        {
            if (isActiveAndEnabled)
            {
                if(_buffer != null)
                {
                    UpdateCommmand();
                }
            }
        }
        #endregion
    }
}
