namespace PrinterRepairAssistant.Core
{
    /// <summary>诊断严重程度。</summary>
    public enum IssueSeverity { Info, Warning, Critical }

    /// <summary>修复分类，用于筛选与统计。</summary>
    public enum RepairCategory { Share, Service, Driver, Diagnostic }
}
