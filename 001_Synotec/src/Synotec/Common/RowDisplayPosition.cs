/*
 * Slots in a row layout where a column's text can appear. None comes first, so it is the default.
 */
namespace Synotec.Common
{
    public enum RowDisplayPosition
    {   
        None,
        Title,
        TitleRight,
        SubLeft,
        SubRight,
        Thumb
    }    
}
