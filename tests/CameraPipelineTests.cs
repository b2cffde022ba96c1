using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;
using static Rentetor.Rendering.OrthographicShadowFactory;
using ReceiverDatas = System.Collections.Generic.Dictionary<int, Rentetor.Rendering.OrthographicShadowProcessor.SShadowReceiverData>;

namespace Rentetor.Rendering.Tests
{
    public class CameraPipelineTests : EngineTest
    {
        private static readonly int CameraMovementID = Shader.PropertyToID("_cameraMovement");

        /// <summary>The demo scene with the soldier's shadow made simplified (and its caster volume simple-shaded):
        /// the soldier registers as a receiver before the room, so it is the simplified one met first.</summary>
        private static DemoScene LoadWithSimplifiedSoldier()
        {
            var scene = new DemoScene();
            scene.LoadAssets();
            var soldier = ((IDictionary)SceneLoader.Get<object>(scene.CharacterTable, "_table"))["Soldier"];
            var casterVolume = DemoScene.Volume(new Vector3(-0.25f, -0.25f, 0), new Vector3(0.5f, 0.5f, 1.5f));
            casterVolume.SimpleShade = true;
            SceneLoader.Set(soldier, ("_simpleShadeReceiverShadow", true), ("_casterVolumes", new[] { casterVolume }));
            scene.LoadTilemap();
            scene.LoadMapGenerator();
            scene.LoadMainCamera();
            scene.LoadCharacter();
            return scene;
        }

        private static Material CasterMaterial(DemoScene scene) => SceneLoader.Get<Material>(scene.ShadowProcessor, "_casterMaterial");

        private static ReceiverDatas Receivers(DemoScene scene) => SceneLoader.Get<ReceiverDatas>(scene.ShadowProcessor, "_tilemapShadowReceiverDatas");

        private static string Step(BlitCall blit) => blit.Material == null ? "copy" : blit.Material.name.Replace(" (Factory Instance)", "") + ":" + blit.Pass;

        private static void Near(Vector4 expected, Vector4 actual) => Assert.True(expected == actual, $"expected {expected}, got {actual}");

