// Stand-in for UnityEngine.Sprite (the Unity engine is not rebuilt here): a texture region with pivot and bounds, no mesh.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector2 pivot { get; private set; }   // in pixels, relative to rect
        public Bounds bounds { get; private set; }

        // pivot is normalized (0..1 of rect).
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            var px = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            var center = new Vector3((rect.width * 0.5f - px.x) / pixelsPerUnit, (rect.height * 0.5f - px.y) / pixelsPerUnit, 0f);
            var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pixelsPerUnit = pixelsPerUnit,
                pivot = px,
                bounds = new Bounds(center, size),
            };
        }
    }
}
