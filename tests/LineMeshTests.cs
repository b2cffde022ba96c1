using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static Example.SceneLoader;

namespace Rentetor.Rendering.Tests
{
    /// <summary>The arrow and zipline line meshes.</summary>
    public class LineMeshTests : EngineTest
    {
        private static LongDistanceArrowDrawer Arrow(bool parabola, float definition, float jump = 1f) =>
            Add<LongDistanceArrowDrawer>(Activate(Build("Arrow")), ("_arrowMaterial", DemoScene.Mat("Arrow")), ("_arrowToCameraMaterial", DemoScene.Mat("ArrowToCamera")),
                ("_parabola", parabola), ("_arrowDefinition", definition), ("_jumpHeight", jump));

        private static Camera Cam(string name) => Add<Camera>(Activate(Build(name)));

        private static Mesh MeshOf(Component c) => c.GetComponent<MeshFilter>().sharedMesh;

        private static CommandBuffer[] Buffers(Camera cam) => cam.GetCommandBuffers(CameraEvent.AfterImageEffects);

        [Fact]
        public void DisplayArrowBuildsTheStraightLineMeshAndDrawsItThroughTheCamera()
        {
            var arrow = Arrow(false, 2f);
            var cam = Cam("Camera");
            arrow.DisplayArrow(Vector4.zero, new Vector4(2, 0, 0, 0), cam);

            // max(floor(2 x 2), 2) = 4 segments: drop at the end, 3 raised points, drop at the start.
            var mesh = MeshOf(arrow);
            Assert.Equal(new[] { new Vector3(2, 0, 0), new Vector3(2, 0.5f, 0), new Vector3(1.5f, 1, 0), new Vector3(1, 1, 0), new Vector3(0.5f, 1, 0), new Vector3(0, 0.5f, 0), Vector3.zero }, mesh.vertices);
            Assert.Equal(MeshTopology.Lines, mesh.GetTopology(0));
            Assert.Equal(new[] { 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6 }, mesh.GetIndices(0));
            Assert.Equal(new[] { Color.white }.Concat(Enumerable.Repeat(new Color(0, 0, 0, 1), 6)), mesh.colors);
            var right = new Vector3(1, 0, 0);
            Assert.Equal(new[] { right, right, Vector3.up, Vector3.up, Vector3.up, -right, -right }, mesh.normals);
            Assert.All(mesh.tangents, t => Assert.Equal(new Vector4(0, 0, -1, Mathf.PI / 4), t));
            Assert.Equal(new[] { 0f, 1, 3, 6, 10, 15, 21 }, mesh.uv.Select(uv => Mathf.Round(uv.y * 7f)));
            Assert.Equal(new[] { 0f, 1, 2, 3, 4, 5, 6 }, mesh.uv2.Select(uv => Mathf.Round(uv.y * 7f)));

            var renderer = arrow.GetComponent<MeshRenderer>();
            Assert.False(renderer.enabled);
            Assert.Same(arrow.ArrowMaterial, renderer.sharedMaterial);
            Assert.NotSame(SceneLoader.Get<Material>(arrow, "_arrowMaterial"), renderer.sharedMaterial);
            var buffer = Assert.Single(Buffers(cam));
            Assert.Equal("Arrow Drawer", buffer.name);
            Assert.Equal(new[] { "GetTemporaryRT", "SetRenderTarget", "ClearRenderTarget", "DrawRenderer", "SetRenderTarget", "Blit", "ReleaseTemporaryRT" }, buffer.commands.Select(c => c.Name));
            Assert.Equal(new object[] { Shader.PropertyToID("arrowRT"), 640, 360, 16, FilterMode.Point, RenderTextureFormat.Default }, buffer.commands[0].Args);
            Assert.Equal(new object[] { renderer, renderer.sharedMaterial }, buffer.commands[3].Args);
            Assert.Same(arrow.ArrowToCameraMaterial, buffer.commands[5].Args[2]);

            var material = renderer.sharedMaterial;
            arrow.DisableArrow();
            Assert.Empty(Buffers(cam));
            Assert.Null(MeshOf(arrow));
            Assert.True(mesh == null && material == null);
            Assert.Null(renderer.sharedMaterial);
        }

        [Theory]
        [InlineData(false, 2f, 5f, 1f, 13)] // floor(2 x 5) = 10 segments, + 3
        [InlineData(false, 1f, 1f, 1f, 5)]  // floor(1) = 1, raised to the 2-segment minimum
        [InlineData(true, 1f, 10f, 1f, 9)]  // 3 + floor(10 x 0.5 x 1) = 8, + 1
        [InlineData(true, 1f, 10f, 3f, 14)] // a higher jump scales the parabola's count: 3 + floor(10 x 0.5 x 2) = 13, + 1
        public void StraightAndParabolaArrowsCountTheirPoints(bool parabola, float definition, float distance, float jump, int points)
        {
            var arrow = Arrow(parabola, definition, jump);
            var end = new Vector4(distance, 0, 0, 0);
            arrow.DisplayArrow(Vector4.zero, end, Cam("Camera"));

            var vertices = MeshOf(arrow).vertices;
            Assert.Equal(points, vertices.Length);
            Assert.Equal(points * 2 - 1, MeshOf(arrow).GetIndices(0).Length);
            Assert.True(vertices[0] == (Vector3)end && vertices[points - 1] == Vector3.zero);
        }

