/*
 * Reads a JSON list of preloaded card transactions from a request file, asks each item's
 * configured EFT POS terminal for its result, and writes the updated list to a matching response
 * file before deleting the request. HandlePreloaded wraps the work in EftActivity.Begin and End.
 * The core loop copies COMPLETED, transaction id, refund reference, amount and tip from each
 * terminal's SaleResponse onto the item. For successful sales with a tip, it also writes the tip
 * to the restaurant ticket through DbService.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IxviRo.EftPos;
using IxviRo.ICG;
using IxviRo.Parochos;
using IxviRo.Services;

namespace IxviRo
{
    public static class PreloadedHandler
    {
        public static void HandlePreloaded(string fileName)
        {
            EftActivity.Begin();
            try
            {
                HandlePreloadedCore(fileName);
            }
            finally
            {
                // Runs in finally, so End is reached after Begin however the core returns.
                EftActivity.End();
            }
        }

        private static void HandlePreloadedCore(string fileName)
        {
            try
            {
                Logger.Debug($"Handling preloaded transactions from {fileName}");

                Settings settings = Settings.Load();

                // The lambda receives the file name and deserializes the file's whole text. The
                // list it returns is the one mutated below and serialized back into the response.
                var preloadedObjects = fileName.ReadWhileWritten(f => JsonConvert.DeserializeObject<List<ICGPreloadedTransaction>>(File.ReadAllText(f)));

                foreach (var preloadedTransaction in preloadedObjects)
                {
                    // Terminal ids are compared exactly as they appear in the file. An item whose
                    // terminal has no settings entry is marked not completed and skipped.
                    var settingsTerminal = settings.EftPosSettings.FirstOrDefault(x => x.TerminalId == preloadedTransaction.IDTERMINAL);
                    if (settingsTerminal != null)
                    {
                        Logger.Debug($"Processing preloaded transaction for terminal {preloadedTransaction.IDTERMINAL}");



                        SaleResponse saleResponse = EftPosFactory
                            .CreateEftPosDevice(settingsTerminal, settings.IsDemo)
                            .GetPreloaded(preloadedTransaction.UIDREQPAYMENT);


                        // 9999 terminal null response, preloaded has been done already
                        if (saleResponse.status == "9999")
                        {
                            preloadedTransaction.COMPLETED = true;
                        }
                        else if (saleResponse.status == "00")
                        {
                            // The code treats status "00" as a finished sale and copies the
                            // terminal's fields onto the item.
                            preloadedTransaction.COMPLETED = true;
                            preloadedTransaction.TRANSACTIONID = saleResponse.aadeTransactionId;
                            preloadedTransaction.REFUNDREFERENCE = saleResponse.refundReference;
                            IFormatProvider culture = new CultureInfo("en-US", true);
                            // Amount is parsed with en-US rules, so a dot is the decimal
                            // separator; for example, "12.50" gives 12.50.
                            preloadedTransaction.AMOUNT = decimal.Parse(saleResponse.amount, culture);
                            preloadedTransaction.TIPAMOUNT = Convert.ToDecimal(saleResponse.tipAmount);
                            // TIPAMOUNT keeps the terminal value as received, while tip is divided
                            // by 100 for the ticket; for example, 250 gives 2.50.
                            decimal tip = (Convert.ToDecimal(saleResponse.tipAmount) / 100);

                            // Add tip to the Paper ticket - Front Restaurant - TIQUETSCAB/TIQUETSPAG
                            if (saleResponse.tipAmount > 0)
                            {
                                try
                                {
                                    // EXTERNALSYSTEMID is the ticket's GUIDVENTA or a legacy
                                    // SERIE_NUMERO_timestamp id.
                                    string[] externalIdSplit = preloadedTransaction.EXTERNALSYSTEMID.Split('_');
                                    var dataService = new DbService(settings.DbServer, settings.DbName, settings.DbUsername, settings.DbPassword);
                                    int written;
                                    if (externalIdSplit.Length > 1)
                                        written = dataService.UpdateFrontRestTips(tip, externalIdSplit[0], externalIdSplit[1]);
                                    else
                                        written = dataService.UpdateFrontRestTipsByGuid(tip, preloadedTransaction.EXTERNALSYSTEMID);
                                    // A count of zero or less means no ticket row was updated, and
                                    // this is only logged. A tip failure never changes the item's
                                    // COMPLETED value, because the catch is local.
                                    if (written <= 0)
                                        Logger.Info($"Tip {tip} was not written to ticket {preloadedTransaction.EXTERNALSYSTEMID}");
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(ex);
                                }
                            }

                        }
                        else
                        {
                            preloadedTransaction.COMPLETED = false; // user can try again
                        }
                    }
                    else
                    {
                        preloadedTransaction.COMPLETED = false;
                        Logger.Debug($"No settings found for terminal {preloadedTransaction.IDTERMINAL}");
                    }

                }

                // Serialize the updated object to JSON
                string outFileName = fileName.Replace("REQUEST", "RESPONSE");
                string jsonString = JsonConvert.SerializeObject(preloadedObjects, Formatting.Indented);
                Logger.Debug($"Writing preloaded response: {jsonString}");

                // The response path swaps "REQUEST" for "RESPONSE"; for example, X_REQUEST.json
                // becomes X_RESPONSE.json. The request file is deleted only after the response has
                // been written.
                File.WriteAllText(outFileName, jsonString);
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch (Exception ex)
            {
                // Any exception that reaches here, including a failed amount parse, ends the whole
                // batch. It is logged, no response file is written and the request file stays in
                // place.
                Logger.Error(ex);
            }
        }
    }
}
