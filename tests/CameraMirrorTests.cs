using System.Collections.Generic;
using System.Linq;
using Rentetor.Tools.GUI;
using Rentetor.Tools.PropertyDriver;
using UnityEngine;
using UnityEngine.U2D;
using Xunit;
using static Example.SceneLoader;

namespace Rentetor.Rendering.Tests
{
    /// <summary>CameraTargetCamera mirroring a source camera.</summary>
    public class CameraMirrorTests : EngineTest
    {
        private static Camera Source()
        {
            var go = Build("Source");
            var cam = Add<Camera>(go);
            cam.orthographic = true;
            cam.orthographicSize = 7f;
            cam.depth = 5f;
            cam.cullingMask = 3;
            cam.pixelRect = new Rect(0, 0, 960, 540);
            var pixel = Add<PixelPerfectCamera>(go);
            pixel.assetsPPU = 16;
            pixel.refResolutionX = 480;
            pixel.refResolutionY = 270;
            pixel.pixelSnapping = true;
            pixel.cropFrameY = true;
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
            Assert.True(cam.enabled && cam.orthographic);
            Assert.Equal(7f, cam.orthographicSize);
            Assert.Equal(new Rect(0, 0, 960, 540), cam.pixelRect);
            Assert.Equal((0f, -1), (cam.depth, cam.cullingMask));
            var pixel = mirror.GetComponent<PixelPerfectCamera>();
            Assert.Equal((16, 480, 270, true, false, true), (pixel.assetsPPU, pixel.refResolutionX, pixel.refResolutionY, pixel.pixelSnapping, pixel.cropFrameX, pixel.cropFrameY));

            source.orthographicSize = 9f;
            source.GetComponent<PixelPerfectCamera>().assetsPPU = 32;
            Frames(1);
            Assert.Equal(9f, cam.orthographicSize);
            Assert.Equal(32, pixel.assetsPPU);

            mirror.Value = null;
            Assert.False(cam.enabled);
            Assert.Empty(LogsOf(LogType.Exception));
        }

        [Theory]
        [InlineData(true, false, false, false)]
        [InlineData(false, true, false, false)]
        [InlineData(false, false, true, true)]
        public void TheCopyFlagsChooseWhatIsCopiedAndListedAsDriven(bool dimensions, bool pixelPerfect, bool depth, bool cullingMask)
        {
            var source = Source();
            var mirror = Add<CameraTargetCamera>(Activate(Build("Mirror")),
                ("_copyDimensions", dimensions), ("_copyPixelPerfect", pixelPerfect), ("_copyDepth", depth), ("_copyCullingMask", cullingMask));
            var cam = mirror.GetComponent<Camera>();
            mirror.Value = source;

            Assert.Equal(dimensions, cam.orthographic);
            Assert.Equal(dimensions ? 7f : 5f, cam.orthographicSize);
            Assert.Equal(dimensions ? 960 : 1920, cam.pixelWidth);
            Assert.Equal(depth ? 5f : 0f, cam.depth);
            Assert.Equal(cullingMask ? 3 : -1, cam.cullingMask);
            var pixel = mirror.GetComponent<PixelPerfectCamera>();
            Assert.Equal(pixelPerfect, pixel != null);

            var expected = new List<SDrivenProperty> { (cam, "m_Enabled") };
            if (depth) expected.Add((cam, "m_Depth"));
            if (cullingMask) expected.Add((cam, "m_CullingMask"));
            if (dimensions) expected.AddRange(new SDrivenProperty[] { (cam, "orthographic"), (cam, "orthographicSize"), (cam, "m_PixelRect") });
            if (pixelPerfect)
                expected.AddRange(new[] { "m_Enabled", "m_PixelRatio", "m_RefResolutionX", "m_RefResolutionY", "m_PixelSnapping", "m_AssetsPPU", "m_CropFrameX", "m_CropFrameY", "m_StretchFill" }
                    .Select(path => new SDrivenProperty(pixel, path)));
            var tracked = new HashSet<SDrivenProperty>();
            mirror.FillDrivenProperty(tracked);
            Assert.True(tracked.SetEquals(expected), string.Join(", ", tracked.Select(p => p.PropertyPath)));
        }
    }
}
