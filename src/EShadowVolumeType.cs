/*
 * Tells FillVolumes which volume list to build: receiver or caster.
 */
using UnityEngine;

namespace Rentetor.Rendering
{
    enum EShadowVolumeType
    {
        Receiver,
        Caster,
    }
}
