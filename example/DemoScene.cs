// The host's part: one small scene built in code, as the engine would load it from a scene file and
// its assets. No job logic lives here; the scripts compute everything once frames run.
using System.Collections.Generic;
using Rentetor.MetalSlug.LevelBuilding;
using Rentetor.MetalSlug.Missions;
using Rentetor.Rendering;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.U2D;
using Values;
using static Example.SceneLoader;

namespace Example
{
    internal sealed class DemoScene
    {
        public OrthographicShadowFactory Factory;
        public OrthographicTileShadowTable TileTable;
        public OrthographicCharacterShadowTable CharacterTable;
        public OrthographicTilemapDepthMapProvider DepthMapProvider;
        public MissionSheetReference Mission;
        public OrthographicShadowReceiver Receiver;
        public OrthographicShadowCaster Caster;
        public CharacterVisibilityData Visibility;
        public ElevationFocusData Elevation;
        public FloatValue Zoom;
        public ComputeShader VisibilityShader;
        public Tile Wall;
        public Tile Floor;
        public MsTile Crate;

        public Grid Grid;
        public RoomTilemap Room;
        public TilemapRenderer TilemapRenderer;
        public OrthographicTilemapShadow TilemapShadow;
        public OrthographicMapGenerator MapGenerator;
        public Camera MainCamera;
        public OrthographicShadowProcessor ShadowProcessor;
        public CharacterDepth Character;
        public SpriteRenderer CharacterRenderer;

        public static Material Mat(string name) => new Material(Shader.Find("Rentetor/" + name)) { name = name };

        public static SOrthographicShadowVolume Volume(Vector3 position, Vector3 size) => new SOrthographicShadowVolume { Position = position, Size = size };

        /// <summary>A one-cell-wide sprite, pivot at the bottom centre, height in cells.</summary>
        public static Sprite TileSprite(int height) => Sprite.Create(new Texture2D(16, 16 * height), new Rect(0, 0, 16, 16 * height), new Vector2(0.5f, 0f), 16);

        public static T Shadow<T>(string key, bool receive, bool cast, params SOrthographicShadowVolume[] volumes) where T : ShadowConfig, new() =>
            Set(new T(), (typeof(T) == typeof(OrthographicTileShadowTable.TileShadow) ? "_tileName" : "_animation", key),
                ("_receiveShadow", receive), ("_castShadow", cast), ("_receiverVolumes", volumes), ("_casterVolumes", volumes));

        /// <summary>The whole scene: assets, a tilemap of named tiles, the map generator, the main camera and one character.</summary>
        public static DemoScene Load(bool buildDepthCacheOnRoomLoad = true)
        {
            var scene = new DemoScene();
            scene.LoadAssets(buildDepthCacheOnRoomLoad);
            scene.LoadTilemap();
            scene.LoadMapGenerator();
            scene.LoadMainCamera();
            scene.LoadCharacter();
            return scene;
        }

