/*
 * Drives the main form as a user would: adds and saves a terminal row, tests an unreachable
 * terminal, and checks that the dot-decimal helpers ignore the thread culture.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IxviRo;
using Xunit;

public class MainFormTests
{
    [Fact]
    public void TerminalRowAddedThroughTheFormIsSavedAndLoadedAgain()
    {
        Ui.WriteSettings(s => s.DbName = "TESTDB");
        using (var form = new frmMain(false))
        {
            form.Show();
            Assert.Equal("TESTDB", form.Settings.DbName);
            Ui.Click(form, "Προσθήκη");
            // The predicate accepts any grid, so the first DataGridView found is used.
            var grid = Ui.Find<DataGridView>(form, g => true);
            grid.Rows[0].Cells["Keyword"].Value = "CARD";
            grid.Rows[0].Cells["Type"].Value = "EpayTcp";
            Ui.Click(form, "Αποθήκευση");
        }
        // This load runs after the form is disposed, so the row must come from the saved file.
        var row = Settings.Load().EftPosSettings.Single();
        Assert.Equal("CARD", row.Keyword);
        Assert.Equal("EpayTcp", row.Type);
    }

    [Fact]
    public void TestButtonShowsTheErrorOfAnUnreachableTerminal()
    {
        // Nothing answers on port 1, so the test button must report an error.
        Ui.WriteSettings(s => s.EftPosSettings.Add(new EftPosSettings { Type = "EpayTcp", IpAddress = "127.0.0.1", Port = 1 }));
        using (var form = new frmMain(false))
        {
            form.Show();
            Ui.Click(form, "Έλεγχος");
            for (int i = 0; i < 100 && !form.StatusText.StartsWith("Έλεγχος: "); i++) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.StartsWith("Έλεγχος: Σφάλμα", form.StatusText);
        }
    }

    [Theory]
    [InlineData("en-US")]
    [InlineData("el-GR")]
    public void AmountsWithDotReadAndWriteTheSameInEveryCulture(string culture)
    {
        var saved = Thread.CurrentThread.CurrentCulture;
        // el-GR uses a comma as its decimal separator, so a culture-bound parse or format would go
        // wrong there.
        Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
        try
        {
            Assert.Equal(1234.56m, "1234.56".ToDecimalWithDot());
            Assert.Equal("1234.50", 1234.5m.ToStringWithDot());
        }
        finally
        {
            // The culture is restored even on failure so that later tests on this thread keep
            // their own.
            Thread.CurrentThread.CurrentCulture = saved;
        }
    }
}
