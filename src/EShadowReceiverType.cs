/*
 * Enumerates three shadow receiver kinds: normal, floor and simplified.
 */
namespace Rentetor.Rendering
{
    enum EShadowReceiverType
    {
        normal,
        floor,
        simplified,
    }
}
