// Stand-in of the grid library's WPF DataPresenter (not the library's code): the grid field an editor is
// prepared for and the cell presenter the editor styles target.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://infragistics.com/DataPresenter", "Infragistics.Windows.DataPresenter")]

namespace Infragistics.Windows.DataPresenter
{
    /// <summary>A grid column; EditorStyle is the style its cells are drawn with.</summary>
    public partial class Field
    {
        public string Name { get; set; }
        public Style EditorStyle { get; set; }
    }

    /// <summary>Presents the value of one grid cell.</summary>
    public partial class CellValuePresenter : ContentControl
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(object), typeof(CellValuePresenter));

        public object Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public Field Field { get; set; }
    }
}
