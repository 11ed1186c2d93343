/*
 * Abstract base for hand-written repair items. Subclasses supply Id, Name, Category, Risk,
 * CheckAsync and RepairAsync. The helpers here let them share the context's backup session and
 * build outcomes and issues stamped with their own Id, Category and Risk.
 */
using System.Threading.Tasks;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// 自定义（复杂）修复项的基类。简单项请使用 KnowledgeRepair + 知识库 + RepairItemRegistry，
    /// 见 RepairItemRegistry.cs 文件头注释。
    /// </summary>
    public abstract class RepairItemBase : IRepairItem
    {
        public abstract string Id { get; }

        public abstract string Name { get; }

        /// <summary>
        /// Optional display texts default to empty strings rather than null.
        /// </summary>
        public virtual string Description { get { return string.Empty; } }

        public virtual string Impact { get { return string.Empty; } }

        public abstract RepairCategory Category { get; }

        public abstract RiskLevel Risk { get; }

        public abstract Task<IssueItem> CheckAsync(RepairContext context);

        public abstract Task<RepairOutcome> RepairAsync(RepairContext context);

        /// <summary>获取本次会话的备份会话（首次调用时创建）。</summary>
        protected BackupSession EnsureSession(RepairContext context)
        {
            // Created lazily and named after the first repair that needs it; later repairs on the
            // same context reuse this session.
            if (context.Session == null) context.Session = BackupManager.Create(Name);
            return context.Session;
        }

        protected RepairOutcome Done(string message, bool requiresRestart = false)
        {
            return new RepairOutcome { Success = true, Message = message, RequiresRestart = requiresRestart };
        }

        protected RepairOutcome Failed(string message)
        {
            // Failure outcomes leave RequiresRestart at its default value.
            return new RepairOutcome { Success = false, Message = message };
        }

        protected IssueItem Issue(string title, string detail, IssueSeverity severity)
        {
            // ErrorCode is not set here, unlike the issues built by KnowledgeRepair.
            return new IssueItem
            {
                RepairId = Id,
                Title = title,
                Detail = detail,
                Category = Category,
                Risk = Risk,
                Severity = severity
            };
        }
    }
}
