/*
 * Builds the depth map for an `OrthographicTilemapShadow` through the `OrthographicMapGenerator`
 * last passed to `RegisterMapGenerator`. It sizes the quad of an
 * `OrthographicTilemapDepthMapRenderer` to the tilemap bounds and gives a renderer a generation
 * material with camera and position data. The generator then renders into the quad's texture on a
 * dedicated layer. Afterwards the original layer and material are restored, and the quad gets its
 * display material and display layer. With `OrthographicShadowFactory.EnableShadows` off, nothing
 * is generated.
 */
using UnityEngine;

namespace Rentetor.Rendering
{
    /// <summary>
    /// Generate depthmap and set a textureCache.
    /// </summary>
    [CreateAssetMenu(menuName = "MetalSlug/Rendering/" + nameof(OrthographicTilemapDepthMapProvider))]
    public class OrthographicTilemapDepthMapProvider : RentetorScriptableObject
    {
        /// <summary>
        /// -1 means the layer name has not been resolved yet; `LayerMask.NameToLayer` also returns
        /// -1 for an unknown name, so in that case the lookup repeats on every access.
        /// </summary>
        int _targetLayer = -1;
        /// <summary>
        /// This layer is used to capture the depth map of the tilemap.
        /// </summary>
        [SerializeField] string _targetLayerName;

        OrthographicMapGenerator _activeGenerator;
        int TargetLayer
        {
            get
            {
                if (_targetLayer == -1)
                {
                    _targetLayer = LayerMask.NameToLayer(_targetLayerName);
                }

                return _targetLayer;
            }
        }

        /// <summary>
        /// Generate depthmap and set a textureCache.
        /// </summary>
        /// <param name="orthographicTilemapShadow">Tilemaps can be set as target for the depth map.</param>
        /// <param name="depthMapRenderer">This gameObject will be used as a stencil to draw the depth map using its mesh filter.</param>
        /// <returns>A value indicating whether the depth map has been generated and set.</returns>
        public bool Generate(OrthographicTilemapShadow orthographicTilemapShadow, OrthographicTilemapDepthMapRenderer depthMapRenderer, OrthographicShadowFactory orthographicShadowFactory, float cameraDistance)
        {
            if (OrthographicShadowFactory.EnableShadows == false)
            {
                return false;
            }

            return GenerateImpl(orthographicTilemapShadow, depthMapRenderer, orthographicShadowFactory, cameraDistance);
        }

        internal void RegisterMapGenerator(OrthographicMapGenerator generator)
        {
            _activeGenerator = generator;
        }

