using UnityEngine;

namespace Rentetor.MetalSlug.LevelBuilding
{
    public class BossSheet : ScriptableObject
    {
        [SerializeField] private string _animationPrefix;

        public string AnimationPrefix => _animationPrefix;
    }
}
