namespace InvoiceVerify.Models
{
    /// <summary>
    /// Validation state of a queried invoice. Nono comes first, so it is the default value.
    /// </summary>
    public enum InvoiceValidateCode
    {
        Nono,
        UnkownError,
        Really,
        SameCodeAndNo,
        Success,
        PasswordError,
        NoData,
        Timeout,
        IncorrectCheckCode,
        QueryException,
        InvoiceIsRedEntry,
        InvoiceHasBeenDestroyed,
        QueryNotFound,
        Unknown,
        OutLimitOfToday,
        TodayInvoice,
        InvoiceNotFound,
        DeceptiveInformation,
    }

    /// <summary>
    /// The invoice's own state as the check reply reports it.
    /// </summary>
    public enum InvoiceSelfStatus
    {
        Unknown,
        Success,
        InvoiceIssueScarletteenStuff,
        AlreadyDestroyedInvoice,
        InvalidInvoice,
    }
}
