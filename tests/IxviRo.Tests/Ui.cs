using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using System.Linq;
using System.Windows.Forms;
using IxviRo;
using Xunit;

/// <summary>Finds the program's own controls, and writes the Settings.json the program reads.</summary>
static class Ui
{
    public static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t && match(t)) return t;
            var inner = Find(c, match);
            if (inner != null) return inner;
        }
        return null;
    }

    public static void Click(Control root, string text) => Find<Button>(root, b => b.Text == text).PerformClick();

    public static Settings WriteSettings(Action<Settings> change)
    {
        var settings = new Settings { FrontRestEnabled = false, ShowProgressBar = false, ParochosAutoTransmit = false };
        change(settings);
        settings.Save();
        return settings;
    }

    /// <summary>
    /// Writes a REQUEST.TXT as the POS does, hands it to the form (or, with handler null, to the
    /// form's folder watcher) and returns the RESPONSE.txt written for it.
    /// </summary>
    public static XElement Pay(string folder, string importe, string clearText, Action<string, string> handler = null, string extra = "")
    {
        var request = Path.Combine(folder, "REQUEST.TXT");
        var response = Path.Combine(folder, "RESPONSE.txt");
        File.Delete(response);
        File.WriteAllText(request, $"<Request><Importe>{importe}</Importe><SerieTicket>A</SerieTicket><NumTicket>7</NumTicket>" +
            $"<CodCajera>1</CodCajera><ProvidersSignature>{(clearText == "" ? "" : "SIG")}</ProvidersSignature><SignatureClearText>{clearText}</SignatureClearText>{extra}</Request>");
        handler?.Invoke(folder, request);
        for (int i = 0; i < 600 && (File.Exists(request) || !File.Exists(response)); i++) Thread.Sleep(100);
        Assert.False(File.Exists(request), "REQUEST.TXT is still there");
        return XElement.Load(response);
    }

    public static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ixviro-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Runs one statement on the POS database of the SQL Server stand-in, as ICG FrontRest would.</summary>
    public static List<object[]> Sql(string sql, params object[] values)
    {
        var rows = new List<object[]>();
        using (var connection = new SqlConnection("Server=127.0.0.1,14330;Database=DBFREST;User Id=sa;Password=sa;"))
        using (var command = new SqlCommand(sql, connection))
        {
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
            connection.Open();
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
        }
        return rows;
    }

    /// <summary>A ticket with one payment in the POS database; returns its legacy SERIE_NUMERO_timestamp id.</summary>
    public static string Ticket(string guid)
    {
        var number = new Random().Next(1, int.MaxValue);
        Sql("INSERT INTO TIQUETSCAB (FO, SERIE, NUMERO, N, GUIDVENTA, TOTALNETO, PROPINA) VALUES (1, 'PL', @p0, 'B', @p1, 12.5, 0)", number, guid);
        Sql("INSERT INTO TIQUETSPAG (FO, SERIE, NUMERO, N, NUMLINEA, IMPORTE, PROPINA) VALUES (1, 'PL', @p0, 'B', 1, 12.5, 0)", number);
        return $"PL_{number}_20261213T120000";
    }

    /// <summary>
    /// A preloaded sale with a 2.00 tip through REQUEST.TXT; the customer pays it at the terminal a
    /// second later, which settled waits for.
    /// </summary>
    public static void Preload(string folder, string uid, string importe, string cents, Action<string, string> handler, bool settled = true)
    {
        var response = Pay(folder, importe, WebEcrTests.ClearText(uid, cents), handler,
            "<IsPreloaded>true</IsPreloaded><Propina>2.00</Propina><NetAmountGrecia>10.00</NetAmountGrecia><VatAmountGrecia>2.50</VatAmountGrecia>");
        Assert.Equal("T", response.Element("Respuesta").Value);
        if (settled) Thread.Sleep(1500);
    }
}
