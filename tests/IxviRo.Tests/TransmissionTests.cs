/*
 * Runs TransmissionService one cycle at a time against a SQL Server database and a provider HTTP
 * endpoint on the loopback address. It checks what each cycle writes to the transmission records,
 * TIQUETSFIRMA and TIQUETSCAB. Station resets the FrontRest config, the notification file, the
 * settings and every row of this class's series. Receipt inserts one ticket across the four ticket
 * tables, and Cycle runs a cycle and hands the service back for the caller to dispose. The payload
 * and classifier tests call InvoicePayloadBuilder and TransmissionErrorClassifier directly without
 * a database. The last two tests cover the technicians' daily e-mail.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using IxviRo;
using IxviRo.Parochos;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Transmission of issued receipts (TransmissionService's cycle) and the technicians' daily e-mail,
/// with the SQL Server, provider and mail stand-ins. The provider stand-in answers by the invoice's
/// series: TECH technical error, RATE rate limit, POS point of service, BUSN business error; TA is
/// a plain mapped series and TZ an unmapped one.
/// </summary>
public class TransmissionTests
{
    /// <summary>
    /// Every series used here, already quoted for an SQL IN list, so Station can clear all of their
    /// rows in one statement per table.
    /// </summary>
    const string Series = "'TA', 'TZ', 'TECH', 'RATE', 'POS', 'BUSN'";
    /// <summary>
    /// Metadata key of the last technician e-mail stamp, read and written through the store's
    /// GetMeta and SetMeta.
    /// </summary>
    const string LastEmail = "LAST_TECHNICIAN_EMAIL";
    /// <summary>
    /// Station deletes this file, so no e-mail is attempted unless a test writes it through Notify.
    /// </summary>
    static readonly string NotifyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ParochosNotify.json");

    /// <summary>
    /// Five series map to invoice type 11.1 and TC to 11.4, all with one classification. TZ has no
    /// mapping, which the unmapped-series tests rely on. Payment code 1 maps to type 3 and code 2
    /// to type 7.
    /// </summary>
    static IcgGreciaConfig Config() => new IcgGreciaConfig
    {
        AccountUrl = "http://127.0.0.1:18080/",
        ApiUser = "tameio@example.gr",
        Branch = 0,
        IssuerVatNumber = "099999999",
        IssuerName = "Ταβέρνα Δοκιμή",
        Series = new[] { "TA", "TECH", "RATE", "POS", "BUSN" }.Select(s => new IcgSeriesMapping { Serie = s, InvoiceType = "11.1", ClassificationType = "E3_561_003" })
            .Concat(new[] { new IcgSeriesMapping { Serie = "TC", InvoiceType = "11.4", ClassificationType = "E3_561_003" } }).ToList(),
        Payments = { new IcgPaymentMapping { CodFormaPago = 1, AadeType = 3 }, new IcgPaymentMapping { CodFormaPago = 2, AadeType = 7 } }
    };

    /// <summary>
    /// A station whose FrontRest config (secrets ICG-encrypted) points at the provider stand-in, and
    /// whose database holds none of this class's tickets, transmission records or e-mail stamp.
    /// </summary>
    internal static Settings Station(Action<Settings> change = null)
    {
        var folder = Ui.TempFolder();
        // Config holds no secrets, so the password and subscription key are added encrypted with
        // IcgCipher before the JSON is written to the folder.
        var config = JObject.FromObject(Config());
        config["ApiPassword"] = IcgCipher.Encrypt("kodikos-1");
        config["SubscriptionKey"] = IcgCipher.Encrypt("syndromi-1");
        File.WriteAllText(Path.Combine(folder, IcgGreciaConfig.FileName), config.ToString());
        File.Delete(NotifyFile);
        var settings = Ui.WriteSettings(s =>
        {
            s.FrontRestFolder = folder;
            s.DbServer = "127.0.0.1,14330";
            s.ParochosAutoTransmit = true;
            // The start is an hour back, so a receipt issued 15 minutes ago falls after it and is
            // transmitted rather than held as BeforeStart.
            s.ParochosStartDate = DateTime.Now.AddHours(-1);
            change?.Invoke(s);
        });
        // Rows from earlier runs are removed, so a cycle sees only the receipts the current test
        // inserts.
        foreach (var table in new[] { "TIQUETSCAB", "TIQUETSLIN", "TIQUETSTOT", "TIQUETSPAG", "TIQUETSFIRMA" })
            Ui.Sql($"DELETE FROM {table} WHERE SERIE IN ({Series})");
        // Store is built from the settings just saved. Clearing the stamp makes the once-a-day
        // e-mail check start with no earlier mail.
        Store(settings).SetMeta(LastEmail, null);
        Ui.Sql($"DELETE FROM SELVATRO_PAROCHOS_TRANSMISSIONS WHERE SERIE IN ({Series})");
        return settings;
    }

    /// <summary>A cash receipt issued 15 minutes ago: 12.40 = 10.00 + 24% VAT over three lines, 20.00 paid, 7.60 change.</summary>
    internal static DocumentKey Receipt(string serie, int numero)
    {
        // Header total 12.40. The lines total 5 + 5 + 2.4 = 12.40, the VAT row is base 10 plus 2.4
        // at 24%, and the cash payment is 20 less 7.60 change, which is also 12.40.
        Ui.Sql("INSERT INTO TIQUETSCAB (FO, SERIE, NUMERO, N, FECHAREAL, TOTALNETO, CODCLIENTE, CAJA) VALUES (1, @p0, @p1, 'B', @p2, 12.40, 0, '1')", serie, numero, DateTime.Now.AddMinutes(-15));
        Ui.Sql("INSERT INTO TIQUETSLIN (FO, SERIE, NUMERO, N, NUMLINEA, DESCRIPCION, UNIDADES, TOTAL, IVA, DTO, TIPO) VALUES " +
            "(1, @p0, @p1, 'B', 1, 'Σουβλάκι', 2, 5, 24, 0, 'V'), (1, @p0, @p1, 'B', 2, 'Πίτα', 2, 5, 24, 0, 'V'), (1, @p0, @p1, 'B', 3, 'Νερό', 1, 2.4, 24, 0, 'V')", serie, numero);
        Ui.Sql("INSERT INTO TIQUETSTOT (FO, SERIE, NUMERO, N, NUMLINEA, IVA, BASEIMPONIBLE, TOTIVA, DTOCOMERC) VALUES (1, @p0, @p1, 'B', 1, 24, 10, 2.4, 0)", serie, numero);
        Ui.Sql("INSERT INTO TIQUETSPAG (FO, SERIE, NUMERO, N, NUMLINEA, CODFORMAPAGO, IMPORTE, CAMBIO, PROPINA) VALUES (1, @p0, @p1, 'B', 1, 1, 20, 7.6, 0)", serie, numero);
        return new DocumentKey(1, serie, numero, "B");
    }

    /// <summary>ESTADO1, ESTADO2, CLAVEPRIVADA (MARK), FIRMA (uid), ATCUD (code), ERROR (QR) of the ticket, or null.</summary>
    static object[] Firma(DocumentKey key) =>
        Ui.Sql("SELECT ESTADO1, ESTADO2, CLAVEPRIVADA, FIRMA, ATCUD, ERROR FROM TIQUETSFIRMA WHERE FO = 1 AND SERIE = @p0 AND NUMERO = @p1", key.Serie, key.Numero).SingleOrDefault();

    /// <summary>
    /// The connection string is given as a delegate that loads the config file Station wrote and
    /// combines it with the settings.
    /// </summary>
    static TransmissionStateStore Store(Settings settings) =>
        new TransmissionStateStore(() => FrontRestRepository.BuildConnectionString(IcgGreciaConfig.Load(), settings));

    /// <summary>One cycle of a station's service, as frmMain builds it; the caller disposes it (and its lock).</summary>
    internal static TransmissionService Cycle(Settings settings)
    {
        var service = new TransmissionService(settings, Store(settings));
        // One cycle runs before return, so the caller reads its results at once. Disposing the
        // service is what ends its hold on the database.
        service.RunSingleCycle();
        return service;
    }

    [Fact]
    public void CycleSendsEveryIssuedReceiptAndWritesBackWhatTheProviderReturned()
    {
        // The TA receipts are mapped and must be transmitted. TZ has no mapping and must be left
        // untouched.
        var settings = Station();
        var receipts = new[] { Receipt("TA", 1), Receipt("TA", 2) };
        var unmapped = Receipt("TZ", 3);
        using (var service = Cycle(settings))
        {
            Assert.True(service.IsActiveTransmitter);
            Assert.StartsWith("Ολοκληρώθηκε ο έλεγχος.", service.StatusText);
            // A fresh client asks the provider what it stored under each external id, to compare
            // with what the cycle wrote back.
            var provider = new ParochosClient(IcgGreciaConfig.Load());
            foreach (var key in receipts)
            {
                var record = service.Store.Find(key);
                Assert.Equal(TransmissionStatus.Done, record.Status);
                // The external id sent to the provider is also stored as the ticket's GUIDVENTA.
                Assert.Equal(record.ExternalSystemId, Ui.Sql("SELECT GUIDVENTA FROM TIQUETSCAB WHERE SERIE = 'TA' AND NUMERO = @p0", key.Numero)[0][0]);
                var signing = provider.Get(record.ExternalSystemId).Signing;
                // ESTADO1 1 and ESTADO2 0, then the mark, uid, authentication code and QR code, in
                // TIQUETSFIRMA column order.
                Assert.Equal(new object[] { 1, 0, signing.Mark.ToString(), signing.Uid, signing.AuthenticationCode, signing.QrCode }, Firma(key));
                Assert.Equal(signing.Mark.ToString(), record.Mark);
            }
            Assert.Null(service.Store.Find(unmapped));
            Assert.Null(Firma(unmapped));
        }
    }

    /// <summary>
    /// RATE waits 65 minutes with ESTADO2 1. POS is retried at once, with ESTADO2 2 and the
    /// take-away flag set. BUSN goes to Manual with no next attempt and ESTADO2 2. ESTADO1 is -5 in
    /// each case.
    /// </summary>
    [Theory]
    [InlineData("RATE", TransmissionStatus.Retry, 1, 65)]
    [InlineData("POS", TransmissionStatus.Retry, 2, 0)]
    [InlineData("BUSN", TransmissionStatus.Manual, 2, null)]
    public void ErrorAnswerDecidesBetweenRetryAndIntervention(string serie, TransmissionStatus status, int estado2, int? retryMinutes)
    {
        var settings = Station();
        var key = Receipt(serie, 1);
        using (var service = Cycle(settings))
        {
            var record = service.Store.Find(key);
            Assert.Equal(status, record.Status);
            Assert.Equal(new object[] { -5, estado2 }, Firma(key).Take(2));
            // Rounding to whole minutes absorbs the seconds the cycle itself takes, so 65 still
            // compares equal.
            Assert.Equal(retryMinutes, record.NextAttempt == null ? (int?)null : (int)Math.Round((record.NextAttempt.Value - DateTime.Now).TotalMinutes));
            // A table the provider doesn't know is sent again at once, as take-away.
            Assert.Equal(serie == "POS", record.AsTakeAway);
        }
    }

    /// <summary>
    /// After the cycle Attempts is earlier + 1. The 1st failure waits 5 minutes, the 3rd 30 and the
    /// 9th 360, and the 10th leaves Retry for Manual with no next attempt.
    /// </summary>
    [Theory]
    [InlineData(0, 5)]
    [InlineData(2, 30)]
    [InlineData(8, 360)]
    [InlineData(9, null)]
    public void TechnicalErrorIsRetriedOnTheScheduleUntilAPersonIsNeeded(int earlierAttempts, int? retryMinutes)
    {
        var settings = Station();
        var key = Receipt("TECH", 1);
        var store = Store(settings);
        // The record is created and given its earlier attempts before the cycle, so the cycle
        // continues that count instead of starting at zero.
        store.GetOrCreate(key, DateTime.Now, 12.40m);
        store.Update(key, r => r.Attempts = earlierAttempts);
        using (var service = Cycle(settings))
        {
            var record = service.Store.Find(key);
            Assert.Equal(earlierAttempts + 1, record.Attempts);
            Assert.Equal(retryMinutes == null ? TransmissionStatus.Manual : TransmissionStatus.Retry, record.Status);
            Assert.Equal(retryMinutes, record.NextAttempt == null ? (int?)null : (int)Math.Round((record.NextAttempt.Value - DateTime.Now).TotalMinutes));
            Assert.Equal(new object[] { -5, 1 }, Firma(key).Take(2));
        }
    }

    [Fact]
    public void DryRunBuildsTheInvoiceButSendsNothing()
    {
        // ParochosDryRun is set through Station's change hook before the settings are saved.
        var settings = Station(s => s.ParochosDryRun = true);
        var key = Receipt("TA", 1);
        using (var service = Cycle(settings))
        {
            var record = service.Store.Find(key);
            Assert.Equal(TransmissionStatus.DryRun, record.Status);
            var request = JObject.Parse(record.LastRequest);
            // LastRequest keeps the JSON that was built, here with the receipt's 12.40 total.
            Assert.Equal(12.40m, (decimal)request["source"]["invoice"]["invoiceSummary"]["totalValue"]);
            // The provider's record under the request's external id has status 2.
            Assert.Equal(2, new ParochosClient(IcgGreciaConfig.Load()).Get((string)request["externalSystemId"]).Status);
            // Nothing is written back: there is no TIQUETSFIRMA row and GUIDVENTA stays NULL, read
            // as DBNull.
            Assert.Null(Firma(key));
            Assert.Equal(DBNull.Value, Ui.Sql("SELECT GUIDVENTA FROM TIQUETSCAB WHERE SERIE = 'TA'")[0][0]);
        }
    }

    [Fact]
    public void SecondStationOnTheSameDatabaseLeavesTransmissionToTheFirst()
    {
        // Dry run keeps the first station from writing TIQUETSFIRMA, so the Firma check below
        // shows that the second station wrote nothing either.
        var first = Station(s => s.ParochosDryRun = true);
        var key = Receipt("TA", 1);
        // Settings.Load reads the same saved settings, so both stations use one database.
        var second = Settings.Load();
        using (var active = Cycle(first))
        using (var other = Cycle(second))
        {
            Assert.True(active.IsActiveTransmitter);
            Assert.False(other.IsActiveTransmitter);
            Assert.Equal("Η διαβίβαση γίνεται από άλλο τερματικό.", other.StatusText);
            Assert.Null(Firma(key));
        }
    }

    /// <summary>
    /// A sign of -1 turns every amount negative, which makes a credit note. The issue date is fixed
    /// so the header date can be compared as text.
    /// </summary>
    static FrontRestDocument Document(string serie, int sign, int codFormaPago, string signature) => new FrontRestDocument
    {
        Key = new DocumentKey(1, serie, 5, "B"),
        IssueDate = new DateTime(2026, 12, 13, 13, 0, 0),
        TotalNeto = 12.40m * sign,
        Lines = new[] { 5m, 5m, 2.4m }.Select((t, i) => new FrontRestLine { NumLinea = i + 1, Descripcion = "Είδος " + i, Unidades = 1, Total = t * sign, Iva = 24 }).ToList(),
        VatTotals = { new FrontRestVatTotal { Iva = 24, BaseImponible = 10m * sign, TotIva = 2.4m * sign } },
        Payments = { new FrontRestPayment { NumLinea = 1, CodFormaPago = codFormaPago, Importe = 12.40m * sign, DataSignature = signature } }
    };

    [Fact]
    public void PayloadSpreadsTheVatTotalsOverTheLinesAndCarriesTheProviderCardPayment()
    {
        var provider = new List<ParochosPayment>
        {
            new ParochosPayment { Signature = "SIG-0", Amount = 12.40m, Status = 1 },
            new ParochosPayment { Signature = "SIG-1", TransactionId = "T-1", Amount = 12.40m, TipAmount = 1.50m, Status = 1 }
        };
        // The provider payment whose Signature matches the document's SIG-1 supplies the
        // transaction id and tip. "{ID}" is passed through as externalSystemId.
        var built = new InvoicePayloadBuilder(Config()).Build(Document("TA", 1, 2, "SIG-1"), "{ID}", provider, null);

        Assert.True(built.CanSend, string.Join(" ", built.Errors));
        var invoice = built.Request["source"]["invoice"];
        // Net values 4.03 + 4.03 + 1.94 add up to exactly the 10.00 base, and VAT values 0.96 +
        // 0.97 + 0.47 to exactly 2.40, with no cent lost to rounding.
        Assert.Equal(new[] { 4.03m, 4.03m, 1.94m }, invoice["invoiceDetails"].Select(d => (decimal)d["netValue"]));
        Assert.Equal(new[] { 0.96m, 0.97m, 0.47m }, invoice["invoiceDetails"].Select(d => (decimal)d["vatAmount"]));
        Assert.Equal("{\"type\":7,\"amount\":12.40,\"signature\":\"SIG-1\",\"transactionId\":\"T-1\",\"tipAmount\":1.50}",
            invoice["paymentMethods"].Single().ToString(Formatting.None));
        Assert.Equal("2026-12-13T13:00:00", (string)invoice["invoiceHeader"]["issueDate"]);
        Assert.Equal(12.40m, (decimal)invoice["invoiceSummary"]["totalValue"]);
        Assert.Equal("{ID}", (string)built.Request["externalSystemId"]);
    }

    /// <summary>
    /// A negative TA total is refused, while a negative TC (type 11.4) is accepted. A card payment
    /// whose signature SIG-9 is not in the empty provider list is refused. Payment code 9 has no
    /// mapping and still goes out, and the unmapped series TZ is refused.
    /// </summary>
    [Theory]
    [InlineData("TA", -1, 1, null, "Αρνητικό σύνολο (-12.40)")]
    [InlineData("TC", -1, 1, null, null)]
    [InlineData("TA", 1, 2, "SIG-9", "Η πληρωμή κάρτας 12.40")]
    [InlineData("TA", 1, 9, null, null)]
    [InlineData("TZ", 1, 1, null, "Η σειρά TZ δεν έχει αντιστοίχιση")]
    public void PayloadIsRefusedWhenItCannotBeSentAsIssued(string serie, int sign, int codFormaPago, string signature, string error)
    {
        var built = new InvoicePayloadBuilder(Config()).Build(Document(serie, sign, codFormaPago, signature), "{ID}", new List<ParochosPayment>(), null);

        Assert.Equal(error == null, built.CanSend);
        if (error != null) Assert.StartsWith(error, built.Errors.Single());
        // A credit note's negative amounts are sent positive; an unmapped payment within the cash limit goes as cash.
        else Assert.Equal("{\"type\":3,\"amount\":12.40}", built.Request["source"]["invoice"]["paymentMethods"].Single().ToString(Formatting.None));
    }

    /// <summary>
    /// The code 00010022 alone gives AlreadyExists. Another code, the category ted, a gateway
    /// status or an unavailability message gives Technical. Particular message texts give
    /// RateLimited, AlreadyExists, PointOfService or Business.
    /// </summary>
    [Theory]
    [InlineData("", "", "Συμπληρώθηκε το όριο αποτυχημένων αποστολών", TransmissionErrorKind.RateLimited)]
    [InlineData("00010022", "", "", TransmissionErrorKind.AlreadyExists)]
    [InlineData("", "", "Το παραστατικό υπάρχει ήδη", TransmissionErrorKind.AlreadyExists)]
    [InlineData("", "", "Δεν βρέθηκε το δελτίο παραγγελίας", TransmissionErrorKind.PointOfService)]
    [InlineData("00010037", "", "Άγνωστο", TransmissionErrorKind.Technical)]
    [InlineData("", "ted", "", TransmissionErrorKind.Technical)]
    [InlineData("", "", "502 Bad Gateway", TransmissionErrorKind.Technical)]
    [InlineData("", "", "Η υπηρεσία δεν είναι διαθέσιμη", TransmissionErrorKind.Technical)]
    [InlineData("", "", "Μη έγκυρος ΑΦΜ αντισυμβαλλομένου", TransmissionErrorKind.Business)]
    public void ProviderErrorsAreClassified(string code, string category, string message, TransmissionErrorKind kind)
    {
        Assert.Equal(kind, TransmissionErrorClassifier.Classify(code, category, message));
    }

    /// <summary>
    /// Writes notification settings with the given API key, two recipients and a local mail
    /// endpoint, read by the next cycle.
    /// </summary>
    static void Notify(string key) => File.WriteAllText(NotifyFile, JsonConvert.SerializeObject(new NotificationSettings
    {
        SendGridApiKey = key,
        Recipients = "texnikos1@example.gr; texnikos2@example.gr",
        SendGridUrl = "http://127.0.0.1:18081/v3/mail/send"
    }));

    /// <summary>
    /// All BUSN receipts needing a person in one cycle share a single Notified time, one message.
    /// Once a day has been stamped, newer receipts wait for the next day.
    /// </summary>
    [Fact]
    public void ReceiptsNeedingInterventionAreMailedInOneMessageAtMostOnceADay()
    {
        var settings = Station();
        Notify("SG.standin-key");
        try
        {
            var first = new[] { Receipt("BUSN", 1), Receipt("BUSN", 2) };
            DateTime? notified;
            string stamp;
            using (var service = Cycle(settings))
            {
                notified = service.Store.Find(first[0]).Notified;
                Assert.NotNull(notified);
                // Both receipts carry the same time, so both went in the same message.
                Assert.Equal(notified, service.Store.Find(first[1]).Notified);
                stamp = service.Store.GetMeta(LastEmail);
                Assert.NotNull(stamp);
            }

            var later = Receipt("BUSN", 3);
            using (var service = Cycle(settings))
            {
                Assert.Equal(TransmissionStatus.Manual, service.Store.Find(later).Status);
                Assert.Null(service.Store.Find(later).Notified);
                // The stamp is unchanged, so this same-day cycle sent nothing.
                Assert.Equal(stamp, service.Store.GetMeta(LastEmail));
                // Moving the stamp a day back lets the next cycle act as on the following day.
                service.Store.SetMeta(LastEmail, DateTime.Now.AddDays(-1).ToString("o"));
            }

            // The next day only the new one is mailed; a day with nothing new mails nothing.
            using (var service = Cycle(settings))
            {
                Assert.NotNull(service.Store.Find(later).Notified);
                // The earlier receipts keep their first time and are not mailed again.
                Assert.All(first, k => Assert.Equal(notified, service.Store.Find(k).Notified));
                // The stamp is set back a day once more, so only the lack of new receipts can stop
                // a message.
                stamp = DateTime.Now.AddDays(-1).ToString("o");
                service.Store.SetMeta(LastEmail, stamp);
            }
            using (var service = Cycle(settings))
                Assert.Equal(stamp, service.Store.GetMeta(LastEmail));
        }
        finally
        {
            File.Delete(NotifyFile);
        }
    }

    /// <summary>
    /// With no notification file, or with a key the mail service rejects, the receipt stays Manual
    /// and unnotified and no stamp is written.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("SG.wrong-key")]
    public void WithoutAnAcceptedKeyNoMessageGoesOut(string key)
    {
        var settings = Station();
        if (key != null) Notify(key);
        var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        // The log's current length is noted, so only lines written by this test are searched.
        var logged = File.Exists(log) ? new FileInfo(log).Length : 0;
        try
        {
            var receipt = Receipt("BUSN", 1);
            using (var service = Cycle(settings))
            {
                Assert.Equal(TransmissionStatus.Manual, service.Store.Find(receipt).Status);
                Assert.Null(service.Store.Find(receipt).Notified);
                Assert.Null(service.Store.GetMeta(LastEmail));
            }
            if (key != null)
                using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    reader.BaseStream.Seek(logged, SeekOrigin.Begin);
                    // The failure line carries the mail service's JSON error body after the Greek
                    // prefix.
                    Assert.Contains("Αποτυχία αποστολής email: {\"errors\":[{\"message\":\"The provided authorization grant is invalid", reader.ReadToEnd());
                }
        }
        finally
        {
            File.Delete(NotifyFile);
        }
    }
}