        [Fact]
        public void TheArrowBufferMovesOnACameraSwitchAndANullCameraIsAnError()
        {
            var arrow = Arrow(false, 1f);
            var first = Cam("First");
            var second = Cam("Second");

            arrow.DisplayArrow(Vector4.zero, new Vector4(3, 0, 0, 0), null);
            Assert.Equal(new[] { "No camera to display arrow (Arrow)" }, LogsOf(LogType.Error));
            Assert.Null(MeshOf(arrow));

            arrow.DisplayArrow(Vector4.zero, new Vector4(3, 0, 0, 0), first);
            var built = Assert.Single(Buffers(first));
            arrow.DisplayArrow(Vector4.zero, new Vector4(4, 0, 0, 0), first);
            Assert.Same(built, Assert.Single(Buffers(first)));
            Assert.Equal(7, MeshOf(arrow).vertexCount);

            arrow.DisplayArrow(Vector4.zero, new Vector4(4, 0, 0, 0), second);
            Assert.Empty(Buffers(first));
            Assert.Single(Buffers(second));

            // A null camera leaves the arrow where it was.
            arrow.DisplayArrow(Vector4.zero, new Vector4(4, 0, 0, 0), null);
            Assert.Single(Buffers(second));
            arrow.enabled = false;
            Assert.Equal(0, second.commandBufferCount);
        }

        private static ZiplineDrawer Zipline(bool enable, float definition, float bend, Vector3 a, Vector3 b)
        {
            var go = Build("Zipline");
            var pointA = Activate(Build("A")).transform;
            var pointB = Activate(Build("B")).transform;
            pointA.position = a;
            pointB.position = b;
            var zipline = Add<ZiplineDrawer>(go, ("_ziplineMaterial", DemoScene.Mat("Zipline")), ("_ziplineDefinition", definition), ("_bendHeight", bend),
                ("_enableZipline", enable), ("_pointA", pointA), ("_pointB", pointB));
            Activate(go);
            return zipline;
        }

        [Fact]
        public void EnabledWithBothPointsTheZiplineBuildsItsBentLine()
        {
            var zipline = Zipline(true, 1f, 1f, Vector3.zero, new Vector3(10, 0, 0));

            // floor(1 x 10 + 1 x 1 x 1.5) = 11 vertices from point B to point A, bent up by 1 at the middle.
            var mesh = MeshOf(zipline);
            var vertices = mesh.vertices;
            Assert.Equal(11, vertices.Length);
            Assert.Equal(new Vector3(10, 0, 0), vertices[0]);
            Assert.Equal(new Vector3(5, 1, 0), vertices[5]);
            Assert.Equal(Vector3.zero, vertices[10]);
            Assert.Equal(MeshTopology.Lines, mesh.GetTopology(0));
            Assert.Equal(Enumerable.Range(0, 21).Select(i => (i + 1) / 2), mesh.GetIndices(0));
            Assert.All(mesh.colors, c => Assert.Equal(new Color(0, 0, 0, 1), c));
            var renderer = zipline.GetComponent<MeshRenderer>();
            Assert.Same(zipline.ZiplineMaterial, renderer.sharedMaterial);
            Assert.Equal(ShadowCastingMode.Off, renderer.shadowCastingMode);

            var material = renderer.sharedMaterial;
            zipline.gameObject.SetActive(false);
            Assert.Null(MeshOf(zipline));
            Assert.True(mesh == null && material == null);
        }

        [Theory]
        [InlineData(2f, 3f, -1f, 9)] // floor(2 x 3 + |-1| x 2 x 1.5): a sag counts by its size
        [InlineData(3f, 0.2f, 0f, 3)] // floor(0.6) = 0, raised to the definition
        public void CreateZiplineCountsVerticesFromDefinitionDistanceAndBend(float definition, float distance, float bend, int count)
        {
            var zipline = Zipline(false, definition, bend, Vector3.zero, Vector3.zero);
            Assert.Null(MeshOf(zipline));

            zipline.CreateZipline(Vector4.zero, new Vector4(distance, 0, 0, 0));
            Assert.Equal(count, MeshOf(zipline).vertexCount);
            zipline.DisableZipline();
            Assert.Null(MeshOf(zipline));
            Assert.Null(zipline.GetComponent<MeshRenderer>().sharedMaterial);
        }
    }
}
