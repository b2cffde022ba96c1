/*
 * Serves as both the quad that draws a tilemap's depth map and the object that displays the
 * result. `Awake` adds a `MeshRenderer`, `MeshFilter` and `SortingGroup`. The provider then sets
 * the mesh, parent, position, scale and texture size, and renders into `GetTexture`. It finishes
 * by calling `GenerateMaterial` and `UpdateLayer`, which switch the quad to display mode. The
 * texture and material created here are destroyed in `OnDestroy`.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Rentetor.Rendering
{
    public class OrthographicTilemapDepthMapRenderer : MonoBehaviour
    {
        /// <summary>
        /// `Floor` has no case of its own in the material and layer switches, so it gets the normal
        /// display material and the "DepthMapDisplay" layer.
        /// </summary>
        public enum ETilemapShadowType { Normal, NormalWithSimpleShade, SimpleShade, Floor }
        OrthographicTilemapShadow _orthographicTilemapShadow;
        Transform _transform;
        Renderer _renderer;
        MeshFilter _meshFilter;
        SortingGroup _sortingGroup;
        Texture2D _texture;
        Material _material;

        void Awake()
        {
            _transform = transform;
            _renderer = gameObject.AddComponent<MeshRenderer>();
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _meshFilter = gameObject.AddComponent<MeshFilter>();
            _sortingGroup = gameObject.AddComponent<SortingGroup>();
        }

        void OnDestroy()
        {
            DestroyMaterial();
            DestroyTexture();
        }

        public Renderer GetRenderer()
            => _renderer;

        public Texture2D GetTexture()
            => _texture;

        public ETilemapShadowType Type { get; set; }

        public void SetMesh(Mesh mesh)
        {
            _meshFilter.sharedMesh = mesh;
        }

        /// <summary>
        /// Parents the quad to the tilemap and copies its renderer's sorting layer and order, so
        /// the quad draws at the same place in sorting.
        /// </summary>
        public void SetOrthographicTilemapShadow(OrthographicTilemapShadow orthographicTilemapShadow)
        {
            _orthographicTilemapShadow = orthographicTilemapShadow;
            _transform.SetParent(_orthographicTilemapShadow.transform);

            var renderer = _orthographicTilemapShadow.Renderer;
            SetSortingGroupData(renderer.sortingLayerID, renderer.sortingOrder);
        }

        /// <summary>
        /// Destroys the previous copy before making a new one from the factory material, so this
        /// quad's texture, data and id live on its own material instance.
        /// </summary>
        public void GenerateMaterial(OrthographicShadowFactory orthographicShadowFactory)
        {
            DestroyMaterial();
            var mat = GetMaterialToUse(orthographicShadowFactory);
            _material = new Material(mat);
            _material.mainTexture = _texture;
            _material.SetTexture(OrthographicShadowFactory.PositionID, _orthographicTilemapShadow.ShadowData.texture);
            _material.SetFloat(OrthographicShadowFactory.QuantityID, _orthographicTilemapShadow.ShadowData.texture.width);
            _renderer.material = _material;
        }

        Material GetMaterialToUse(OrthographicShadowFactory orthographicShadowFactory)
        {
            Material material;

            switch (Type)
            {
                case ETilemapShadowType.NormalWithSimpleShade:
                    material = orthographicShadowFactory.GetDepthMapDisplayNormalWithSimpleMaterial();
                    break;
                case ETilemapShadowType.SimpleShade:
                    material = orthographicShadowFactory.GetDepthMapDisplaySimpleMaterial();
                    break;
                default:
                    material = orthographicShadowFactory.GetDepthMapDisplayNormalMaterial();
                    break;
            }

            return material;
        }

        public void UpdateLayer()
        {
            var layer = GetLayer();
            gameObject.layer = LayerMask.NameToLayer(layer);
        }

        string GetLayer()
        {
            string layer;

            switch (Type)
            {
                case ETilemapShadowType.NormalWithSimpleShade:
                    layer = "DepthMapDisplayNormalWithSimple";
                    break;
                case ETilemapShadowType.SimpleShade:
                    layer = "DepthMapDisplaySimple";
                    break;
                default:
                    layer = "DepthMapDisplay";
                    break;
            }

            return layer;
        }

        public void SetPosition(float x, float y)
        {
            _transform.position = new Vector3(x, y, 0f);
        }

        public void SetLocalScale(float x, float y)
        {
            _transform.localScale = new Vector3(x, y, 1f);
        }

        /// <summary>
        /// The first call creates an RGBAHalf, point-filtered texture without mipmaps. Later calls
        /// with a different size reinitialize it in place instead of creating a new one, and a
        /// matching size leaves it as it is.
        /// </summary>
        public void SetTextureSize(int textureWidth, int textureHeight, GameObject go)
        {
            if (_texture == null)
            {
                OrthographicShadowFactory.Log($"new Texture2D width: {textureWidth} height: {textureHeight}", this);
                _texture = new Texture2D(textureWidth, textureHeight, TextureFormat.RGBAHalf, false);
                _texture.anisoLevel = 0;
                _texture.filterMode = FilterMode.Point;
                _texture.name = "depth Cache  " + go.name;
            }
            else if (textureWidth != _texture.width || textureHeight != _texture.height)
            {
                _texture.Reinitialize(textureWidth, textureHeight);
                _texture.Apply();
            }
        }

        /// <summary>
        /// Does nothing until `GenerateMaterial` has created `_material`.
        /// </summary>
        public void SetId(float id)
        {
            _material?.SetFloat(OrthographicShadowFactory.IdID, id);
        }

        /// <summary>
        /// Unity's bool conversion is false for both null and destroyed objects, so calling this
        /// twice is harmless.
        /// </summary>
        void DestroyMaterial()
        {
            if (_material)
            {
                Destroy(_material);
                _material = null;
            }
        }

        void DestroyTexture()
        {
            if (_texture)
            {
                Destroy(_texture);
                _texture = null;
            }
        }

        void SetSortingGroupData(int sortingLayerID, int sortingOrder)
        {
            _sortingGroup.sortingLayerID = sortingLayerID;
            _sortingGroup.sortingOrder = sortingOrder;
        }
    }
}
