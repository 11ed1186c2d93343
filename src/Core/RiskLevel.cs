namespace PrinterRepairAssistant.Core
{
    /// <summary>修复风险级别。</summary>
    public enum RiskLevel { Safe, Caution, Dangerous }
}
