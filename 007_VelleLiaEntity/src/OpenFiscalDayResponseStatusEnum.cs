/*
 * Outcome of opening a fiscal day; None (0) is the default value.
 */
namespace VelleLia.Entity
{
    public enum OpenFiscalDayResponseStatusEnum
    {
        None = 0,
        ContinueAfterWindowClosed = 1,
        ConfirmToContinue = 2,
        CannotContinueAfterWindowClose = 3
    }
}
