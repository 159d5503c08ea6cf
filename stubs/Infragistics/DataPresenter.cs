// Stand-in of the grid library's WPF DataPresenter (not the library's code): the grid field an editor is
// prepared for.
using System.Windows;

namespace Infragistics.Windows.DataPresenter
{
    /// <summary>A grid column; EditorStyle is the style its cells are drawn with.</summary>
    public partial class Field
    {
        public Style EditorStyle { get; set; }
    }
}
