/*
 * Six outcomes of a visibility query, from not queried to visible.
 */
namespace Rentetor.Rendering
{
    public enum EVisibilityResult
    {
        not_Queried,
        out_Of_Screen,
        out_Of_map,
        not_Visible,
        partially_Visible,
        visible,
    }
}
