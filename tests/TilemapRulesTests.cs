/*
 * Checks the rules OrthographicTilemapShadow applies once it starts: how each tile's shadow entry
 * becomes receiver and caster volumes, how flipped cells and MsTile sizes reshape those volumes,
 * how receiver ids are handed out and freed, and how depth maps are sized and captured. It also
 * checks how the one-tilemap-a-frame queue, factory and room changes, disabling and the static
 * shadow switch affect registration. Each test builds its scene through Assets and Room, then
 * advances frames so the deferred Start work can run. It then reads back receiver volumes, caster
 * volumes, the shadow material's properties and the depth-map renderers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using Rentetor.MetalSlug.LevelBuilding;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;
using static Example.SceneLoader;
using TileShadow = Rentetor.Rendering.OrthographicTileShadowTable.TileShadow;
using EType = Rentetor.Rendering.OrthographicTilemapDepthMapRenderer.ETilemapShadowType;

namespace Rentetor.Rendering.Tests
{
    // The rules under OrthographicTilemapShadow.Start: tile table, volumes, receiver ids, depth maps, refresh and clear.
    public class TilemapRulesTests : EngineTest
    {
        // The demo assets; with the depth cache, also the map generator and a main camera (orthographic size 5).
        private static DemoScene Assets(bool buildDepthCacheOnRoomLoad = true)
        {
            var scene = new DemoScene();
            scene.LoadAssets(buildDepthCacheOnRoomLoad);
            // Without the depth cache no generator or camera is made, so tests passing false see
            // volumes registered but never a depth map.
            if (!buildDepthCacheOnRoomLoad) return scene;
            scene.LoadMapGenerator();
            // Size 5 sets the rate seen in the depth-map sizes: 360 / (2 × 5) = 36 pixels a unit,
            // so a bound 2 units tall becomes 72 pixels.
            MainCamera(5f);
            return scene;
        }

        /// <summary>
        /// Reaches the tile table's private name-to-entry dictionary so a test can add or change
        /// entries before a room starts; entries are keyed by tile name, as the "Hole", "Crate" and
        /// "Wall" keys show.
        /// </summary>
        private static Dictionary<string, TileShadow> Table(DemoScene scene) => Get<Dictionary<string, TileShadow>>(scene.TileTable, "_tableByTileName");

        private static Tile NamedTile(string name, Sprite sprite)
        {
            // The name is set after the sprite because the table looks entries up by name, so any
            // Tile object can take an entry just by being named after it.
            var tile = Set(ScriptableObject.CreateInstance<Tile>(), ("sprite", sprite));
            tile.name = name;
            return tile;
        }

        // A grid with one room tilemap, as the loader builds it (Start runs on the next frame); tiles at (x, 0), scale < 0 = flipped.
        private static OrthographicTilemapShadow Room(DemoScene scene, params (int x, TileBase tile, Vector3 scale)[] tiles)
        {
            // Each call makes its own grid and room, so several rooms can coexist and queue
            // separately, as the queue tests need.
            var grid = Build("Graph");
            Add<Grid>(grid);
            var go = Build("Room", grid.transform);
            var tilemap = Add<Tilemap>(go);
            foreach (var (x, tile, scale) in tiles)
            {
                tilemap.SetTile(new Vector3Int(x, 0, 0), tile);
                // The per-cell matrix carries the flip: a negative x or y scale mirrors that
                // cell's volumes, while the tile itself stays the same.
                tilemap.SetTransformMatrix(new Vector3Int(x, 0, 0), Matrix4x4.Scale(scale));
            }
            var room = Add<RoomTilemap>(go);
            var renderer = Add<TilemapRenderer>(go);
            renderer.sharedMaterial = scene.Factory.DefaultMaterial;
            // Casting and receiving are both on, so every test can read from both the receiver and
            // the caster; the renderer starts on the factory default material, which the shadow
            // later replaces with its own instance.
            var shadow = Add<OrthographicTilemapShadow>(go, ("_tilemap", room), ("_renderer", renderer), ("_factory", scene.Factory),
                ("_receiver", scene.Receiver), ("_caster", scene.Caster), ("_castShadow", true), ("_receiveShadow", true));
            Activate(grid);
            // The room object is switched on only after every tile, matrix and shadow field is in
            // place.
            go.SetActive(true);
            return shadow;
        }

        /// <summary>
        /// Sets up the camera that Camera.main returns, which the depth-map sizing reads its
        /// pixels-per-unit rate from.
        /// </summary>
        private static void MainCamera(float orthographicSize)
        {
            var go = Build("Main Camera");
            // The MainCamera tag is what lets Camera.main find this camera, which the sizing test
            // then resizes.
            go.tag = "MainCamera";
            go.transform.position = new Vector3(0f, 0f, -10f);
            var camera = Add<Camera>(go);
            camera.orthographic = true;
            camera.orthographicSize = orthographicSize;
            Activate(go);
        }

        private static List<SOrthographicShadowVolume> Received(DemoScene scene, OrthographicTilemapShadow shadow, out EShadowReceiverType type)
        {
            var volumes = new List<SOrthographicShadowVolume>();
            // Volumes and type are read by the tilemap's id; the final output names the
            // registering object and is dropped here.
            scene.Receiver.FillVolumes(shadow.TilemapID, volumes, out type, out _);
            return volumes;
        }

        private static List<SOrthographicShadowVolume> Cast(DemoScene scene)
        {
            var volumes = new List<SOrthographicShadowVolume>();
            // No tilemap id is passed, so the list is whatever the caster holds in total.
            scene.Caster.FillShadowCasterData(volumes);
            return volumes;
        }

        /// <summary>
        /// Unity's Vector4 equality tolerates tiny float differences; on failure both the expected
        /// and the actual pair are printed.
        /// </summary>
        private static void AssertVolume(Vector4 position, Vector4 size, SOrthographicShadowVolume v) =>
            Assert.True(position == v.Position && size == v.Size, $"expected {position} {size}, got {v.Position} {v.Size}");

        // Notes the camera distance on the target's material when the generator camera renders.
        private sealed class DistanceLog : MonoBehaviour
        {
            internal Renderer Target;
            internal float Distance;

            /// <summary>
            /// OnPreRender only fires for a GameObject with a Camera, so this must sit on the
            /// generator camera; it samples the value just before that camera draws, after Generate
            /// has set it.
            /// </summary>
            private void OnPreRender() => Distance = Target.sharedMaterial.GetFloat(OrthographicShadowFactory.CamDistanceID);
        }

        /// <summary>
        /// Reads the shadow's private renderer field; the default is the base renderer, and
        /// "_simpleDepthMapRenderer" gives the second one, which is null unless the receiver is
        /// simplified.
        /// </summary>
        private static OrthographicTilemapDepthMapRenderer DepthMap(OrthographicTilemapShadow shadow, string field = "_baseDepthMapRenderer") =>
            Get<OrthographicTilemapDepthMapRenderer>(shadow, field);

        [Fact]
        public void TheTilesEntryIsTakenElseTheDefaultShadow()
        {
            // Only volumes are read here, so the generator and camera are left out.
            var scene = Assets(false);
            // An entry that neither receives nor casts gives nothing: the default is not taken for a named tile.
            Table(scene)["Hole"] = DemoScene.Shadow<TileShadow>("Hole", false, false, DemoScene.Volume(Vector3.zero, Vector3.one));
            // The default's simplified flag is not reported (only an entry's is).
            Set(Get<TileShadow>(scene.TileTable, "_defaultShadow"), ("_simpleShadeReceiverShadow", true));
            // Three cells at x 0, 1 and 2: wall and floor take the demo table's entries, the Hole
            // tile the entry just added.
            var shadow = Room(scene, (0, scene.Wall, Vector3.one), (1, scene.Floor, Vector3.one), (2, NamedTile("Hole", DemoScene.TileSprite(1)), Vector3.one));
            // Without the depth cache one frame is enough for the deferred Start to register.
            Frames(1);

            var received = Received(scene, shadow, out var type);
            // The Hole at x 2 adds no volume, leaving the wall's and the floor's in cell order.
            Assert.Equal((2, EShadowReceiverType.normal), (received.Count, type));
            // The wall's entry volume sits at cell x 0; the floor's default volume sits at cell x
            // 1 with size (1, 1, 0.25).
            AssertVolume(Vector4.zero, new Vector4(1, 0.5f, 2), received[0]);
            AssertVolume(new Vector4(1, 0, 0), new Vector4(1, 1, 0.25f), received[1]);
            // Mask 8 goes with a normal receiver; the simplified case in the theory below gets 1.
            Assert.Equal(8f, shadow.Renderer.sharedMaterial.GetFloat(OrthographicShadowFactory.ChannelMaskID));
            // The default does not cast, so only the wall's entry registers a caster volume.
            AssertVolume(Vector4.zero, new Vector4(1, 0.5f, 2), Assert.Single(Cast(scene)));
        }

        [Fact]
        public void AnMsTileGetsOneVolumeOfItsSizeUnlessItsOverrideFlagIsSet()
        {
            var scene = Assets(false);
            // This size (2, 1, 3) is what the caster volume takes, since the caster is not
            // overridden.
            Set(scene.Crate, ("_size", new Vector3Int(2, 1, 3)));
            Table(scene)["Crate"] = Set(DemoScene.Shadow<TileShadow>("Crate", true, true, DemoScene.Volume(new Vector3(0.25f, 0.25f, 0), new Vector3(0.5f, 0.5f, 0.5f))),
                ("_overrideGameplayReceiverShadow", true));
            // At cell x 1 the receiver volume's x 0.25 becomes 1.25 and the caster volume starts
            // at x 1.
            var shadow = Room(scene, (1, scene.Crate, Vector3.one));
            Frames(1);

            // Receiver overridden: the configured volume; caster not overridden: one volume of the tile's size.
            AssertVolume(new Vector4(1.25f, 0.25f, 0), new Vector4(0.5f, 0.5f, 0.5f), Assert.Single(Received(scene, shadow, out _)));
            AssertVolume(new Vector4(1, 0, 0), new Vector4(2, 1, 3), Assert.Single(Cast(scene)));
        }

        [Fact]
        public void AFlippedCellMirrorsItsVolumesBeforeTheCellOffset()
        {
            var scene = Assets(false);
            // An off-centre volume, offset (0.25, 0, 0.5) and size (0.5, 1, 1), so every mirror
            // shows in both position and size.
            Table(scene)["Wall"] = DemoScene.Shadow<TileShadow>("Wall", true, false, DemoScene.Volume(new Vector3(0.25f, 0, 0.5f), new Vector3(0.5f, 1, 1)));
            Set(scene.Crate, ("_size", new Vector3Int(1, 2, 1)));
            // Cell 0 flips Y only, cell 1 flips both X and Y, and the crate at cell 2 flips X
            // only.
            var shadow = Room(scene, (0, scene.Wall, new Vector3(1, -1, 1)), (1, scene.Wall, new Vector3(-1, -1, 1)), (2, scene.Crate, new Vector3(-1, 1, 1)));
            Frames(1);

            // Cell 0: the offset (0.25, 0, 0.5) becomes (0, 0.25, 0.5) and the size becomes (1,
            // 0.5, 1); only then is the cell x of 0 added.
            var received = Received(scene, shadow, out _);
            // Flip Y mirrors across the diagonal (x and y swap), X and Y mirror twice; an MsTile's own volume is mirrored too.
            AssertVolume(new Vector4(0, 0.25f, 0.5f), new Vector4(1, 0.5f, 1), received[0]);
            // Cell 1: the two swaps cancel, so only its cell x of 1 moves the offset, from 0.25 to
            // 1.25.
            AssertVolume(new Vector4(1.25f, 0, 0.5f), new Vector4(0.5f, 1, 1), received[1]);
            // The crate's size (1, 2, 1) swaps to (2, 1, 1) under the X flip, and the volume sits
            // at its cell x 2.
            AssertVolume(new Vector4(2, 0, 0), new Vector4(2, 1, 1), received[2]);
        }

        [Fact]
        public void ReceiverIdsComeFromTheRangeAndAreFreedOnUnregister()
        {
            // The range 3 to 4 includes both ends, so it holds two ids, and a third live object
            // finds none.
            var receiver = Asset<OrthographicShadowReceiver>("Receiver", ("_idRange", new Vector2Int(3, 4)));
            UnityEngine.Object a = Asset<OrthographicShadowReceiver>("a"), b = Asset<OrthographicShadowReceiver>("b"), c = Asset<OrthographicShadowReceiver>("c");
            var one = new List<SOrthographicShadowVolume> { DemoScene.Volume(Vector3.zero, Vector3.one) };
            var volumes = new List<SOrthographicShadowVolume>();

            // Asked for floor and simplified together, the receiver reports floor.
            receiver.RegisterShadow(a, one, out var idA, floor: true, simplifiedShadow: true);
            receiver.FillVolumes(idA, volumes, out var type, out var found);
            Assert.Equal((3, EShadowReceiverType.floor, a, 1), (idA, type, found, volumes.Count));
            // b takes the next free id, 4.
            receiver.RegisterShadow(b, one, out var idB);
            // Registering again keeps the id and replaces the volumes and the type.
            receiver.RegisterShadow(a, new List<SOrthographicShadowVolume>(), out var again, simplifiedShadow: true);
            volumes.Clear();
            receiver.FillVolumes(idA, volumes, out type, out _);
            Assert.Equal((4, 3, EShadowReceiverType.simplified, 0), (idB, again, type, volumes.Count));

            // Unregistering frees id 3 at once, with no frame passing.
            receiver.UnRegisterShadow(a);
            Assert.False(receiver.HasId(3));
            // c reuses the freed 3, so no error is logged yet.
            receiver.RegisterShadow(c, one, out var idC);
            Assert.Empty(LogsOf(LogType.Error));
            // With b and c holding both ids, a gets 0 and exactly one error is logged.
            receiver.RegisterShadow(a, one, out var exhausted);
            Assert.Equal((3, 0), (idC, exhausted));
            Assert.StartsWith("Can't create a new ID", Assert.Single(LogsOf(LogType.Error)));
        }

        [Fact]
        public void TheDepthMapIsSizedFromTheBoundsAndTheMainCamera()
        {
            var scene = Assets();
            // Orthographic size 4.4: 360 / 8.8 = 40.9, rounded to 41 pixels a unit.
            Camera.main.orthographicSize = 4.4f;
            // At 16 pixels a unit, a 16 × 24 sprite is 1 unit wide and 1.5 tall, with its pivot at
            // the bottom centre.
            var tall = NamedTile("Tall", Sprite.Create(new Texture2D(16, 24), new Rect(0, 0, 16, 24), new Vector2(0.5f, 0f), 16));
            var shadow = Room(scene, (0, tall, Vector3.one), (1, tall, Vector3.one));
            // Moving the room 10 units right separates the world placement from the bounds the
            // material is given.
            shadow.transform.localPosition = new Vector3(10, 0, 0);
            Frames(1);

            // Sprite bounds: x 10..12, y 0.5..2 (pivot at the cell centre, 1.5 tall): 2 x 41 = 82, 1.5 x 41 = 61.5 -> 62.
            var depthMap = DepthMap(shadow);
            var texture = depthMap.GetTexture();
            // Half-float RGBA with point filtering, so depth values are never blended between
            // neighbouring pixels.
            Assert.Equal((82, 62, TextureFormat.RGBAHalf, FilterMode.Point), (texture.width, texture.height, texture.format, texture.filterMode));
            Assert.Same(texture, shadow.Renderer.sharedMaterial.GetTexture(OrthographicShadowFactory.DepthMapID));
            // The material bounds are the local min and max, x 0..2 and y 0.5..2, unaffected by
            // the move of 10.
            Assert.Equal(new Vector4(0, 0.5f, 2, 2), shadow.Renderer.sharedMaterial.GetVector(OrthographicShadowFactory.BoundsID));
            // The depth-map object is centred on the world bounds, at x 11 and y (0.5 + 2) / 2 =
            // 1.25, and scaled to their 2 × 1.5 size.
            Assert.Equal((new Vector3(11, 1.25f, 0), new Vector3(2, 1.5f, 1)), (depthMap.transform.position, depthMap.transform.localScale));
            Assert.Same(shadow.transform, depthMap.transform.parent);

            var camera = scene.MapGenerator.GetCamera();
            // Half the captured height in units, 62 / 41 × 0.5 ≈ 0.756, so the camera frames
            // exactly the texture's extent.
            Assert.Equal(62 / 41f * 0.5f, camera.orthographicSize, 5);
            Assert.Equal(new Vector3(11, 1.25f, -10), camera.transform.position);
            Assert.Equal(1 << LayerMask.NameToLayer("DepthMapCapture"), camera.cullingMask);
            Assert.Equal((82, 62), (camera.targetTexture.width, camera.targetTexture.height));
        }

        [Fact]
        public void GenerateUsesTheGivenCameraDistance()
        {
            var scene = Assets();
            scene.LoadTilemap();
            // Two frames let the loaded tilemap's queued work finish before Generate is called
            // directly.
            Frames(2);
            // A renderer outside any tilemap, so its material is touched only by this Generate
            // call.
            var renderer = new GameObject("Depth map").AddComponent<OrthographicTilemapDepthMapRenderer>();
            var log = Add<DistanceLog>(scene.MapGenerator.GetCamera().gameObject, ("Target", renderer.GetRenderer()));

            Assert.True(scene.DepthMapProvider.Generate(scene.TilemapShadow, renderer, scene.Factory, 20f));
            Assert.Equal(20f, log.Distance);
        }

        [Fact]
        public void BoundsOfZeroWidthGetATextureOfOnePixelWideAndReportFailure()
        {
            var scene = Assets();
            // Width 0 is raised to 1 pixel, while height 2 gives 2 × 36 = 72 pixels at
            // orthographic size 5; the call still returns false.
            Assert.False(scene.MapGenerator.PrepareGeneration(null, Vector2.zero, new Vector2(0, 2), RenderTextureFormat.DefaultHDR, out var width, out var height));
            Assert.Equal((1, 72), (width, height));
        }

        [Fact]
        public void WithoutACameraFinalizeStillReleasesTheTemporary()
        {
            var scene = Assets();
            // A second generator that is wired only to the scene's provider.
            var generator = Add<OrthographicMapGenerator>(Build("Generator"), ("_tilemapProvider", scene.DepthMapProvider));
            Activate(generator.gameObject);
            var temporaries = RenderTexture.temporaryCount;
            // Two rounds: a temporary kept by either Finalize would leave the count higher than
            // before.
            for (var i = 0; i < 2; i++)
            {
                Assert.True(generator.PrepareGeneration(null, Vector2.zero, new Vector2(1, 1), RenderTextureFormat.DefaultHDR, out _, out _));
                generator.FinalizeGeneration(null, 0);
            }
            Assert.Equal(temporaries, RenderTexture.temporaryCount);
        }

        [Theory]
        [InlineData(false, false, "normal", 8f, EType.Normal, "DepthDisplay", "DepthMapDisplay", null, null)]
        [InlineData(true, false, "floor", 8f, EType.Floor, "DepthDisplay", "DepthMapDisplay", null, null)]
        [InlineData(false, true, "simplified", 1f, EType.NormalWithSimpleShade, "DepthDisplayNormalWithSimple", "DepthMapDisplayNormalWithSimple", "DepthDisplaySimple", "DepthMapDisplaySimple")]
        public void TheDepthMapRenderersFollowTheReceiverType(bool floor, bool simplified, string receiverType, float channelMask, EType baseType,
            string display, string layer, string simpleDisplay, string simpleLayer)
        {
            var scene = Assets();
            // The wall's entry decides the simplified case, while the floor flag is set on the
            // shadow component itself.
            Set(Table(scene)["Wall"], ("_simpleShadeReceiverShadow", simplified));
            var shadow = Set(Room(scene, (0, scene.Wall, Vector3.one), (1, scene.Floor, Vector3.one)), ("_floorElevation", floor));
            Frames(1);

            Received(scene, shadow, out var type);
            Assert.Equal(Enum.Parse<EShadowReceiverType>(receiverType), type);
            var material = shadow.Renderer.sharedMaterial;
            // Mask 8 for normal and floor receivers, 1 for the simplified one.
            Assert.Equal(channelMask, material.GetFloat(OrthographicShadowFactory.ChannelMaskID));
            var depthMap = DepthMap(shadow);
            // For each case: the base renderer's type, its display material's name and the layer
            // it is captured on.
            Assert.Equal((baseType, display, LayerMask.NameToLayer(layer)), (depthMap.Type, depthMap.GetRenderer().sharedMaterial.name, depthMap.gameObject.layer));
            Assert.Equal(shadow.TilemapFloatId, depthMap.GetRenderer().sharedMaterial.GetFloat(OrthographicShadowFactory.IdID));
            var simple = DepthMap(shadow, "_simpleDepthMapRenderer");
            // Only the simplified case gets a second, SimpleShade renderer, with its own display
            // material and layer.
            if (simpleDisplay == null) Assert.Null(simple);
            else Assert.Equal((EType.SimpleShade, simpleDisplay, LayerMask.NameToLayer(simpleLayer)), (simple.Type, simple.GetRenderer().sharedMaterial.name, simple.gameObject.layer));
            // The floor is captured through the tilemap's own renderer, which gets back its layer and its shadow material.
            Assert.Equal(0, shadow.gameObject.layer);
            Assert.Same(Get<Material>(shadow, "_shadowMaterialInstance"), material);
            Assert.Empty(LogsOf(LogType.Exception).Concat(LogsOf(LogType.Error)));
        }

        [Fact]
        public void TheEmptyTilemapRegistersNoVolumeAndKeepsItsDepthMapHidden()
        {
            var scene = Assets();
            var temporaries = RenderTexture.temporaryCount;
            var shadow = Room(scene);
            // Two frames, so both registration and the depth-map step have had their turn.
            Frames(2);

            // The id is taken even though there are no volumes.
            Assert.True(scene.Receiver.HasId(shadow.TilemapID));
            Assert.Empty(Received(scene, shadow, out _));
            var material = shadow.Renderer.sharedMaterial;
            // Quantity 0 and a zero-width position texture.
            Assert.Equal((0, 0), (material.GetInt(OrthographicShadowFactory.QuantityID), material.GetTexture(OrthographicShadowFactory.PositionID).width));
            Assert.False(DepthMap(shadow).gameObject.activeSelf);
            Assert.Null(material.GetTexture(OrthographicShadowFactory.DepthMapID));
            // No temporary render texture is left behind.
            Assert.Equal(temporaries, RenderTexture.temporaryCount);
            Assert.Empty(LogsOf(LogType.Exception).Concat(LogsOf(LogType.Error)));
        }

        [Fact]
        public void WithoutTheDepthCacheOnLoadStartRegistersAtOnceWithoutDepthMaps()
        {
            var scene = Assets(false);
            scene.LoadTilemap();
            Frames(1);

            Assert.True(scene.Receiver.HasId(scene.TilemapShadow.TilemapID));
            // Four volumes: two walls, the floor and the crate.
            Assert.Equal(4, scene.TilemapRenderer.sharedMaterial.GetInt(OrthographicShadowFactory.QuantityID));
            Assert.Equal(2, Cast(scene).Count); // the two walls; the floor's default does not cast
            Assert.Null(DepthMap(scene.TilemapShadow));
            Assert.Null(scene.TilemapRenderer.sharedMaterial.GetTexture(OrthographicShadowFactory.DepthMapID));
            Assert.Empty(LogsOf(LogType.Exception));
        }

        [Fact]
        public void TheQueueRunsOneTilemapAFrame()
        {
            var scene = Assets();
            var first = Room(scene, (0, scene.Wall, Vector3.one));
            // Both rooms are queued on the same frame.
            var second = Room(scene, (0, scene.Floor, Vector3.one));

            Frames(1);
            var wait = OrthographicTilemapShadow.WaitForShadowProcessing();
            // After one frame, only the first room has run.
            Assert.Equal((true, false), (scene.Receiver.HasId(first.TilemapID), scene.Receiver.HasId(second.TilemapID)));
            Frames(1);
            Assert.True(scene.Receiver.HasId(second.TilemapID));
            // The wait still yields on the frame the second room registers, and ends one frame
            // later.
            Assert.True(wait.MoveNext());
            Frames(1);
            Assert.False(wait.MoveNext());
        }

        [Fact]
        public void ATilemapDisabledWhileQueuedStaysCleared()
        {
            var scene = Assets();
            Room(scene, (0, scene.Wall, Vector3.one));
            var second = Room(scene, (0, scene.Floor, Vector3.one));
            Frames(1);
            // Disabled after the first frame, before its turn in the queue comes.
            second.enabled = false;
            Frames(2);

            Assert.Single(scene.Receiver.GetIds());
            Assert.Null(DepthMap(second));
        }

        [Fact]
        public void AFactoryOrRoomChangeQueuesAnUpdate()
        {
            var scene = Assets();
            scene.LoadTilemap();
            // With the room offset at (4, 2), the crate at cell 3 reads 3 + 4 = 7 on x and 2 on y.
            scene.Room.transform.position = new Vector3(4, 2, 0);
            var material = scene.TilemapRenderer.sharedMaterial;
            // The local function reads the material variable on each call, so the reassignment
            // below redirects it.
            Vector4 Crate(int row) => Decode((Texture2D)material.GetTexture(OrthographicShadowFactory.PositionID), 3, row);
            Frames(1);
            // The material is fetched again after Start because the renderer then holds a
            // different material from the one read before the frame.
            material = scene.TilemapRenderer.sharedMaterial;
            Assert.Equal(new Vector4(7, 2, 0, 0), Crate(0));
            var data = material.GetTexture(OrthographicShadowFactory.PositionID);

            // The queue is still running, so the change waits a frame. The scale applies to cell and size, not to the offset.
            Set(scene.Factory, ("_gameplayScale", new Vector3(2, 1, 0.5f)));
            scene.Factory.CallOnValueChange();
            Assert.Equal(new Vector4(7, 2, 0, 0), Crate(0));
            Frames(1);
            // Scale (2, 1, 0.5): cell x 3 × 2 = 6, plus the unscaled 4, gives 10; the crate's size
            // (0.5, 0.5, 0.5) becomes (1, 0.5, 0.25).
            Assert.Equal((new Vector4(10, 2, 0, 0), new Vector4(1, 0.5f, 0.25f, 0)), (Crate(0), Crate(1)));

            // Elevation 2: +2 on z before the scale, the tilemap offset lowered by 2 quarter tiles.
            scene.Room.Elevation = 2;
            Frames(1);
            // z is (0 + 2) × 0.5 = 1, y is 2 − 2 × 0.25 = 1.5, and x stays at 10.
            Assert.Equal(new Vector4(10, 1.5f, 1, 0), Crate(0));
            Assert.Same(data, material.GetTexture(OrthographicShadowFactory.PositionID)); // rebuilt in place
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OnDisableUnregistersAndPutsBackTheMaterial(bool useSpecialMaterial)
        {
            var scene = Assets();
            scene.LoadTilemap();
            var special = DemoScene.Mat("Special");
            Set(scene.TilemapShadow, ("_useSpecialMaterial", useSpecialMaterial), ("_specialMaterial", special));
            Frames(2);
            var id = scene.TilemapShadow.TilemapID;
            var depthMap = DepthMap(scene.TilemapShadow);
            var instance = scene.TilemapRenderer.sharedMaterial;
            Assert.NotNull(depthMap);

            // Disabling acts within the same frame: the id is freed, the caster volumes are gone
            // and the material is put back.
            scene.TilemapShadow.enabled = false;
            Assert.False(scene.Receiver.HasId(id));
            Assert.Empty(Cast(scene));
            Assert.Same(useSpecialMaterial ? special : scene.Factory.DefaultMaterial, scene.TilemapRenderer.sharedMaterial);
            // No longer listening: a factory change does not register it again.
            scene.Factory.CallOnValueChange();
            Frames(2);
            Assert.False(scene.Receiver.HasId(id));
            // Unity reports destroyed objects as equal to null, hence == rather than Assert.Null.
            Assert.True(instance == null, "the shadow material instance is destroyed");
            Assert.True(depthMap == null, "the depth-map object is destroyed");
        }

        [Fact]
        public void EnablingAgainRegistersAndListensAgain()
        {
            var scene = Assets();
            scene.LoadTilemap();
            Frames(2);
            scene.TilemapShadow.enabled = false;
            // Disabled and enabled again within one frame.
            scene.TilemapShadow.enabled = true;
            Frames(2);
            Assert.True(scene.Receiver.HasId(scene.TilemapShadow.TilemapID));
            Assert.Equal(2, Cast(scene).Count);

            // The factory change is what runs the component again, so an empty caster list shows
            // it is listening once more.
            Set(scene.TilemapShadow, ("_castShadow", false));
            scene.Factory.CallOnValueChange();
            Frames(2);
            Assert.Empty(Cast(scene));
        }

        [Fact]
        public void WithShadowsDisabledNothingRegistersAndGenerateIsFalse()
        {
            var scene = Assets();
            // The switch is static, so it stays off for anything that runs afterwards until it is
            // set back, as this test does at the end.
            OrthographicShadowFactory.EnableShadows = false;
            scene.LoadTilemap();
            Frames(2);

            Assert.Empty(scene.Receiver.GetIds());
            Assert.Empty(Cast(scene));
            // The renderer keeps the factory's default material.
            Assert.Same(scene.Factory.DefaultMaterial, scene.TilemapRenderer.sharedMaterial);
            var renderer = new GameObject("Depth map").AddComponent<OrthographicTilemapDepthMapRenderer>();
            Assert.False(scene.DepthMapProvider.Generate(scene.TilemapShadow, renderer, scene.Factory, 10f));
            Assert.Null(renderer.GetTexture());

            // Switched on again, the next change runs the tilemap still in the queue.
            OrthographicShadowFactory.EnableShadows = true;
            scene.Factory.CallOnValueChange();
            Frames(2);
            Assert.True(scene.Receiver.HasId(scene.TilemapShadow.TilemapID));
        }
    }
}
