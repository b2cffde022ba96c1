// Stand-in for UnityEngine.Rendering.CommandBuffer (the Unity engine is not rebuilt here): stores the commands it is given, never executes them.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeImageEffects = 18, AfterImageEffects = 19 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public class CommandBuffer
    {
        // Stand-in extra: one stored command: the method name and its arguments (materials are kept by reference, as Unity reads them at execution).
        public sealed record Command(string Name, object[] Args);

        // Stand-in extra: the commands held, in order.
        public readonly List<Command> commands = new List<Command>();

        public CommandBuffer() { }

        public string name { get; set; } = string.Empty;

        private void Add(string method, params object[] args) => commands.Add(new Command(method, args));

        public void Release() => commands.Clear();

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) =>
            Add(nameof(GetTemporaryRT), nameID, width, height, depthBuffer, filter, format);

        public void ReleaseTemporaryRT(int nameID) => Add(nameof(ReleaseTemporaryRT), nameID);

        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => Add(nameof(SetRenderTarget), color, depth);

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) =>
            Add(nameof(ClearRenderTarget), clearDepth, clearColor, backgroundColor);

        public void DrawRenderer(Renderer renderer, Material material) => Add(nameof(DrawRenderer), renderer, material);

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => Add(nameof(Blit), source, dest, mat);
    }
}
