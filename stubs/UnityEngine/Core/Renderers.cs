// Stand-in for UnityEngine.Renderer, SpriteRenderer, MeshRenderer, MeshFilter, TextMesh, SortingGroup and
// TilemapRenderer (the Unity engine is not rebuilt here): material slots with the engine's instancing rule
// and property blocks; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material _material;
        private bool _ownsMaterial;
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => _material;
            set
            {
                _material = value;
                _ownsMaterial = false;
            }
        }

        /// <summary>Reading it gives this renderer its own copy of the shared material once, as the engine does.</summary>
        public Material material
        {
            get
            {
                if (!_ownsMaterial && _material != null)
                {
                    _material = new Material(_material) { name = _material.name + " (Instance)" };
                    _ownsMaterial = true;
                }
                return _material;
            }
            set
            {
                _material = value;
                _ownsMaterial = true;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) _block.Clear();
            else _block.CopyFrom(properties);
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public bool flipX { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
    }
}

namespace UnityEngine.Rendering
{
    public sealed class SortingGroup : Behaviour
    {
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.Tilemaps
{
    public sealed class TilemapRenderer : Renderer { }
}