        public void LoadAssets(bool buildDepthCacheOnRoomLoad = true)
        {
            Wall = Set(ScriptableObject.CreateInstance<Tile>(), ("sprite", TileSprite(2)));
            Wall.name = "Wall";
            Floor = Set(ScriptableObject.CreateInstance<Tile>(), ("sprite", TileSprite(1)));
            Floor.name = "Floor";
            Crate = Set(ScriptableObject.CreateInstance<MsTile>(), ("sprite", TileSprite(1)), ("_size", new Vector3Int(1, 1, 1)));
            Crate.name = "Crate";

            var wallShadow = Shadow<OrthographicTileShadowTable.TileShadow>("Wall", true, true, Volume(Vector3.zero, new Vector3(1, 0.5f, 2)));
            TileTable = Asset<OrthographicTileShadowTable>("Tile shadows",
                ("_defaultShadow", Shadow<OrthographicTileShadowTable.TileShadow>("", true, false, Volume(Vector3.zero, new Vector3(1, 1, 0.25f)))),
                ("_tableByTileName._pairs", new List<OrthographicTileShadowTable.TileShadow> { wallShadow }));
            var soldier = Shadow<OrthographicCharacterShadowTable.CharacterAnimShadow>("Soldier", true, true, Volume(new Vector3(-0.25f, -0.25f, 0), new Vector3(0.5f, 0.5f, 1.5f)));
            CharacterTable = Asset<OrthographicCharacterShadowTable>("Character shadows",
                ("_defaultShadow", Shadow<OrthographicCharacterShadowTable.CharacterAnimShadow>("", true, false, Volume(Vector3.zero, new Vector3(0.5f, 0.5f, 1)))),
                ("_table._pairs", new List<OrthographicCharacterShadowTable.CharacterAnimShadow> { soldier }));
            DepthMapProvider = Asset<OrthographicTilemapDepthMapProvider>("Depth maps", ("_targetLayerName", "DepthMapCapture"));
            Mission = Asset<MissionSheetReference>("Mission", ("_biome", EBiome.Jungle));
            Factory = Asset<OrthographicShadowFactory>("Shadow factory",
                ("_tileShadowTable", TileTable), ("_characterShadowTable", CharacterTable), ("_tilemapDepthMapProvider", DepthMapProvider),
                ("_missionSheetReference", Mission), ("_buildDepthCacheOnRoomLoad", buildDepthCacheOnRoomLoad), ("_cameraDirection", new Vector3(30, 0, 0)),
                ("_shadowCasterMaterial", Mat("Caster")), ("_shadowMergerMaterial", Mat("Merger")), ("_shadowScaleDownMaterial", Mat("ScaleDown")),
                ("_shadowReceiverMaterial", Mat("Receiver")), ("_shadowReceiverFloorMaterial", Mat("ReceiverFloor")),
                ("_shadowReceiverSimpleMaterial", Mat("ReceiverSimple")), ("_shadowReceiverNormalWithSimpleMaterial", Mat("ReceiverNormalWithSimple")),
                ("_depthMapGenerationMaterial", Mat("DepthGeneration")), ("_depthMapGenerationFloorMaterial", Mat("DepthGenerationFloor")),
                ("_depthMapGenerationSimpleMaterial", Mat("DepthGenerationSimple")), ("_depthMapGenerationNormalWithSimpleMaterial", Mat("DepthGenerationNormalWithSimple")),
                ("_depthMapDisplayNormalMaterial", Mat("DepthDisplay")), ("_depthMapDisplayNormalWithSimpleMaterial", Mat("DepthDisplayNormalWithSimple")),
                ("_depthMapDisplaySimpleMaterial", Mat("DepthDisplaySimple")), ("_depthMapDisplayFloorMaterial", Mat("DepthDisplayFloor")),
                ("_defaultMaterial", Mat("Sprite")), ("_tilemapShadowMaterial", Mat("TilemapShadow")), ("_spriteShadowMaterial", Mat("SpriteShadow")),
                ("JungleShadowColor", new Color(0.1f, 0.2f, 0.1f, 1f)));
            Receiver = Asset<OrthographicShadowReceiver>("Receiver", ("_idRange", new Vector2Int(1, 64)));
            Caster = Asset<OrthographicShadowCaster>("Caster");
            Zoom = Asset<FloatValue>("Zoom", ("_value", 1f));
            Visibility = Asset<CharacterVisibilityData>("Visibility",
                ("_seeThrouhCellMaterial", Mat("SeeThroughCell")), ("_seeThrouhBlurMaterial", Mat("SeeThroughBlur")), ("_outlineRendererMaterial", Mat("Outline")),
                ("_seeThroughColor", Color.cyan), ("_visibilityQuerySampleCoordinates", new[] { Vector4.zero, new Vector4(0.25f, 0.25f, 0, 0) }));
            Elevation = Asset<ElevationFocusData>("Elevation", ("_shadowFactory", Factory), ("_simplifiedElevationDisplayMaterial", Mat("ElevationFocus")), ("_zoomFactor", Zoom));
            VisibilityShader = new ComputeShader { name = "Visibility" };
        }

