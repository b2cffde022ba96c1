using UnityEngine;

namespace Rentetor.MetalSlug.Missions
{
    public class MissionSheetReference : ScriptableObject
    {
        [SerializeField] private EBiome _biome;

        public EBiome Biome => _biome;
    }
}
