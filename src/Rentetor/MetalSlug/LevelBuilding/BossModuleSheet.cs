using UnityEngine;

namespace Rentetor.MetalSlug.LevelBuilding
{
    public class BossModuleSheet : ScriptableObject
    {
    }
}
