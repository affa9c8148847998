/*
 * Shared enums for a product's check outcome and the severity of an operation log entry.
 */
namespace JALNENIA.Prohibited.Check.Models
{
    public enum ProductCheckStatus
    {
        Pending = 0,
        Passed = 1,
        Blocked = 2,
        Unknown = 3,
        Error = 4,
        NeedsConfirmation = 5,
    }

    public enum OperationLogLevel
    {
        Information = 0,
        Success = 1,
        Warning = 2,
        Error = 3,
    }
}
