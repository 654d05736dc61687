/*
 * A SuperGrid combo-box editor whose drop-down offers the names of the LogLevel enum as strings.
 */
using DevComponents.DotNetBar.SuperGrid;
using System;
using System.Linq;
using IxviRo.EftPos;

namespace IxviRo
{
    public class CustomLogLevelColumn : GridComboBoxExEditControl
    {
        public CustomLogLevelColumn()
        {
            DataSource = Enum.GetNames(typeof(LogLevel)).ToList();
        }
    }
}
