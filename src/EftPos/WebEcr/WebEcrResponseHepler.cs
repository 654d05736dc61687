/*
 * Maps a failed WebEcrSaleResponse to a SaleResponse with status, procCode and a Greek user
 * message.
 */
namespace IxviRo.EftPos.WebEcr
{
    public static class WebEcrResponseHepler
    {
        public static SaleResponse GetFailSaleResponse(WebEcrSaleResponse webEcrSaleResponse)
        {
            var response = new SaleResponse();

            // A null response gets the fixed code "99" in both status and procCode plus a
            // no-answer message, and returns before Result is read.
            if (webEcrSaleResponse == null)
            {
                response.status = "99";
                response.procCode = "99";
                response.message = "Δεν λήφθηκε απάντηση από το τερματικό";
                return response;
            }

            // Both codes echo Result as text; for example, Result 7 gives status "7", procCode "7"
            // and the message asking to close the batch before continuing.
            response.status = webEcrSaleResponse.Result.ToString();
            response.procCode = webEcrSaleResponse.Result.ToString();
            switch (webEcrSaleResponse.Result)
            {
                case 2:
                    response.message = "Η συναλλαγή απορρίφθηκε από το σύστημα.";
                    break;
                case 3:
                    response.message = "Η συναλλαγή ακυρώθηκε από τον χρήστη του POS πριν ολοκληρωθεί.";
                    break;
                case 4:
                    response.message = "Η συναλλαγή δεν ολοκληρώθηκε.";
                    break;
                case 5:
                    response.message = "Δεν λήφθηκε αποτέλεσμα συναλλαγής από το τερματικό.";
                    break;
                case 6:
                    response.message = "Η συναλλαγή απέτυχε επειδή το POS δεν είναι διαθέσιμο για συναλλαγές αυτήν τη στιγμή.";
                    break;
                case 7:
                    response.message = "Η συσκευή POS έχει φτάσει στο όριο συναλλαγών της για το συγκεκριμένο πακέτο. Παρακαλώ κλείστε πακέτο πριν από τη συνέχιση των συναλλαγών.";
                    break;
                // Any other value, including 0 and 1, falls through to a generic unknown-error
                // message.
                default:
                    response.message = "Άγνωστο σφάλμα.";
                    break;
            }
            return response;
        }
    }
}
