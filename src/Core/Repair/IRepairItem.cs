/*
 * Contract for one repair capability. CheckAsync returns an issue or null, and RepairAsync applies
 * the change. The diagnostics engine stamps Id onto each returned issue and sorts issues by Risk
 * and Category.
 */
using System.Threading.Tasks;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// 一项可检测、可修复、可回滚的打印共享修复能力。
    /// </summary>
    public interface IRepairItem
    {
        string Id { get; }
        string Name { get; }
        string Description { get; }
        string Impact { get; }
        RepairCategory Category { get; }
        RiskLevel Risk { get; }

        /// <summary>检测是否需要修复，返回发现的问题（无问题返回 null）。</summary>
        Task<IssueItem> CheckAsync(RepairContext context);

        /// <summary>执行修复，返回是否成功及需要重启/重登录标记。</summary>
        Task<RepairOutcome> RepairAsync(RepairContext context);
    }
}