        [Fact]
        public void MainCameraRendersTheShadowPipelineEveryFrame()
        {
            OrthographicShadowProcessor.UseOptimizedShadows = false;
            var scene = LoadWithSimplifiedSoldier();
            SceneLoader.Get<Material>(scene.Factory, "_shadowCasterMaterial").SetFloat(LightDirID, 0.25f);
            scene.MainCamera.transform.position = new Vector3(2.01f, 1.02f, -10f);
            Frames(1);
            Graphics.blits.Clear();
            Frames(1);

            // Globals: distance, half extents (size 5, 1920x1080), the camera direction (30, 0, 0) inverted with
            // the depth row negated, the position snapped to 1/16 units.
            Assert.True(Shader.IsKeywordEnabled("RECEIVER_ACTIVE"));
            Assert.Equal(10f, Shader.GetGlobalFloat(CamDistanceID));
            Near(new Vector4(5f * 1920 / 1080, 5, 0, 0), Shader.GetGlobalVector(CamParameterID));
            var camToWorld = Shader.GetGlobalMatrix(CamToWorldID);
            Near(new Vector4(1, 0, 0, 0), camToWorld.GetRow(0));
            Near(new Vector4(0, Mathf.Cos(Mathf.PI / 6), Mathf.Sin(Mathf.PI / 6), 0), camToWorld.GetRow(1));
            Near(new Vector4(0, Mathf.Sin(Mathf.PI / 6), -Mathf.Cos(Mathf.PI / 6), 0), camToWorld.GetRow(2));
            Assert.Equal(new Vector4(2, 1, -10, 0), camToWorld.GetRow(3));

            // Casters in registration order (soldier, wall, flipped wall): centres with y and z swapped, half sizes,
            // w the simple-shade flag; the light direction from _lightDir 0.25 (a quarter turn) and _lightAngle 0.
            var caster = CasterMaterial(scene);
            Assert.Equal(3, caster.GetInt(QuantityID));
            Assert.Equal(new[] { new Vector4(2, 1.75f, 1, 1), new Vector4(0.5f, 1, 0.25f, 0), new Vector4(1.25f, 1, 0.5f, 0) }, caster.GetVectorArray(PositionsArrayID));
            Assert.Equal(new[] { new Vector4(0.25f, 0.75f, 0.25f, 0), new Vector4(0.5f, 1, 0.25f, 0), new Vector4(0.25f, 1, 0.5f, 0) }, caster.GetVectorArray(SizesArrayID));
            Near(new Vector3(1, 0.1f, 0).normalized, caster.GetVector(LightDirection));

            // The passes: the room (normal) is processed before the soldier (simplified) that registered first.
            var steps = Graphics.blits.Select(Step).ToList();
            var merger = steps.IndexOf("Merger:0");
            Assert.Equal(new[] { "ScaleDown:0", "Receiver:0", "copy", "ReceiverSimple:0", "ReceiverNormalWithSimple:0", "Receiver:2",
                "Caster:3", "copy", "Caster:0", "Caster:1", "Caster:2", "Merger:0" }, steps.Take(merger + 1));
            var room = scene.TilemapShadow.TilemapID / 128f;
            var soldier = SceneLoader.Get<float>(scene.Character, "_receiverId");
            Assert.Equal(new[] { room, soldier, soldier }, Graphics.blits.Skip(1).Where(b => b.Pass == 0 && b.Material != null).Take(3).Select(b => b.Material.GetFloat(IdID)));
            // The camera's three targets are at its pixel size; the depth copy is the persistent sprite depth.
            Assert.Equal((1920, 1080), (Graphics.blits[0].Source.width, Graphics.blits[0].Source.height));
            Assert.Equal((1920, 1080), (Graphics.blits[merger].Destination.width, Graphics.blits[merger].Destination.height));
            Assert.Equal("Orthographic shadow spriteDepth", Graphics.blits[7].Destination.name);
            Assert.Empty(LogsOf(LogType.Exception));
        }

        [Theory]
        [InlineData(0.5f, 320, 180, false)]
        [InlineData(0.6f, 640, 360, false)]
        [InlineData(1.8f, 640, 360, false)]
        [InlineData(2f, 640, 360, true)]
        public void ZoomPicksTheShadowBufferAndScalesTheCameraMovement(float zoom, int width, int height, bool copyAndOffset)
        {
            var scene = DemoScene.Load();
            scene.Zoom.Value = 2.5f;
            Frames(1);
            scene.Zoom.Value = zoom;
            scene.MainCamera.transform.position += new Vector3(1, 0, 0);
            Graphics.blits.Clear();
            Frames(1);

            var scaleDown = Graphics.blits.Single(b => b.Material?.name == "ScaleDown (Factory Instance)");
            Assert.Equal((width, height), (scaleDown.Destination.width, scaleDown.Destination.height));
            var merger = Graphics.blits.Single(b => b.Material?.name == "Merger (Factory Instance)").Material;
            Assert.Equal(copyAndOffset, merger.IsKeywordEnabled("COPYANDOFFSET"));
            Assert.Equal(new Vector4(width, height, 0, 0), merger.GetVector(BufferHalfResolutionID));
            Near(new Vector4(-1f / zoom, 0, 0, 0), Shader.GetGlobalVector(CameraMovementID));
        }

