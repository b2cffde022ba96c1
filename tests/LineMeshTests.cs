/*
 * Checks LongDistanceArrowDrawer and ZiplineDrawer, which build line-topology meshes from a start
 * point to an end point. Components get their fields by name through SceneLoader, so the values
 * are in place when they first run. The arrow mesh is drawn through a camera command buffer rather
 * than its own renderer, and the tests check the vertex counts worked out from definition and
 * distance, the vertex order from end to start, the buffer's commands, and that disabling destroys
 * the mesh, the material and the buffer.
 */
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static Example.SceneLoader;

namespace Rentetor.Rendering.Tests;

public class LineMeshTests : EngineTest
{
    /// <summary>
    /// Builds an arrow with named Arrow and ToCamera materials, a parabola switch and the
    /// definition that sets how many segments the line gets.
    /// </summary>
    private static LongDistanceArrowDrawer Arrow(bool parabola, float definition) => Add<LongDistanceArrowDrawer>(Activate(Build("Arrow")),
        ("_arrowMaterial", DemoScene.Mat("Arrow")), ("_arrowToCameraMaterial", DemoScene.Mat("ToCamera")), ("_parabola", parabola), ("_arrowDefinition", definition));

    private static Camera Cam() => Add<Camera>(Activate(Build("Camera")));

    private static Mesh MeshOf(Component c) => c.GetComponent<MeshFilter>().sharedMesh;

    /// <summary>
    /// The arrow drawer puts its buffer on this camera event, so an empty result means no buffer is
    /// attached.
    /// </summary>
    private static CommandBuffer[] Buffers(Camera cam) => cam.GetCommandBuffers(CameraEvent.AfterImageEffects);

    [Fact]
    public void DisplayArrowBuildsTheStraightLineMeshAndDrawsItThroughTheCamera()
    {
        var arrow = Arrow(false, 2f);
        var cam = Cam();
        arrow.DisplayArrow(Vector4.zero, new Vector4(2, 0, 0, 0), cam);

        // max(floor(2 x 2), 2) = 4 segments: a drop at the end, 3 raised points, a drop at the start.
        var mesh = MeshOf(arrow);
        // Vertices run from the end point back to the start; the middle points are raised by 1 and
        // each drop point sits halfway, at 0.5.
        Assert.Equal(new Vector3[] { new(2, 0, 0), new(2, 0.5f, 0), new(1.5f, 1, 0), new(1, 1, 0), new(0.5f, 1, 0), new(0, 0.5f, 0), new(0, 0, 0) }, mesh.vertices);
        Assert.Equal(MeshTopology.Lines, mesh.GetTopology(0));
        // Each consecutive pair of vertices forms one line, so n vertices give 2(n - 1) indices.
        Assert.Equal(new[] { 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6 }, mesh.GetIndices(0));
        // Only the first vertex, at the end point, is white; every other vertex is opaque black.
        Assert.Equal(new[] { Color.white }.Concat(Enumerable.Repeat(new Color(0, 0, 0, 1), 6)), mesh.colors);
        Vector3 r = new Vector3(1, 0, 0), up = Vector3.up;
        Assert.Equal(new[] { r, r, up, up, up, -r, -r }, mesh.normals);
        Assert.All(mesh.tangents, t => Assert.Equal(new Vector4(0, 0, -1, Mathf.PI / 4), t));
        // Scaled by 7 and rounded, the uv.y values are the triangular numbers 0, 1, 3, 6, 10, 15
        // and 21, so the steps grow along the line.
        Assert.Equal(new[] { 0f, 1, 3, 6, 10, 15, 21 }, mesh.uv.Select(uv => Mathf.Round(uv.y * 7f)));

        var renderer = arrow.GetComponent<MeshRenderer>();
        // The mesh renderer stays off because the mesh is drawn only through the command buffer.
        Assert.False(renderer.enabled);
        var buffer = Assert.Single(Buffers(cam));
        Assert.Equal("Arrow Drawer", buffer.name);
        // The buffer draws into a cleared temporary target, then blits it back and releases the
        // temporary.
        Assert.Equal(new[] { "GetTemporaryRT", "SetRenderTarget", "ClearRenderTarget", "DrawRenderer", "SetRenderTarget", "Blit", "ReleaseTemporaryRT" }, buffer.commands.Select(c => c.Name));
        Assert.Equal(new object[] { renderer, arrow.ArrowMaterial }, buffer.commands[3].Args);

        var material = renderer.sharedMaterial;
        arrow.DisableArrow();
        Assert.Empty(Buffers(cam));
        // Unity's == null is true for destroyed objects, so this shows DisableArrow destroyed the
        // mesh and the material and removed the buffer.
        Assert.True(MeshOf(arrow) == null && mesh == null && material == null && renderer.sharedMaterial == null);
    }

    [Fact]
    public void TheEnabledDebugArrowFollowsItsPointsThroughTheDebugCamera()
    {
        var cam = Cam();
        Transform pointA = Activate(Build("A")).transform, pointB = Activate(Build("B")).transform;
        pointB.position = new Vector3(3, 0, 0);
        // With the debug arrow on, each frame rebuilds the mesh from pointA to pointB and draws it
        // through the debug camera.
        var arrow = Set(Arrow(false, 1f), ("_enableDebugArrow", true), ("_debugCam", cam), ("_pointA", pointA), ("_pointB", pointB));
        Frames(1);
        Assert.True(MeshOf(arrow).vertices[0] == pointB.position && MeshOf(arrow).vertices[^1] == Vector3.zero);
        Assert.Single(Buffers(cam));

        pointA.position = new Vector3(0, 2, 0);
        Frames(1);
        // Moving point A changes the last vertex on the next frame, so the points are read again
        // every frame.
        Assert.Equal(pointA.position, MeshOf(arrow).vertices[^1]);
    }

