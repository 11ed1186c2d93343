/*
 * Holds one ping outcome and formats it as reachable with round-trip milliseconds and address, or
 * as unreachable with the message.
 */
namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>
    /// Ping 结果
    /// </summary>
    public class PingResult
    {
        public bool Success { get; set; }
        public long RoundTrip { get; set; }
        public string Address { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return Success
                ? string.Format("可达（{0} ms，{1}）", RoundTrip, Address)
                : string.Format("不可达：{0}", Message);
        }
    }
}
