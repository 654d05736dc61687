/*
 * Lists the states a transmission can be in and the kinds of error it can end with.
 */
namespace IxviRo.Parochos
{
    public enum TransmissionStatus
    {
        Pending = 0,
        Retry = 1,
        Manual = 2,
        Done = 3,
        DryRun = 4,
        BeforeStart = 5
    }

    public enum TransmissionErrorKind
    {
        Technical = 0,
        RateLimited = 1,
        AlreadyExists = 2,
        PointOfService = 3,
        Business = 4
    }
}
