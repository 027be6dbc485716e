/*
 * Declares a sort direction and a contract for views that attach to and detach from selector
 * controls.
 */
using System.Windows.Controls.Primitives;
using System.Windows.Controls;


namespace DORMELIA.WPF.Collections
{
    public enum SortDirection
    {
        Ascending,
        Descending
    }

    public interface IMultiSelectCollectionView
    {      
       void AddControl(Selector selector);

       void RemoveControl(Selector selector);
    }


}
