// Stand-in for UnityEngine.U2D.PixelPerfectCamera (the Unity engine is not rebuilt here): its settings,
// and RoundToPixel snapping a world position to the pixel grid of assetsPPU.
namespace UnityEngine.U2D
{
    public class PixelPerfectCamera : MonoBehaviour
    {
        public int assetsPPU { get; set; } = 100;
        public int refResolutionX { get; set; } = 320;
        public int refResolutionY { get; set; } = 180;
        public bool pixelSnapping { get; set; }
        public bool cropFrameX { get; set; }
        public bool cropFrameY { get; set; }
        public bool stretchFill { get; set; }
        public int pixelRatio => Mathf.Max(1, Mathf.Min(Screen.width / refResolutionX, Screen.height / refResolutionY));

        public Vector3 RoundToPixel(Vector3 position)
        {
            var unitsPerPixel = 1f / assetsPPU;
            return new Vector3(Mathf.Round(position.x / unitsPerPixel) * unitsPerPixel, Mathf.Round(position.y / unitsPerPixel) * unitsPerPixel, position.z);
        }
    }
}
