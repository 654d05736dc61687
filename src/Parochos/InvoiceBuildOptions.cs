/*
 * Settings for building an invoice; the unknown-payment-as-cash limit defaults to 500.
 */
namespace IxviRo.Parochos
{
    public class InvoiceBuildOptions
    {
        public bool AsTakeAway { get; set; }

        public decimal UnknownPaymentAsCashLimit { get; set; } = 500m;
    }
}
