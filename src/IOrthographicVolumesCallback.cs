/*
 * Declares a single parameterless UpdateVolumes method for implementers to provide.
 */
namespace Rentetor.Rendering
{
    interface IOrthographicVolumesCallback
    {
        void UpdateVolumes();
    }
}
