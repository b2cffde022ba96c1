/*
 * Builds a line-topology mesh that bows between two points and shows it on this object's
 * MeshRenderer, in edit mode as well as play mode. When the zipline flag is on, OnEnable samples a
 * parabola from point B back to point A. GenerateMesh packs those samples into vertices with
 * normals, UVs and segment indices. PrepareRenderer then assigns the mesh and a per-component
 * material copy. OnDisable and DisableZipline release both the generated mesh and that material
 * copy.
 */
using UnityEngine;

namespace Rentetor.Rendering
{
    [ExecuteInEditMode, RequireComponent ( typeof ( MeshFilter ) ), RequireComponent ( typeof ( MeshRenderer ) )]
    public class ZiplineDrawer : MonoBehaviour
    {
        [SerializeField]
        private Material _ziplineMaterial;

        /// <summary>
        /// Samples per unit of length; after truncation to int, it is also the minimum vertex
        /// count.
        /// </summary>
        [SerializeField]
        private float _ziplineDefinition = 1f;
        /// <summary>
        /// Height added at the curve's midpoint; negative values push the middle down, and its
        /// absolute value also adds vertices.
        /// </summary>
        [SerializeField]
        private float _bendHeight = 1f;

        /// <summary>
        /// Creates the material copy on first access and reuses it until ClearMaterial destroys it;
        /// the next access then copies _ziplineMaterial again.
        /// </summary>
        public Material ZiplineMaterial
        {
            get
            {
                if( _zipLineMaterialInstance == null )
                {
                    _zipLineMaterialInstance = new Material( _ziplineMaterial );
                }
                return _zipLineMaterialInstance;
            }
        }
        
        [SerializeField]
        public bool _enableZipline = true;
        [SerializeField]
        public Transform _pointA;
        [SerializeField]
        public Transform _pointB;

        private Mesh _ziplineGeo;

        private Renderer _ziplineRenderer;
        private Material _zipLineMaterialInstance;

        /// <summary>
        /// Detaches the mesh and material from the renderer and destroys the generated mesh and the
        /// material copy; OnDisable calls it so neither outlives the enabled state.
        /// </summary>
        public void DisableZipline()
        {
            ClearMesh();
            ClearMaterial();
        }

        private void OnDisable()
        {
            DisableZipline();
        }

        private void Update()
        {
        }

        /// <summary>
        /// Reads both point transforms, so both must be assigned whenever _enableZipline is set.
        /// </summary>
        private void OnEnable()
        {
            if( _enableZipline )
            {
                CreateZipline( _pointA.position, _pointB.position );
            }
        }

        /// <summary>
        /// Vector4.Distance also counts w, so a caller passing a nonzero w changes the vertex
        /// count, even though w never reaches the mesh.
        /// </summary>
        public void CreateZipline( Vector4 curveStart, Vector4 curveEnd )
        {
            GenerateMeshCoordinates( curveStart, curveEnd );
        }

        private void GenerateMeshCoordinates( Vector4 curveStart, Vector4 curveEnd )
        {
            ClearMesh();

            // Example: with definition 1, points 10 apart and bend 1, floor(10 + 1.5) = 11
            // vertices.
            var vertexcount = Mathf.FloorToInt( _ziplineDefinition * Vector4.Distance( curveStart, curveEnd ) + Mathf.Abs( _bendHeight ) * _ziplineDefinition * 1.5f );
            // At least definition vertices and never fewer than two, which the step below divides by.
            vertexcount = Mathf.Max( vertexcount, Mathf.Max( ( int )_ziplineDefinition, 2 ) );

            var vertices = new Vector4[ vertexcount ];

            // Step in t so that the first sample is t=0 and the last is exactly t=1; with 11
            // vertices the step is 0.1.
            var increment = 1f / ( vertexcount - 1 );

            for( int i = 0; i < vertexcount; i++ )
            {
                float t = increment * i;

                // t runs from curveEnd to curveStart, so when called from OnEnable, vertex 0 sits
                // at point B.
                var position2D = Vector3.Lerp( curveEnd, curveStart, t );

                // The parabola 4h·t·(1−t) is zero at both ends and equals the bend height at t=0.5
                // (for example, 1 for bend 1); it is added to the straight-line height.
                var y = -4 * _bendHeight * t * t + 4 * _bendHeight * t;

                vertices[ i ] = new Vector4( position2D.x, y + Mathf.Lerp( curveEnd.y, curveStart.y, t ), position2D.z, 0f );
            }

            _ziplineGeo = GenerateMesh( vertices );

            PrepareRenderer();
        }

        /// <summary>
        /// Also clears the renderer's material reference so nothing draws while the mesh is rebuilt
        /// or absent; the material copy itself survives until ClearMaterial.
        /// </summary>
        private void ClearMesh()
        {
            GetComponent<MeshFilter>().sharedMesh = null;
            GetComponent<MeshRenderer>().sharedMaterial = null;

            if( _ziplineGeo != null )
            {
                Destroy( _ziplineGeo );
                _ziplineGeo = null;
            }
        }
        
