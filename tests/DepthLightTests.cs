/*
 * Tests cover the DepthLight, DepthLightManager and DepthLightRenderer chain. A light registers
 * with its manager on its first frame, and EnableLights turns the registered lights into a "light
 * Drawer" command buffer on the renderer's camera. Each draw uses the light's own material copy,
 * which carries _depth while the shared material keeps 0.
 */
using Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static Example.SceneLoader;

namespace Rentetor.Rendering.Tests;

public class DepthLightTests : EngineTest
{
    private readonly DepthLightManager _manager = Asset<DepthLightManager>("Lights");

    private static DepthLight Light(DepthLightManager manager)
    {
        // Every light gets depth 3 and the same shared light material, so a copy's _depth can be
        // told apart from the shared one.
        var light = Add<DepthLight>(Build("Light"), ("_depthMaterialManager", manager), ("_lightMaterial", DemoScene.Mat("Light")), ("_depth", 3f));
        Activate(light.gameObject);
        return light;
    }

    private static Camera Cam() => Add<Camera>(Activate(Build("Camera")));

    private DepthLightRenderer Renderer(Camera cam) =>
        Add<DepthLightRenderer>(Activate(Build("Renderer")), ("_depthLightlManager", _manager), ("_cam", cam));

    private static CommandBuffer[] Buffers(Camera cam) => cam.GetCommandBuffers(CameraEvent.BeforeImageEffects);

    [Fact]
    public void StartRegistersTheLightAndEnableLightsDrawsItIntoTheCamera()
    {
        var light = Light(_manager);
        var cam = Cam();
        var renderer = Renderer(cam);
        // The light's Start runs in this frame and registers it.
        Frames(1);

        Assert.Equal(new[] { light }, _manager.GetLights());
        renderer.EnableLights();
        var buffer = Assert.Single(Buffers(cam));
        Assert.Equal("light Drawer", buffer.name);
        var draw = Assert.Single(buffer.commands);
        Assert.Equal(("DrawRenderer", light.GetComponent<SpriteRenderer>()), (draw.Name, draw.Args[0]));
        var copy = (Material)draw.Args[1];
        // The copy holds depth 3, while the shared material still reads 0.
        Assert.Equal((3f, 0f), (copy.GetFloat("_depth"), SceneLoader.Get<Material>(light, "_lightMaterial").GetFloat("_depth")));

        // Disabling the light unregisters it and destroys its copy; DisableLights takes the buffer off the camera.
        light.enabled = false;
        Assert.Empty(_manager.GetLights());
        Assert.True(copy == null);
        renderer.DisableLights();
        Assert.Empty(Buffers(cam));

        // Enabling it again registers it again with a fresh copy.
        light.enabled = true;
        Assert.Equal(new[] { light }, _manager.GetLights());
        Assert.Equal(3f, light.GetMaterial.GetFloat("_depth"));
        Assert.Empty(LogsOf(LogType.Exception));
    }

    [Fact]
    public void EnableLightsRebuildsOnlyWhenTheCameraChanges()
    {
        Light(_manager);
        Camera first = Cam(), second = Cam();
        var renderer = Renderer(first);
        Frames(1);
        renderer.EnableLights();
        var built = Assert.Single(Buffers(first));

        // A second light registered after the build does not rebuild the buffer while the camera
        // is the same.
        Light(_manager);
        Frames(1);
        renderer.EnableLights();
        Assert.Same(built, Assert.Single(Buffers(first)));
        Assert.Single(built.commands);

        // Changing the camera moves the buffer to the new one and rebuilds it with both lights.
        Set(renderer, ("_cam", second));
        renderer.EnableLights();
        Assert.Empty(Buffers(first));
        Assert.Equal(2, Assert.Single(Buffers(second)).commands.Count);
        renderer.enabled = false;
        Assert.Equal(0, second.commandBufferCount);
    }

    [Fact]
    public void AMissingManagerLogsAnErrorAndDisablesTheLight()
    {
        // A null manager makes the light log an error and switch itself off on its first frame.
        var light = Light(null);
        Frames(1);
        Assert.Contains("Manager is missing (Light)", LogsOf(LogType.Error));
        Assert.False(light.enabled);
    }
}
