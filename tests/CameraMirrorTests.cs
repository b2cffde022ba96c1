using System.Collections.Generic;
using System.Linq;
using Rentetor.Tools.GUI;
using Rentetor.Tools.PropertyDriver;
using UnityEngine;
using UnityEngine.U2D;
using Xunit;
using static Example.SceneLoader;

namespace Rentetor.Rendering.Tests;

/// <summary>CameraTargetCamera mirroring a source camera.</summary>
public class CameraMirrorTests : EngineTest
{
    private static Camera Source()
    {
        var go = Build("Source");
        var cam = Add<Camera>(go);
        (cam.orthographic, cam.orthographicSize, cam.depth, cam.cullingMask, cam.pixelRect) = (true, 7f, 5f, 3, new Rect(0, 0, 960, 540));
        var pixel = Add<PixelPerfectCamera>(go);
        (pixel.assetsPPU, pixel.refResolutionX, pixel.refResolutionY, pixel.pixelSnapping) = (16, 480, 270, true);
        Activate(go);
        return cam;
    }

    [Fact]
    public void ASourceSetThroughValueIsCopiedAtOnceAndBeforeEachRender()
    {
        var source = Source();
        var mirror = Add<CameraTargetCamera>(Activate(Build("Mirror")));
        var cam = mirror.GetComponent<Camera>();

        mirror.Value = source;
        Assert.Equal((true, true, 7f, new Rect(0, 0, 960, 540)), (cam.enabled, cam.orthographic, cam.orthographicSize, cam.pixelRect));
        Assert.Equal((0f, -1), (cam.depth, cam.cullingMask));
        var pixel = mirror.GetComponent<PixelPerfectCamera>();
        Assert.Equal((16, 480, 270, true), (pixel.assetsPPU, pixel.refResolutionX, pixel.refResolutionY, pixel.pixelSnapping));

        source.orthographicSize = 9f;
        source.GetComponent<PixelPerfectCamera>().assetsPPU = 32;
        Frames(1);
        Assert.Equal((9f, 32), (cam.orthographicSize, pixel.assetsPPU));

        // A source without PixelPerfectCamera switches the mirror's off.
        mirror.Value = Add<Camera>(Activate(Build("Plain source")));
        Frames(1);
        Assert.Equal((true, false, 32), (cam.enabled, pixel.enabled, pixel.assetsPPU));

        mirror.Value = null;
        Assert.False(cam.enabled);
        Assert.Empty(LogsOf(LogType.Exception));
    }

    [Fact]
    public void AMirrorLoadedWithoutSourceIsDisabled()
    {
        var mirror = Add<CameraTargetCamera>(Build("Mirror"));
        Activate(mirror.gameObject);
        Assert.False(mirror.GetComponent<Camera>().enabled);
    }

    [Theory]
    [InlineData(true, false, false, false, "m_Enabled orthographic orthographicSize m_PixelRect")]
    [InlineData(false, true, false, false, "m_Enabled pixel:m_Enabled pixel:m_PixelRatio pixel:m_RefResolutionX pixel:m_RefResolutionY pixel:m_PixelSnapping pixel:m_AssetsPPU pixel:m_CropFrameX pixel:m_CropFrameY pixel:m_StretchFill")]
    [InlineData(false, false, true, true, "m_Enabled m_Depth m_CullingMask")]
    public void TheCopyFlagsChooseWhatIsCopiedAndListedAsDriven(bool dimensions, bool pixelPerfect, bool depth, bool cullingMask, string driven)
    {
        var mirror = Add<CameraTargetCamera>(Activate(Build("Mirror")),
            ("_copyDimensions", dimensions), ("_copyPixelPerfect", pixelPerfect), ("_copyDepth", depth), ("_copyCullingMask", cullingMask));
        var cam = mirror.GetComponent<Camera>();
        mirror.Value = Source();

        Assert.Equal((dimensions, dimensions ? 7f : 5f, dimensions ? 960 : 1920), (cam.orthographic, cam.orthographicSize, cam.pixelWidth));
        Assert.Equal((depth ? 5f : 0f, cullingMask ? 3 : -1), (cam.depth, cam.cullingMask));
        var pixel = mirror.GetComponent<PixelPerfectCamera>();
        Assert.Equal(pixelPerfect, pixel != null);

        var tracked = new HashSet<SDrivenProperty>();
        mirror.FillDrivenProperty(tracked);
        Assert.All(tracked, p => Assert.True(p.Target == cam || p.Target == pixel));
        Assert.Equal(driven.Split(' ').OrderBy(s => s), tracked.Select(p => (p.Target is Camera ? "" : "pixel:") + p.PropertyPath).OrderBy(s => s));
    }
}
