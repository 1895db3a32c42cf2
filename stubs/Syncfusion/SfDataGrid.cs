// Stand-in for the Syncfusion WPF grid (paid, not served): SfDataGrid is WPF's own DataGrid, mapped
// to the Syncfusion XAML namespace.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Grid")]

namespace Syncfusion.UI.Xaml.Grid;

/// <summary>数据表格。</summary>
public class SfDataGrid : DataGrid
{
    /// <summary>是否允许编辑单元格。</summary>
    public bool AllowEditing
    {
        get => !IsReadOnly;
        set => IsReadOnly = !value;
    }
}