    [Theory]
    [InlineData(false, 1f, 1f, 5)]  // floor(1) = 1, raised to the 2-segment minimum
    [InlineData(true, 1f, 10f, 9)]  // 3 + floor(10 x 0.5 x (0.5 + 1 x 0.5)) = 8, + 1
    public void StraightAndParabolaArrowsCountTheirPoints(bool parabola, float definition, float distance, int points)
    {
        var arrow = Arrow(parabola, definition);
        var end = new Vector4(distance, 0, 0, 0);
        arrow.DisplayArrow(Vector4.zero, end, Cam());

        var vertices = MeshOf(arrow).vertices;
        // Checks the vertex count and the index count together, with indices at twice the points
        // less two.
        Assert.Equal((points, points * 2 - 2), (vertices.Length, MeshOf(arrow).GetIndices(0).Length));
        Assert.True(vertices[0] == (Vector3)end && vertices[points - 1] == Vector3.zero);
    }

    [Fact]
    public void TheArrowBufferMovesOnACameraSwitchAndANullCameraIsAnError()
    {
        var arrow = Arrow(false, 1f);
        Camera first = Cam(), second = Cam();
        // A null camera logs one error naming the object and builds no mesh.
        arrow.DisplayArrow(Vector4.zero, new Vector4(3, 0, 0, 0), null);
        Assert.Equal(new[] { "No camera to display arrow (Arrow)" }, LogsOf(LogType.Error));
        Assert.Null(MeshOf(arrow));

        arrow.DisplayArrow(Vector4.zero, new Vector4(3, 0, 0, 0), first);
        var built = Assert.Single(Buffers(first));
        // The same camera keeps its one buffer while the mesh is rebuilt: a distance of 4 gives 4
        // segments and 7 vertices, as in the first test.
        arrow.DisplayArrow(Vector4.zero, new Vector4(4, 0, 0, 0), first);
        Assert.Same(built, Assert.Single(Buffers(first)));
        Assert.Equal(7, MeshOf(arrow).vertexCount);
        // Passing another camera moves the buffer off the first one.
        arrow.DisplayArrow(Vector4.zero, new Vector4(4, 0, 0, 0), second);
        Assert.Empty(Buffers(first));
        Assert.Single(Buffers(second));
    }

    private static ZiplineDrawer Zipline(bool enable, float definition, float bend, float distance)
    {
        var go = Build("Zipline");
        var pointB = Activate(Build("B")).transform;
        // Point A sits at the origin and point B lies at the given distance along x, so the line
        // runs along the x axis.
        pointB.position = new Vector3(distance, 0, 0);
        var zipline = Add<ZiplineDrawer>(go, ("_ziplineMaterial", DemoScene.Mat("Zipline")), ("_ziplineDefinition", definition), ("_bendHeight", bend),
            ("_enableZipline", enable), ("_pointA", Activate(Build("A")).transform), ("_pointB", pointB));
        Activate(go);
        return zipline;
    }

    [Fact]
    public void EnabledWithBothPointsTheZiplineBuildsItsBentLine()
    {
        var zipline = Zipline(true, 1f, 1f, 10f);

        // floor(1 x 10 + 1 x 1 x 1.5) = 11 vertices from point B to point A, bent up by 1 at the middle.
        var mesh = MeshOf(zipline);
        var v = mesh.vertices;
        Assert.Equal((11, new Vector3(10, 0, 0), new Vector3(5, 1, 0), Vector3.zero), (v.Length, v[0], v[5], v[10]));
        // Index pairs 0-1, 1-2 up to 9-10, built as (i + 1) / 2 for i from 0 to 19.
        Assert.Equal(Enumerable.Range(0, 20).Select(i => (i + 1) / 2), mesh.GetIndices(0));
        var material = zipline.GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Same(zipline.ZiplineMaterial, material);
        // Deactivating the object destroys the zipline's mesh and material.
        zipline.gameObject.SetActive(false);
        Assert.True(MeshOf(zipline) == null && mesh == null && material == null);
    }

    [Theory]
    [InlineData(2f, 3f, -1f, 9)]  // floor(2 x 3 + |-1| x 2 x 1.5): a sag counts by its size
    [InlineData(3f, 0.2f, 0f, 3)] // floor(0.6) = 0, raised to the definition
    [InlineData(1f, 0.5f, 0f, 2)] // floor(0.5) = 0, raised to the two ends
    public void CreateZiplineCountsVerticesFromDefinitionDistanceAndBend(float definition, float distance, float bend, int count)
    {
        // Built disabled, the zipline has no mesh until CreateZipline is called.
        var zipline = Zipline(false, definition, bend, 0f);
        Assert.Null(MeshOf(zipline));

        zipline.CreateZipline(Vector4.zero, new Vector4(distance, 0, 0, 0));
        Assert.Equal(count, MeshOf(zipline).vertexCount);
        // DisableZipline destroys the mesh and leaves the renderer with no material.
        zipline.DisableZipline();
        Assert.True(MeshOf(zipline) == null && zipline.GetComponent<MeshRenderer>().sharedMaterial == null);
    }
}
