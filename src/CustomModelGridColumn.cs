/*
 * A SuperGrid combo-box editor whose drop-down offers the names of the EftPosType enum as strings.
 */
using DevComponents.DotNetBar.SuperGrid;
using System;
using System.Linq;
using IxviRo.EftPos;

namespace IxviRo
{
    public class CustomModelGridColumn : GridComboBoxExEditControl
    {
        public CustomModelGridColumn()
        {
            DataSource = Enum.GetNames(typeof(EftPos.EftPosType)).ToList();
        }
    }
}