        private Mesh GenerateMesh( Vector4[] vertices )
        {
            Mesh ziplineGeo = new Mesh();

            int vertexCount = vertices.Length;

            // Signs of the first-minus-last x and y differences. Mathf.Sign gives 1 for zero, so
            // Atan2 always yields ±π/4 or ±3π/4, and that angle is stored in each tangent's w.
            float startDir = Mathf.Sign( vertices[ 0 ].x - vertices[ vertexCount - 1 ].x );
            float angleDir = Mathf.Sign( vertices[ 0 ].y - vertices[ vertexCount - 1 ].y );

            var angle = Mathf.Atan2( angleDir, startDir );

            Vector3[] meshVertices = new Vector3[ vertexCount ];
            Vector3[] normals = new Vector3[ vertexCount ];
            Vector2[] uv1 = new Vector2[ vertexCount ];
            Vector2[] uv2 = new Vector2[ vertexCount ];
            Vector4[] tangents = new Vector4[ vertexCount ];
            Color[] colors = new Color[ vertexCount ];

            // Pairs of consecutive vertices form line segments; e.g. 4 vertices give indices
            // 0,1,1,2,2,3.
            int[] indices = new int[ vertexCount * 2 - 2 ];

            for( int i = 0; i < vertexCount * 2 - 2; i += 2 )
            {
                indices[ i ] = i / 2;
                indices[ i + 1 ] = i / 2 + 1;
            }

            float increment = 1f / vertexCount;

            Vector4 color = new Vector4( 0f, 0f, 0f, 1f );

            float uvCoord = 0f;

            Vector3 tangentDirection = vertices[ vertexCount - 1 ] - vertices[ 0 ];

            tangentDirection = Vector3.Normalize( tangentDirection );

            Vector3 normal = Vector3.Cross( new Vector3( 0, 0, -1 ), tangentDirection );

            Vector4 tangent = new Vector4( 0f, 0f, -1f, angle );

            for( int i = 0; i < vertexCount; i++ )
            {
                Vector3 vertex = vertices[ i ];
                meshVertices[ i ] = vertex;

                Vector3 nextVertex;

                if( i < vertexCount - 1 )
                {
                    nextVertex = vertices[ i + 1 ];
                }
                else
                {
                    nextVertex = vertices[ i ];
                }

                Vector3 previousVertex;
                if( i == 0 )
                {
                    uv1[ i ] = new Vector2( 0.5f, 0f );
                    previousVertex = vertices[ i ];
                }
                else
                {

                    // uv1.y grows by i/n at vertex i, so it equals i(i+1)/(2n): with 11 vertices,
                    // vertex 2 gets 3/11 ≈ 0.27 and vertex 10 gets 5. uv2.y is i/n, reaching 10/11
                    // at the last vertex, and vertex 0 keeps uv2 at (0,0).
                    uvCoord += ( 1f / vertexCount ) * i;
                    float y = uvCoord;

                    var coordInc = increment * i;

                    uv1[ i ] = new Vector2( 0.5f, y );
                    uv2[ i ] = new Vector2( 0.5f, coordInc );
                    previousVertex = vertices[ i - 1 ];
                }

                tangents[ i ] = tangent;

                // The normal is the cross product of the tangent's xyz, (0,0,-1), with the
                // direction from the previous to the next neighbour; the end vertices use a
                // one-sided difference because their missing neighbour is replaced by the vertex
                // itself.
                normal = Vector3.Cross( tangent, ( nextVertex - previousVertex ).normalized );
                normals[ i ] = normal;

                colors[ i ] = color;
            }

            ziplineGeo.vertices = meshVertices;
            ziplineGeo.normals = normals;
            ziplineGeo.tangents = tangents;
            ziplineGeo.colors = colors;
            ziplineGeo.uv = uv1;
            ziplineGeo.uv2 = uv2;
            ziplineGeo.name = "zipline Mesh";

            // With Lines topology, each consecutive index pair draws one segment.
            ziplineGeo.SetIndices( indices, MeshTopology.Lines, 0 );

            return ziplineGeo;
        }

        /// <summary>
        /// Reading ZiplineMaterial here creates the material copy on first use; shadow casting and
        /// receiving are both switched off.
        /// </summary>
        private void PrepareRenderer()
        {
            GetComponent<MeshFilter>().sharedMesh = _ziplineGeo;
            _ziplineRenderer = GetComponent<MeshRenderer>();
            _ziplineRenderer.sharedMaterial = ZiplineMaterial;
            _ziplineRenderer.receiveShadows = false;
            _ziplineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void ClearMaterial()
        {
            if( _zipLineMaterialInstance != null )
            {
                _zipLineMaterialInstance.SafeDestroy();
                _zipLineMaterialInstance = null;
            }
        }
    }
}
