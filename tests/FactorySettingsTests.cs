/*
 * Drives the orthographic shadow factory through the demo scene's assets, textured shadow casters,
 * the biome shadow colours, the debug view toggles and the shadows button, then reads back the
 * material arrays, shader keywords and static flags. Each test derives from EngineTest, so the
 * engine log is collected and the scene and the EnableShadows and UseOptimizedShadows flags are
 * put back when it ends. Textured casters register with their factory when enabled and give up
 * their slot when disabled, and the tests read the caster material the factory or the camera's
 * processor holds.
 */
using System;
using System.Linq;
using Example;
using Rentetor.MetalSlug.Missions;
using Rentetor.Tools.GUI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static Rentetor.Rendering.OrthographicShadowFactory;

namespace Rentetor.Rendering.Tests
{
    public class FactorySettingsTests : EngineTest
    {
        /// <summary>
        /// Listed in the order the Views helper reports them, so an expected array must follow this
        /// order.
        /// </summary>
        private static readonly string[] DebugViews = { "DEBUGPERFORMANCE", "DEBUGSHOWCASTERS", "DEBUGSHOWRECEIVERS" };

        /// <summary>
        /// Loads only the assets, not the main camera, so tests that use it talk to the factory and
        /// its caster material directly.
        /// </summary>
        private static OrthographicShadowFactory LoadFactory()
        {
            var scene = new DemoScene();
            scene.LoadAssets();
            return scene.Factory;
        }

        /// <summary>A textured shadow caster built and enabled as the scene loader does.</summary>
        private static OrthographicTexturedShadowCaster TexturedCaster(OrthographicShadowFactory factory, Vector3 position, Texture2D texture = null)
        {
            var go = SceneLoader.Build("Textured shadow");
            go.transform.position = position;
            // The fields are set by name before activation, so the caster already has its factory
            // and values when it enables and registers; an orientation of 45 degrees becomes 90
            // degrees, or PI / 2, in the material vector.
            var caster = SceneLoader.Add<OrthographicTexturedShadowCaster>(go, ("_factory", factory), ("_texture", texture),
                ("_shadowOrientation", 45f), ("_shadowSize", 1.5f), ("_shadowElevation", 2f));
            SceneLoader.Activate(go);
            return caster;
        }

        /// <summary>
        /// Unity's Vector4 equality operator compares within a small tolerance, so float rounding
        /// in the orientation does not fail the check.
        /// </summary>
        private static void Near(Vector4 expected, Vector4 actual) => Assert.True(expected == actual, $"expected {expected}, got {actual}");

        [Fact]
        public void TexturedShadowCasterFeedsTheCasterMaterialsUntilDisabled()
        {
            var scene = new DemoScene();
            scene.LoadAssets();
            var texture = new Texture2D(8, 8) { name = "Crate shadow" };
            var caster = TexturedCaster(scene.Factory, new Vector3(3, 2, 0), texture);
            // Placed with the scene, it registers before the camera makes its caster material.
            scene.LoadMainCamera();
            Frames(1);
            // The private caster material is read by field name, since it is the one the camera's
            // processor fills each frame.
            var material = SceneLoader.Get<Material>(scene.ShadowProcessor, "_casterMaterial");

            // x, y, the elevation, and the orientation (45 + 45 degrees) in radians.
            Near(new Vector4(3, 2, 2, Mathf.PI / 2), material.GetVectorArray(TexturedVolumePosID)[0]);
            Assert.Equal(1.5f, material.GetFloatArray(TexturedVolumeSizeID)[0]);
            Assert.Same(texture, material.GetTexture("_texturedVolumeTexture_0"));
            // One registered caster gives a quantity of 1, and with at least one caster the
            // DISABLE keyword is off.
            Assert.Equal(1, material.GetInt(TexturedShadowQuantityID));
            Assert.False(material.IsKeywordEnabled("DISABLE"));

            caster.transform.position = new Vector3(4, 2, 0);
            Frames(1);
            Near(new Vector4(4, 2, 2, Mathf.PI / 2), material.GetVectorArray(TexturedVolumePosID)[0]);

            // No frame runs before the checks, so disabling must clear the slot, the texture and
            // the quantity at once.
            caster.gameObject.SetActive(false);
            Assert.Equal(0, material.GetInt(TexturedShadowQuantityID));
            Assert.True(material.IsKeywordEnabled("DISABLE"));
            Assert.Null(material.GetTexture("_texturedVolumeTexture_0"));

            // One without a factory is disabled quietly.
            TexturedCaster(null, Vector3.zero).gameObject.SetActive(false);
            // A caster built with a null factory and then disabled must log no exception.
            Assert.Empty(LogsOf(LogType.Exception));
        }

        [Fact]
        public void TexturedShadowsStopAtFifteenWithAWarning()
        {
            var factory = LoadFactory();
            var material = factory.GetCasterMaterial();
            // Sixteen casters at x = 1 to 16; only the first fifteen are stored, so slot 14 holds
            // x = 15 and slot 15 stays zero.
            for (var i = 0; i < 16; i++) TexturedCaster(factory, new Vector3(i + 1, 0, 0));

            Assert.Equal(15, material.GetInt(TexturedShadowQuantityID));
            var positions = material.GetVectorArray(TexturedVolumePosID);
            Assert.Equal(15f, positions[14].x);
            Assert.Equal(Vector4.zero, positions[15]);
            var warnings = LogsOf(LogType.Warning).ToArray();
            Assert.NotEmpty(warnings);
            // The sixteenth caster is the one over the limit, and every warning logged must carry
            // this message.
            Assert.All(warnings, w => Assert.StartsWith("Maximum amount of textured shadow reached", w));
        }

