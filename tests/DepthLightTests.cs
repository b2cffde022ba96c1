using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static Example.SceneLoader;

namespace Rentetor.Rendering.Tests
{
    public class DepthLightTests : EngineTest
    {
        private readonly DepthLightManager _manager = Asset<DepthLightManager>("Lights");

        private DepthLight Light(DepthLightManager manager)
        {
            var go = Build("Light");
            var light = Add<DepthLight>(go, ("_depthMaterialManager", manager), ("_lightMaterial", DemoScene.Mat("Light")), ("_depth", 3f));
            Activate(go);
            return light;
        }

        private static Camera Cam(string name) => Add<Camera>(Activate(Build(name)));

        private static CommandBuffer[] Buffers(Camera cam) => cam.GetCommandBuffers(CameraEvent.BeforeImageEffects);

        [Fact]
        public void StartRegistersTheLightAndEnableLightsDrawsItIntoTheCamera()
        {
            var light = Light(_manager);
            var cam = Cam("Camera");
            var renderer = Add<DepthLightRenderer>(Activate(Build("Lights")), ("_depthLightlManager", _manager), ("_cam", cam));
            Frames(1);

            Assert.Equal(new[] { light }, _manager.GetLights());
            renderer.EnableLights();
            var buffer = Assert.Single(Buffers(cam));
            Assert.Equal("light Drawer", buffer.name);
            var draw = Assert.Single(buffer.commands);
            Assert.Equal("DrawRenderer", draw.Name);
            Assert.Same(light.GetComponent<SpriteRenderer>(), draw.Args[0]);
            var copy = (Material)draw.Args[1];
            Assert.Equal(3f, copy.GetFloat("_depth"));
            Assert.Equal(0f, SceneLoader.Get<Material>(light, "_lightMaterial").GetFloat("_depth"));

            // Disabling the light unregisters it and destroys its copy; DisableLights takes the buffer off the camera.
            light.enabled = false;
            Assert.Empty(_manager.GetLights());
            Assert.True(copy == null);
            renderer.DisableLights();
            Assert.Empty(Buffers(cam));
            Assert.Empty(LogsOf(LogType.Exception));
        }

        [Fact]
        public void EnableLightsRebuildsOnlyWhenTheCameraChanges()
        {
            Light(_manager);
            var first = Cam("First");
            var second = Cam("Second");
            var renderer = Add<DepthLightRenderer>(Activate(Build("Lights")), ("_depthLightlManager", _manager), ("_cam", first));
            Frames(1);

            renderer.EnableLights();
            var built = Assert.Single(Buffers(first));
            Light(_manager);
            Frames(1);
            renderer.EnableLights();
            Assert.Same(built, Assert.Single(Buffers(first)));
            Assert.Single(built.commands);

            Set(renderer, ("_cam", second));
            renderer.EnableLights();
            Assert.Empty(Buffers(first));
            Assert.Equal(2, Assert.Single(Buffers(second)).commands.Count);

            // Disabling the component removes the buffer from the camera it was added to.
            renderer.enabled = false;
            Assert.Equal(0, first.commandBufferCount + second.commandBufferCount);
        }

        [Fact]
        public void AMissingManagerLogsAnErrorAndDisablesTheLight()
        {
            var light = Light(null);
            Frames(1);

            Assert.Contains("Manager is missing (Light)", LogsOf(LogType.Error));
            Assert.False(light.enabled);
        }
    }
}
