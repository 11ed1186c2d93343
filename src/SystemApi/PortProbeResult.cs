/*
 * Holds whether one port answered and renders it as the port, the service in parentheses and an
 * open or closed word.
 */
namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>
    /// 端口测试结果
    /// </summary>
    public class PortProbeResult
    {
        public int Port { get; set; }
        public bool Open { get; set; }
        public string Service { get; set; }

        public override string ToString()
        {
            return string.Format("{0} ({1}): {2}", Port, Service, Open ? "通" : "不通");
        }
    }
}
