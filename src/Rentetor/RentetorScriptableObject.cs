using UnityEngine;

namespace Rentetor
{
    public class RentetorScriptableObject : ScriptableObject
    {
    }
}
