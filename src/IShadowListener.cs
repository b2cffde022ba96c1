/*
 * Declares a single parameterless UpdateShadow method for implementers to provide.
 */
namespace Rentetor.Rendering
{
    public interface IShadowListener
    {
        void UpdateShadow();
    }
}
