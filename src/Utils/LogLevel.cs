/*
 * Logging severities in enum order, from Debug up to Error.
 */
namespace PrinterRepairAssistant.Utils
{
    public enum LogLevel { Debug, Info, Warn, Error }
}