        [Fact]
        public void AZoomAlreadySetWhenTheCameraIsEnabledIsUsedFromTheFirstFrame()
        {
            var scene = new DemoScene();
            scene.LoadAssets();
            scene.Zoom.Value = 2.5f;
            scene.LoadMainCamera();
            Graphics.blits.Clear();
            Frames(1);

            var merger = Graphics.blits.Single(b => b.Material?.name == "Merger (Factory Instance)").Material;
            Assert.True(merger.IsKeywordEnabled("COPYANDOFFSET"));
            // From the origin to (2, 1, -10), divided by the zoom.
            Near(new Vector4(-0.8f, -0.4f, 4, 0), Shader.GetGlobalVector(CameraMovementID));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UseOptimizedShadowsPicksTheTilemapProcessor(bool optimized)
        {
            OrthographicShadowProcessor.UseOptimizedShadows = optimized;
            var scene = DemoScene.Load();
            Frames(1);

            var receiverPasses = Graphics.blits.Count(b => b.Pass == 0 && b.Material != null && b.Material.name.StartsWith("Receiver"));
            Assert.Equal(optimized ? 0 : 2, receiverPasses);
            // The optimized processor renders the receivers' depth-map layers through its own camera instead.
            var depthCamera = SceneLoader.Get<Camera>(SceneLoader.Get<object>(scene.ShadowProcessor, "_tilemapShadowOptimizedProcessor"), "_depthMapCamera");
            Assert.Equal(optimized ? "Orthographic shadow special target" : null, depthCamera.targetTexture?.name);
            Assert.Equal(optimized ? "Orthographic shadow shadow target" : null, Shader.GetGlobalTexture(PreBakedDepthMaskTexID)?.name);
        }

        [Fact]
        public void TheBasicProcessorDrawsTheReceiversAgainAfterARestart()
        {
            OrthographicShadowProcessor.UseOptimizedShadows = false;
            var scene = DemoScene.Load();
            Frames(1);
            var cameraProcessor = scene.MainCamera.GetComponent<CameraProcessor>();
            cameraProcessor.enabled = false;
            cameraProcessor.enabled = true;
            Graphics.blits.Clear();
            Frames(1);

            Assert.Equal(2, Graphics.blits.Count(b => b.Pass == 0 && b.Material != null && b.Material.name.StartsWith("Receiver")));
        }

        [Fact]
        public void ReceiverAndCasterDataFollowTheRegistrations()
        {
            var scene = DemoScene.Load();
            Frames(1);
            var receivers = Receivers(scene);
            var soldierId = Mathf.RoundToInt(SceneLoader.Get<float>(scene.Character, "_receiverId") * 128);
            var soldierTexture = receivers[soldierId].texture;

            scene.Character.gameObject.SetActive(false);
            Frames(1);
            Assert.Equal(new[] { scene.TilemapShadow.TilemapID }, receivers.Keys);
            Assert.True(soldierTexture == null);
            var caster = CasterMaterial(scene);
            Assert.Equal(2, caster.GetInt(QuantityID));
            var positions = caster.GetVectorArray(PositionsArrayID);
            Assert.Equal(2, positions.Length);

            // With no receiver left the keyword goes off; with no caster left only the amount changes.
            scene.Room.gameObject.SetActive(false);
            Frames(2);
            Assert.Empty(receivers);
            Assert.False(Shader.IsKeywordEnabled("RECEIVER_ACTIVE"));
            Assert.Equal(0, caster.GetInt(QuantityID));
            Assert.Equal(positions, caster.GetVectorArray(PositionsArrayID));
        }

        [Fact]
        public void TemporariesAreReleasedEveryFrameAndDisablingClearsTheShadows()
        {
            var level = RenderTexture.temporaryCount;
            var scene = DemoScene.Load();
            // Between frames only the persistent sprite depth is held.
            for (var i = 0; i < 3; i++)
            {
                Frames(1);
                Assert.Equal(level + 1, RenderTexture.temporaryCount);
            }
            var caster = CasterMaterial(scene);
            var receivers = Receivers(scene);
            var textures = receivers.Values.Select(r => r.texture).ToArray();
            Assert.Equal(2, textures.Length);
            Assert.True(Shader.IsKeywordEnabled("RECEIVER_ACTIVE"));

            scene.MainCamera.GetComponent<CameraProcessor>().enabled = false;
            Assert.False(Shader.IsKeywordEnabled("RECEIVER_ACTIVE"));
            Assert.Equal(level, RenderTexture.temporaryCount);
            Assert.Empty(receivers);
            Assert.All(textures, t => Assert.True(t == null));
            Assert.True(caster == null);
            Assert.Empty(LogsOf(LogType.Exception));
        }
    }
}