        /// <summary>A Grid named "Graph" holding one room tilemap: two walls (the second flipped), a floor and a crate.</summary>
        public void LoadTilemap()
        {
            var gridObject = Build("Graph");
            Grid = Add<Grid>(gridObject);
            var tilemapObject = Build("Room", gridObject.transform);
            var tilemap = Add<Tilemap>(tilemapObject);
            tilemap.SetTile(new Vector3Int(0, 0, 0), Wall);
            tilemap.SetTile(new Vector3Int(1, 0, 0), Wall);
            tilemap.SetTransformMatrix(new Vector3Int(1, 0, 0), Matrix4x4.Scale(new Vector3(-1, 1, 1)));
            tilemap.SetTile(new Vector3Int(2, 0, 0), Floor);
            tilemap.SetTile(new Vector3Int(3, 0, 0), Crate);
            Room = Add<RoomTilemap>(tilemapObject);
            TilemapRenderer = Add<TilemapRenderer>(tilemapObject);
            TilemapRenderer.sharedMaterial = Factory.DefaultMaterial;
            TilemapShadow = Add<OrthographicTilemapShadow>(tilemapObject, ("_tilemap", Room), ("_renderer", TilemapRenderer), ("_factory", Factory),
                ("_receiver", Receiver), ("_caster", Caster), ("_castShadow", true), ("_receiveShadow", true));
            Activate(gridObject);
            tilemapObject.SetActive(true);
        }

        public void LoadMapGenerator()
        {
            var generatorObject = Build("Depth map generator");
            var cameraObject = Build("Depth map camera", generatorObject.transform);
            var camera = Add<Camera>(cameraObject);
            camera.orthographic = true;
            camera.enabled = false;
            MapGenerator = Add<OrthographicMapGenerator>(generatorObject, ("_tilemapProvider", DepthMapProvider), ("_camera", camera), ("_cameraTransform", cameraObject.transform));
            cameraObject.SetActive(true);
            Activate(generatorObject);
        }

        public void LoadMainCamera()
        {
            var cameraObject = Build("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.position = new Vector3(2f, 1f, -10f);
            MainCamera = Add<Camera>(cameraObject);
            MainCamera.orthographic = true;
            Add<PixelPerfectCamera>(cameraObject).assetsPPU = 16;
            Add<CameraProcessor>(cameraObject, ("_zoomFactor", Zoom));
            ShadowProcessor = Add<OrthographicShadowProcessor>(cameraObject, ("_factory", Factory), ("_shadowCaster", Caster), ("_shadowReceiver", Receiver),
                ("_characterVisibilityData", Visibility), ("_visibilityShader", VisibilityShader), ("_zoomFactor", Zoom));
            Add<CharacterVisibilityProcessor>(cameraObject, ("_characterVisibilityData", Visibility), ("_zoomFactor", Zoom));
            Add<ElevationFocusProcessor>(cameraObject, ("_elevationData", Elevation));
            Activate(cameraObject);
        }

        /// <summary>One character sprite with CharacterDepth, initialised, animated and placed the way game code does.</summary>
        public void LoadCharacter()
        {
            var characterObject = Build("Soldier");
            CharacterRenderer = Add<SpriteRenderer>(characterObject);
            CharacterRenderer.sharedMaterial = Mat("CharacterDepth");
            Character = Add<CharacterDepth>(characterObject, ("_shadowFactory", Factory), ("_shadowReceiver", Receiver), ("_shadowCaster", Caster),
                ("_defaultSpriteMaterial", Mat("Sprite")), ("_defaultShadowMaterial", Mat("SpriteShadow")), ("_rendererList", new Renderer[] { CharacterRenderer }),
                ("_interpolatePosition", true), ("_useVolume", true), ("_receiveShadow", true), ("_castShadow", true));
            Activate(characterObject);
            Character.Initialize(CharacterRenderer.sharedMaterial);
            Character.UpdateAnimation("Soldier", "Idle");
            Character.UpdatePosition(new Vector3(2.5f, 1.5f, 0f), 1f, false);
        }
    }
}