        [Theory]
        [InlineData(EBiome.DesertTown, 0)]
        [InlineData(EBiome.DesertRuins, 1)]
        [InlineData(EBiome.Jungle, 2)]
        [InlineData(EBiome.City, 3)]
        [InlineData(EBiome.BlackMarket, 0)]
        public void ShadowColourFollowsTheMissionBiomeOnEveryListen(EBiome biome, int expected)
        {
            var scene = new DemoScene();
            scene.LoadAssets();
            var colours = new[] { new Color(0.1f, 0, 0, 1), new Color(0, 0.2f, 0, 1), new Color(0, 0, 0.3f, 1), new Color(0.4f, 0.4f, 0, 1) };
            SceneLoader.Set(scene.Factory, ("DesertTownShadowColor", colours[0]), ("DesertRuinsShadowColor", colours[1]),
                ("JungleShadowColor", colours[2]), ("CityShadowColor", colours[3]));
            // Taken before Listen so the test shows that a material handed out earlier is updated
            // too, not only new ones.
            var existing = scene.Factory.GetCasterMaterial();
            SceneLoader.Set(scene.Mission, ("_biome", biome));
            Action callback = () => { };

            // Listening applies the biome colour to the existing material and to the one the
            // factory returns now.
            scene.Factory.Listen(callback, true);
            Assert.Equal(colours[expected], existing.GetColor(ShadowColorID));
            Assert.Equal(colours[expected], scene.Factory.GetCasterMaterial().GetColor(ShadowColorID));

            // Stopping to listen reads the biome again.
            var (next, nextColour) = expected == 3 ? (EBiome.Jungle, colours[2]) : (EBiome.City, colours[3]);
            SceneLoader.Set(scene.Mission, ("_biome", next));
            scene.Factory.Listen(callback, false);
            Assert.Equal(nextColour, existing.GetColor(ShadowColorID));
        }

        [Fact]
        public void DebugViewsAreExclusiveAndTheModeTogglesFlipTheirFlags()
        {
            var factory = LoadFactory();
            // Returns the debug keywords that are globally on, in DebugViews order.
            string[] Views() => DebugViews.Where(Shader.IsKeywordEnabled).ToArray();

            // Turning one view on turns the others off; toggling the active view again leaves none
            // on.
            factory.ToggleCasterView();
            Assert.Equal(new[] { "DEBUGSHOWCASTERS" }, Views());
            factory.TogglePerformanceView();
            Assert.Equal(new[] { "DEBUGPERFORMANCE" }, Views());
            // The performance view also sets the global instruction budget to 1500.
            Assert.Equal(1500, Shader.GetGlobalInt("_debugMaxInstructions"));
            factory.ToggleReceiverView();
            Assert.Equal(new[] { "DEBUGSHOWRECEIVERS" }, Views());
            factory.ToggleReceiverView();
            Assert.Empty(Views());

            // The simple pivot view has its own keyword and is toggled on and off apart from the
            // three exclusive views.
            factory.ToggleSimpleShadeView();
            Assert.True(Shader.IsKeywordEnabled("DEBUGDISPLAYSIMPLEPIVOT"));
            factory.ToggleSimpleShadeView();
            Assert.False(Shader.IsKeywordEnabled("DEBUGDISPLAYSIMPLEPIVOT"));

            // Both toggles return the new value; optimised shadows start on, since Dispose sets
            // them back after every test, so the first call returns false.
            Assert.False(factory.ToogleShadowOptimisationMode());
            Assert.False(OrthographicShadowProcessor.UseOptimizedShadows);
            Assert.True(factory.ToogleShadowOptimisationMode());
            // The dock toggle's return value matches IsSwitchDocked read afterwards.
            Assert.False(factory.ToogleSwitchDockMode());
            Assert.False(factory.IsSwitchDocked);
        }

        [Fact]
        public void ShadowsButtonClickFlipsTheShadowsAndItsLabel()
        {
            var buttonObject = SceneLoader.Build("Shadows button");
            var button = SceneLoader.Add<LButton>(buttonObject);
            var label = SceneLoader.Add<TextMeshProUGUI>(buttonObject);
            var shadowsButton = SceneLoader.Add<EnableShadowsButton>(buttonObject, ("_button", button), ("_text", label));
            SceneLoader.Activate(buttonObject);
            // Sends a pointer click through the event system, as a real click on the button object
            // would.
            void Click() => ExecuteEvents.Execute(buttonObject, new PointerEventData(null), ExecuteEvents.pointerClickHandler);

            // EnableShadows starts true, so the first click disables shadows and the label reads
            // Disabled.
            Click();
            Assert.False(OrthographicShadowFactory.EnableShadows);
            Assert.Equal("SHADOWS: Disabled", label.text);
            Click();
            Assert.True(OrthographicShadowFactory.EnableShadows);
            Assert.Equal("SHADOWS: Enabled", label.text);

            // Destroyed, it no longer listens to the button.
            UnityEngine.Object.Destroy(shadowsButton);
            // After the component is destroyed, a click leaves the flag as it was.
            Click();
            Assert.True(OrthographicShadowFactory.EnableShadows);
        }
    }
}
