// Stand-in for UnityEngine.Camera, Screen and Canvas (the Unity engine is not rebuilt here): real camera
// settings, Camera.main by tag, command buffers kept per event, and Render() calling the camera object's
// OnPreRender, OnPostRender and OnRenderImage; the drawing itself is left out.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> _commandBuffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public static Camera main => EngineLoop.FindMainCamera();

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        /// <summary>The normalized viewport; pixelRect is derived from it and the target size.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        private Vector2 TargetSize => targetTexture != null ? new Vector2(targetTexture.width, targetTexture.height) : new Vector2(Screen.width, Screen.height);

        public Rect pixelRect
        {
            get
            {
                var size = TargetSize;
                return new Rect(rect.x * size.x, rect.y * size.y, rect.width * size.x, rect.height * size.y);
            }
            set
            {
                var size = TargetSize;
                rect = new Rect(value.x / size.x, value.y / size.y, value.width / size.x, value.height / size.y);
            }
        }

        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;

        /// <summary>Plain: nothing is drawn, so the target buffers are not kept.</summary>
        public void SetTargetBuffers(RenderBuffer colorBuffer, RenderBuffer depthBuffer) { }

        public void SetTargetBuffers(RenderBuffer[] colorBuffers, RenderBuffer depthBuffer) { }

        /// <summary>Copies the other camera's settings, and its transform and layer, as the engine does.</summary>
        public void CopyFrom(Camera other)
        {
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            depth = other.depth;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
            rect = other.rect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!_commandBuffers.TryGetValue(evt, out var list)) _commandBuffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (_commandBuffers.TryGetValue(evt, out var list)) list.Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => _commandBuffers.TryGetValue(evt, out var list) ? list.ToArray() : new CommandBuffer[0];

        public int commandBufferCount => _commandBuffers.Values.Sum(list => list.Count);

        /// <summary>Calls the camera object's scripts: OnPreRender, OnPostRender, then the OnRenderImage chain
        /// from a temporary of the camera's pixel size to its target texture.</summary>
        public void Render()
        {
            var scripts = gameObject.GetComponents<MonoBehaviour>().Where(s => s.isActiveAndEnabled).ToArray();
            foreach (var script in scripts) EngineLoop.Send(script, "OnPreRender");
            foreach (var script in scripts) EngineLoop.Send(script, "OnPostRender");
            var effects = scripts.Where(s => s.isActiveAndEnabled && EngineLoop.HasMessage(s, "OnRenderImage", 2)).ToArray();
            if (effects.Length == 0) return;
            var source = RenderTexture.GetTemporary(pixelWidth, pixelHeight, 24, RenderTextureFormat.Default);
            for (var i = 0; i < effects.Length; i++)
            {
                var last = i == effects.Length - 1;
                var destination = last ? targetTexture : RenderTexture.GetTemporary(pixelWidth, pixelHeight, 24, RenderTextureFormat.Default);
                EngineLoop.Send(effects[i], "OnRenderImage", source, destination);
                RenderTexture.ReleaseTemporary(source);
                source = destination;
            }
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        /// <summary>A field-like event: its private backing field of the same name is what scripts read by reflection.</summary>
        public static event WillRenderCanvases willRenderCanvases;

    }
}