        bool GenerateImpl(OrthographicTilemapShadow orthographicTilemapShadow,
            OrthographicTilemapDepthMapRenderer depthMapRenderer,
            OrthographicShadowFactory orthographicShadowFactory,
            float cameraDistance)
        {
            bool success = true;
            OrthographicMapGenerator mapGenerator = _activeGenerator;

            // Without a registered generator, it returns before touching the renderer or the
            // tilemap.
            if (_activeGenerator == null)
            {
                Debug.LogError("Tilemap Generator not found, depth map will not be rendered properly", orthographicTilemapShadow.gameObject);
                success = false;
                return success;
            }

            // Bounds that cannot be read only mark the result as failed; generation carries on
            // with the min and max returned.
            if (orthographicTilemapShadow.GetMinMaxBounds(out Vector2 min, out Vector2 max) == false)
            {
                success = false;
            }

            // The quad covers the bounds and is centred on them: min (2,4) and max (10,8) give
            // size (8,4) and centre (6,6).
            Vector2 quadSize = max - min;
            Vector2 position = min + (quadSize * .5f);

            // If preparation fails, the quad falls back to a 1×1 square centred at (0.5,0.5) and
            // is still rendered, as long as both texture sizes are non-zero.
            if (mapGenerator.PrepareGeneration(depthMapRenderer, position, quadSize, RenderTextureFormat.DefaultHDR
                ,     out int textureWidth, out int textureHeight) == false)
            {
                quadSize = new Vector2(1f, 1f);
                position = new Vector2(.5f, .5f);
                success = false;
            }

            // A zero texture dimension skips all rendering and leaves the depth map renderer
            // untouched.
            if (textureWidth == 0 || textureHeight == 0)
            {
                Debug.LogError("textureWidth or textureHeight equals zero, depth map will not be rendered", orthographicTilemapShadow.gameObject);
                success = false;
            }
            else
            {
                depthMapRenderer.SetMesh(mapGenerator.GetMesh());
                depthMapRenderer.SetOrthographicTilemapShadow(orthographicTilemapShadow);
                depthMapRenderer.SetPosition(position.x, position.y);
                depthMapRenderer.SetLocalScale(quadSize.x, quadSize.y);
                depthMapRenderer.SetTextureSize(textureWidth, textureHeight, orthographicTilemapShadow.gameObject);

                Material depthMapGenerationMaterial = GetDepthMapGenerationMaterial(depthMapRenderer, orthographicShadowFactory);
                Renderer renderer;
                Material floorMaterial = null;

                // For floor elevation, the tilemap's own renderer draws the depth map, and its
                // shared material is saved so it can be put back afterwards. Otherwise the quad's
                // renderer is used, and `GenerateMaterial` replaces its material at the end.
                if (orthographicTilemapShadow.FloorElevation)
                {
                    renderer = orthographicTilemapShadow.Renderer;
                    floorMaterial = renderer.sharedMaterial;
                }
                else
                {
                    renderer = depthMapRenderer.GetRenderer();
                }

                // The renderer is moved onto the target layer only for `FinalizeGeneration`, which
                // is given the same layer; the original layer is restored right after.
                int originalLayer = renderer.gameObject.layer;
                int targetLayer = TargetLayer;
                renderer.gameObject.layer = targetLayer;
                var camera = mapGenerator.GetCamera();
                renderer.material = depthMapGenerationMaterial;
                // The quantity passed is the width of the tilemap's shadow data texture;
                // `GenerateMaterial` later passes the display material the same value.
                renderer.material.SetFloat(OrthographicShadowFactory.QuantityID, orthographicTilemapShadow.ShadowData.texture.width);
                // The position and size arrays are only set when the tilemap has at least one
                // position.
                if (orthographicTilemapShadow.Positions.Count > 0)
                {
                    renderer.material.SetVectorArray(OrthographicShadowFactory.PositionsArrayID, orthographicTilemapShadow.Positions);
                    renderer.material.SetVectorArray(OrthographicShadowFactory.SizesArrayID, orthographicTilemapShadow.Sizes);
                }

                if (camera.IsNotNull())
                {
                    // x and y are the camera's half-width and half-height: an orthographic size of
                    // 5 with aspect 2 gives (10, 5, 0, 0).
                    renderer.material.SetVector(OrthographicShadowFactory.CamParameterID, new Vector4(camera.orthographicSize * camera.aspect, camera.orthographicSize, 0f, 0f));
                    renderer.material.SetMatrix(OrthographicShadowFactory.CamToWorldID, OrthographicShadowProcessor.CamToWorld(camera, orthographicShadowFactory.ShadowCameraDirection, false));
                }

                renderer.material.SetFloat(OrthographicShadowFactory.CamDistanceID, cameraDistance);

                mapGenerator.FinalizeGeneration(depthMapRenderer.GetTexture(), targetLayer);

                if (floorMaterial != null)
                {
                    renderer.sharedMaterial = floorMaterial;
                }

                renderer.gameObject.layer = originalLayer;

                depthMapRenderer.GenerateMaterial(orthographicShadowFactory);
                depthMapRenderer.UpdateLayer();

                // `Object.Destroy` takes effect at the end of the current frame, after the
                // generation above has finished.
                Object.Destroy(depthMapGenerationMaterial);
            }

            return success;
        }

        /// <summary>
        /// Maps the quad's `Type` to a generation material; `Normal`, `Floor` and any other value
        /// use the default material.
        /// </summary>
        Material GetDepthMapGenerationMaterial(OrthographicTilemapDepthMapRenderer orthographicTilemapDepthMapRenderer, OrthographicShadowFactory orthographicShadowFactory)
        {
            Material material;

            switch (orthographicTilemapDepthMapRenderer.Type)
            {
                case OrthographicTilemapDepthMapRenderer.ETilemapShadowType.NormalWithSimpleShade:
                    material = orthographicShadowFactory.GetDepthMapGenerationNormalWithSimpleMaterial();
                    break;
                case OrthographicTilemapDepthMapRenderer.ETilemapShadowType.SimpleShade:
                    material = orthographicShadowFactory.GetDepthMapGenerationSimpleMaterial();
                    break;
                default:
                    material = orthographicShadowFactory.GetDepthMapGenerationMaterial();
                    break;
            }

            return material;
        }
    }
}
