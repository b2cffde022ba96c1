using System;
using System.Collections.Generic;
using System.Linq;
using Rentetor.Rendering;
using UnityEngine;
using Xunit;

// The stand-in and several scripts keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rentetor.Rendering.Tests
{
    /// <summary>Collects the engine log during a test, then unloads the scene and puts the static flags back.</summary>
    public abstract class EngineTest : IDisposable
    {
        protected readonly List<(string message, LogType type)> Logs = new List<(string, LogType)>();

        protected EngineTest() => Application.logMessageReceived += OnLog;

        private void OnLog(string message, string stackTrace, LogType type) => Logs.Add((message, type));

        protected IEnumerable<string> LogsOf(LogType type) => Logs.Where(l => l.type == type).Select(l => l.message);

        protected static void Frames(int count)
        {
            for (var i = 0; i < count; i++) EngineLoop.Frame(1f / 60f);
        }

        /// <summary>A data texture column decoded back to volume units: (colour - 0.5) * 64.</summary>
        protected static Vector4 Decode(Texture2D texture, int x, int y)
        {
            var c = texture.GetPixel(x, y);
            return new Vector4((c.r - 0.5f) * 64f, (c.g - 0.5f) * 64f, (c.b - 0.5f) * 64f, c.a);
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            EngineLoop.Unload();
            OrthographicShadowFactory.EnableShadows = true;
            OrthographicShadowProcessor.UseOptimizedShadows = true;
        }
    }
}
