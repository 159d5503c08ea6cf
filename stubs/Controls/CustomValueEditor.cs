// Stand-in of the host SDK's WPF grid controls (not the host's code): the base of the custom value editors
// that the host's result grid puts into a cell, the options it hands them and the extension attribute it
// finds them by.
using System;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using Thermo.Magellan.EntityDataFramework;

namespace Thermo.Discoverer.EntityDataFramework.Controls.GenericGridControl.CustomValueEditors
{
    /// <summary>A grid cell editor: a content control the grid puts into a cell.</summary>
    public partial class CustomValueEditor : ContentControl
    {
        public bool IsToolTipEnabled { get; set; } = true;

        /// <summary>Makes the field's cells use this editor: a style for T with this editor's template.</summary>
        protected void PrepareEditorStyle<T>(Field field) where T : CustomValueEditor
        {
            var style = new Style(typeof(T));
            style.Setters.Add(new Setter(TemplateProperty, Template));
            field.EditorStyle = style;
        }

        public virtual bool CanEditType(Type type) => true;

        public virtual bool CanRenderType(Type type) => true;
    }

    /// <summary>What the grid asks of a cell editor.</summary>
    public partial interface ICustomValueEditor
    {
        bool Always { get; }
        string ButtonText { get; }
        bool EnterEditMode { get; }
        void PrepareEditorDataField(Field dataField, CustomValueEditorOptions customValueEditorOptions = null);
    }

    /// <summary>What the grid hands an editor: the entity store of the report the grid shows.</summary>
    public partial class CustomValueEditorOptions
    {
        public IEntityDataService EntityDataService { get; set; }
    }

    /// <summary>Registers a class as an extension: extension point, id (for a grid column: its GridCellControlGuid), interface.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class ApplicationExtensionAttribute : Attribute
    {
        public ApplicationExtensionAttribute(string extensionPoint, string id, Type extensionInterface)
        {
            ExtensionPoint = extensionPoint;
            Id = id;
            ExtensionInterface = extensionInterface;
        }

        public string ExtensionPoint { get; }
        public string Id { get; }
        public Type ExtensionInterface { get; }
    }
}
