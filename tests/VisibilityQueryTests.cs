/*
 * Exercises the cell visibility query. CharacterVisibilityData dispatches the CompareParallel and
 * computeParallel kernels and reads their buffers back into results, while CaracterTestVisibility
 * drives it on a timer and shows each result on a spawned TextMesh label. The tests count
 * dispatches and thread groups, write result buffers directly to set the answers read back, and
 * check which earlier results are overwritten. They also check that buffers are reused or grown
 * and that labels are reused or hidden.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;
using static Example.SceneLoader;

namespace Rentetor.Rendering.Tests
{
    public class VisibilityQueryTests : EngineTest
    {
        /// <summary>
        /// Each test sets this before calling AddTester, which reads the visibility data from it.
        /// </summary>
        private DemoScene _scene;

        private CaracterTestVisibility AddTester(params Vector4[] cells)
        {
            // A bare TextMesh serves as the prefab the tester spawns its labels from.
            var prefab = Add<TextMesh>(Build("Label"));
            // With _enableTimer on, frames alone are enough to trigger queries.
            return Add<CaracterTestVisibility>(Build("Visibility test"), ("_visibilityData", _scene.Visibility), ("cellToTest", cells),
                ("_prefabTextToSpawn", prefab), ("_enableTimer", true));
        }

        [Fact]
        public void TimerTestsTheCellsForTwoSecondsThenPausesAndLabelsEachResult()
        {
            _scene = DemoScene.Load();
            var tester = AddTester(new Vector4(1, 2, 0, 0), new Vector4(3, 1, 0, 0));
            Activate(tester.gameObject);
            var shader = _scene.VisibilityShader;

            var dispatchesPerFrame = new List<int>();
            // Nine frames of half a second each, 4.5 seconds in all.
            for (var i = 0; i < 9; i++)
            {
                var before = shader.dispatches.Count;
                EngineLoop.Frame(0.5f);
                dispatchesPerFrame.Add(shader.dispatches.Count - before);
            }
            // Four frames without dispatches, four with one dispatch per kernel, then none.
            Assert.Equal(new[] { 0, 0, 0, 0, 2, 2, 2, 2, 0 }, dispatchesPerFrame);
            int compare = shader.FindKernel("CompareParallel"), compute = shader.FindKernel("computeParallel");
            // Two cells fit into one thread group for each kernel.
            Assert.Equal(new[] { (compare, 1, 1, 1), (compute, 1, 1, 1) }, shader.dispatches.TakeLast(2));
            Assert.Equal(new[] { new Vector4(1, 2, 0, 0), new Vector4(3, 1, 0, 0) }, shader.GetVectorArray(CharacterVisibilityData.cellCoordsID));
            Assert.Equal(4, shader.GetBuffer(compare, CharacterVisibilityData.resultDataVisibilityID).count); // cells * 2 samples

            var helpers = Get<TextMesh[]>(tester, "_helpers");
            // The stand-in GPU writes nothing, so each result stays not queried.
            Assert.Equal(("not_Queried 0\n(0.00, 0.00, 0.00)", Color.red, true), (helpers[0].text, helpers[0].color, helpers[0].gameObject.activeSelf));
            // Each label sits on its cell at z −0.2.
            Assert.Equal(new[] { new Vector3(1, 2, -0.2f), new Vector3(3, 1, -0.2f) }, helpers.Select(h => h.transform.position));
            Assert.Empty(LogsOf(LogType.Exception));
        }

        [Theory]
        [InlineData(EVisibilityResult.not_Queried, true)]
        [InlineData(EVisibilityResult.out_Of_Screen, true)]
        [InlineData(EVisibilityResult.out_Of_map, false)]
        public void OnlyNotQueriedOrOffScreenResultsTakeTheGpuAnswer(EVisibilityResult earlier, bool overwritten)
        {
            _scene = DemoScene.Load();
            Frames(1);
            var cells = new List<Vector4> { new Vector4(1, 1, 0, 0), new Vector4(2, 1, 0, 0) };
            // This two-cell query sizes the buffers, and the one-cell query below reuses them.
            _scene.Visibility.FillCellVisibility(cells, new List<SVisibilityResult>());
            // Buffers are kept for queries no larger: what is written in them stands for the GPU's answer.
            var shader = _scene.VisibilityShader;
            int compare = shader.FindKernel("CompareParallel"), compute = shader.FindKernel("computeParallel");
            shader.GetBuffer(compute, CharacterVisibilityData.resultVisibilityTypeID).SetData(new[] { 4, 4 });
            shader.GetBuffer(compute, CharacterVisibilityData.resultVisibilityProportionID).SetData(new[] { 0.5f, 0.5f });
            shader.GetBuffer(compare, CharacterVisibilityData.resultVisibilityCellPositionXID).SetData(new[] { 7, 7 });

            // One existing result, with value 0.9 and the given earlier state.
            var results = new List<SVisibilityResult> { new SVisibilityResult { VisibilityResult = earlier, VisibilityValue = 0.9f } };
            // Only one cell is queried, into a list that already holds one result.
            _scene.Visibility.FillCellVisibility(cells.GetRange(0, 1), results);

            var kept = results[0];
            // Overwritten entries take 0.5 and grid x 7 from the buffers; an out_Of_map entry
            // keeps its 0.9 and a grid x of 0.
            Assert.Equal(overwritten ? (EVisibilityResult.partially_Visible, 0.5f, 7) : (earlier, 0.9f, 0), (kept.VisibilityResult, kept.VisibilityValue, kept.GridPosition.x));
            // A second entry is appended for the queried cell, with its world position and the
            // answer from the buffers.
            Assert.Equal((EVisibilityResult.partially_Visible, 0.5f, new Vector4(1, 1, 0, 0)), (results[1].VisibilityResult, results[1].VisibilityValue, results[1].WorldPosition));
        }

        [Fact]
        public void BuffersOnlyGrowAndGroupsRoundUp()
        {
            _scene = DemoScene.Load();
            Frames(1);
            var shader = _scene.VisibilityShader;
            int compare = shader.FindKernel("CompareParallel"), compute = shader.FindKernel("computeParallel");
            // Queries count cells along x and return the compute kernel's type buffer, so
            // comparing buffer identity shows whether a buffer was reused.
            ComputeBuffer Query(int count)
            {
                _scene.Visibility.FillCellVisibility(Enumerable.Range(0, count).Select(i => new Vector4(i, 0, 0, 0)).ToList(), new List<SVisibilityResult>());
                return shader.GetBuffer(compute, CharacterVisibilityData.resultVisibilityTypeID);
            }

            var three = Query(3);
            // Two cells reuse the buffer sized for three.
            Assert.Same(three, Query(2));
            var five = Query(5); // the old buffers are released, the new ones sized for 5 cells of 2 samples
            // Out-of-screen data holds two samples a cell: 5 × 2 = 10.
            Assert.Equal((false, 5, 10), (three.IsValid(), five.count, shader.GetBuffer(compute, CharacterVisibilityData.resultDataOutOfScreenID).count));
            // Five cells need two compare groups where two cells needed one; compute still runs a
            // single group.
            Assert.Equal(new[] { (compare, 2, 1, 1), (compute, 1, 1, 1) }, shader.dispatches.TakeLast(2));
        }

        [Fact]
        public void EmptyArrayWarnsAndLabelsPastTheResultsAreHidden()
        {
            _scene = DemoScene.Load();
            // Three cells make three labels.
            var tester = AddTester(new Vector4(0, 0, 0, 0), new Vector4(1, 0, 0, 0), new Vector4(2, 0, 0, 0));
            Activate(tester.gameObject);
            tester.TestVisibility();
            var helpers = Get<TextMesh[]>(tester, "_helpers");

            Set(tester, ("cellToTest", new[] { new Vector4(5, 5, 0, 0) }));
            tester.TestVisibility();
            Assert.Same(helpers, Get<TextMesh[]>(tester, "_helpers"));
            // The same label array is reused: the first label moves to (5, 5) and the other two
            // are hidden.
            Assert.Equal(new[] { true, false, false }, helpers.Select(h => h.gameObject.activeSelf));
            Assert.Equal(new Vector3(5, 5, -0.2f), helpers[0].transform.position);

            var dispatches = _scene.VisibilityShader.dispatches.Count;
            Set(tester, ("cellToTest", new Vector4[0]));
            // An empty array logs a single warning and dispatches nothing.
            tester.TestVisibility();
            Assert.Equal(new[] { "array is NULL" }, LogsOf(LogType.Warning));
            Assert.Equal(dispatches, _scene.VisibilityShader.dispatches.Count);
        }
    }
}
