// Stand-in for the combo-box editor of the commercial DevComponents SuperGrid library, which
// can't be had here: a plain WinForms ComboBox. The program only sets DataSource.
namespace DevComponents.DotNetBar.SuperGrid
{
    public class GridComboBoxExEditControl : System.Windows.Forms.ComboBox
    {
    }
}
