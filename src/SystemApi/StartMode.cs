namespace PrinterRepairAssistant.SystemApi
{
    /// <summary>服务启动类型枚举。</summary>
    public enum StartMode { Auto, Manual, Disabled, Unknown }
}
