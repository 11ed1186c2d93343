/*
 * Wraps one knowledge-base error-code entry as a repair item, and takes every IRepairItem property
 * from that entry. CheckAsync asks StepExecutor.Evaluate about each step and reports an issue that
 * lists the steps not yet applied. RepairAsync runs the steps in order through
 * StepExecutor.Execute, using the backup session shared on the context, and saves that session.
 * Describe turns a step into one display line, used both in the Impact text and in the per-step
 * action log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PrinterRepairAssistant.Core.Knowledge;
using PrinterRepairAssistant.Utils;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>把知识库里的一条「错误码条目」适配成一个可执行的修复项。</summary>
    public class KnowledgeRepair : IRepairItem
    {
        /// <summary>
        /// The wrapped entry. The constructor rejects null, so every property can read it without
        /// checks.
        /// </summary>
        private readonly ErrorCodeEntry _entry;

        public KnowledgeRepair(ErrorCodeEntry entry)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            _entry = entry;
        }

        public ErrorCodeEntry Entry { get { return _entry; } }

        public string Id { get { return _entry.Id; } }

        public string Name
        {
            // Falls back to the Id when the entry has no display name, so the title is not empty
            // as long as Id is set.
            get { return string.IsNullOrEmpty(_entry.Name) ? _entry.Id : _entry.Name; }
        }

        public string Description
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (!string.IsNullOrEmpty(_entry.Symptom)) sb.AppendLine("症状：" + _entry.Symptom);
                if (!string.IsNullOrEmpty(_entry.Cause)) sb.AppendLine("病因：" + _entry.Cause);
                // Each part is added only when present, and Trim removes the trailing line break.
                // An entry with neither symptom nor cause gives an empty string.
                return sb.ToString().Trim();
            }
        }

        public RepairCategory Category { get { return _entry.Category; } }

        public RiskLevel Risk { get { return _entry.Risk; } }

        public string Impact
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("将执行以下系统改动：");
                // Steps whose type Describe does not recognise return null and are skipped, so
                // only recognised change kinds appear in the list.
                foreach (RepairStep s in _entry.Steps)
                {
                    string line = Describe(s);
                    if (!string.IsNullOrEmpty(line)) sb.AppendLine(" · " + line);
                }
                // The extra blank line sets the risk note and the safer alternative apart from the
                // step list.
                if (!string.IsNullOrEmpty(_entry.Note)) sb.AppendLine().AppendLine("风险提示：" + _entry.Note);
                if (!string.IsNullOrEmpty(_entry.Alternative)) sb.AppendLine().AppendLine("更安全的替代方案：" + _entry.Alternative);
                return sb.ToString().Trim();
            }
        }

        /// <summary>逐条核对是否已满足；任一未满足即视为存在问题。</summary>
        public Task<IssueItem> CheckAsync(RepairContext context)
        {
            List<StepState> pending = new List<StepState>();
            foreach (RepairStep s in _entry.Steps)
            {
                // Every step is evaluated, not just up to the first unmet one, so the issue detail
                // lists all pending settings.
                StepState st = StepExecutor.Evaluate(s, context);
                if (!st.Applied) pending.Add(st);
            }
            // Null means no issue: every step is already applied. An entry with no steps also ends
            // here.
            if (pending.Count == 0) return Task.FromResult((IssueItem)null);

            StringBuilder detail = new StringBuilder();
            detail.AppendLine(_entry.Cause);
            detail.AppendLine("未满足的设置项：");
            foreach (StepState st in pending) detail.AppendLine(" · " + st.Detail);

            // Severity is Critical only for Dangerous risk and Warning otherwise. RequiresRestart
            // is true when any step has type RequireRestart, compared ignoring case.
            IssueItem issue = new IssueItem
            {
                RepairId = Id,
                Title = Name,
                Detail = detail.ToString().Trim(),
                ErrorCode = _entry.Id,
                Category = Category,
                Risk = Risk,
                Severity = Risk == RiskLevel.Dangerous ? IssueSeverity.Critical : IssueSeverity.Warning,
                RequiresRestart = _entry.Steps.Exists(s => string.Equals(s.Type, "RequireRestart", StringComparison.OrdinalIgnoreCase))
            };
            return Task.FromResult(issue);
        }

        public Task<RepairOutcome> RepairAsync(RepairContext context)
        {
            RepairOutcome outcome = new RepairOutcome();
            // Reuses a session already on the context, so several repairs in one run share one
            // backup session. Only the first repair creates it, and the session is named after
            // that repair.
            if (context.Session == null) context.Session = BackupManager.Create(Name);

            bool allOk = true;
            foreach (RepairStep s in _entry.Steps)
            {
                // Cancellation is checked before each step, so a cancel stops before the next step
                // and earlier steps stay applied. The exception also leaves the method before the
                // Save below.
                context.Token.ThrowIfCancellationRequested();
                bool ok = StepExecutor.Execute(s, context);
                // Every step gets one action line with a success or failure prefix. A step type
                // Describe does not know adds only the prefix.
                outcome.Actions.Add((ok ? "[成功] " : "[失败] ") + Describe(s));
                // 若该步允许失败（如删除已不存在的键），则不影响整体成功判定
                allOk = allOk && (ok || s.IgnoreError);
            }
            // Saved once after all steps, whether or not any failed, so the recorded changes
            // remain available for rollback.
            BackupManager.Save(context.Session);

            outcome.Success = allOk;
            outcome.RequiresRestart = true;   // 打印子系统改动后建议重启后台处理程序
            // Example: an entry named X whose 3 steps all succeed gives "「X」修复完成，共 3 个步骤". Any
            // failed step not marked IgnoreError selects the partial-failure message instead.
            outcome.Message = allOk
                ? string.Format("「{0}」修复完成，共 {1} 个步骤", Name, _entry.Steps.Count)
                : string.Format("「{0}」部分步骤失败，请查看日志与回滚记录", Name);
            Logger.Info(outcome.Message);
            return Task.FromResult(outcome);
        }

        /// <summary>把步骤对象翻译成中文描述，便于日志和弹窗展示。</summary>
        private static string Describe(RepairStep step)
        {
            // Matching ignores case because the type is lower-cased first. A null Type is treated
            // as empty, falls to default and returns null.
            switch ((step.Type ?? string.Empty).ToLowerInvariant())
            {
                case "registryset":
                    return string.Format("改写注册表 {0}\\{1} → {2} = {3}", step.Hive, step.Path, step.Name, step.Value);
                case "registrydelete":
                    return string.Format("删除注册表值 {0}\\{1} → {2}", step.Hive, step.Path, step.Name);
                case "registrybackup":
                    return string.Format("备份注册表项 {0}\\{1}", step.Hive, step.Path);
                case "registrygrant":
                    return string.Format("授予对注册表项 {0}\\{1} 的完全控制权限", step.Hive, step.Path);
                case "servicerestart":
                    return string.Format("重启服务 {0}", step.Name);
                case "servicestart":
                    return string.Format("启动服务 {0}", step.Name);
                case "serviceensure":
                    return string.Format("确保服务 {0} 自动启动并运行", step.Name);
                case "firewallgroup":
                    // Shows Group, and falls back to GroupEn when Group is null.
                    return string.Format("防火墙规则组「{0}」→ {1}", step.Group ?? step.GroupEn, step.Enable ? "启用" : "禁用");
                case "guestenable":
                    return string.Format("启用本机内置账户 {0}", step.Name ?? "guest");
                case "credentialadd":
                    // When Target is null, the literal placeholder text "{server}" is shown in its
                    // place.
                    return string.Format("添加共享服务器凭据 {0}（来宾）", step.Target ?? "{server}");
                case "credentialdelete":
                    return string.Format("清理共享服务器凭据 {0}", step.Target ?? "{server}");
                case "forceguest":
                    return "本地安全策略：本地账户的共享和安全模型 → 仅来宾";
                case "enablesmb1":
                    return "启用 SMB1 协议支持（高风险）";
                case "clearspool":
                    return "备份并清空打印后台队列文件";
                case "resetspoolcomponent":
                    return "重置打印子系统组件（会删除现有打印机对象）";
                case "command":
                    return string.Format("执行命令：{0}", step.Cmd);
                case "requirerestart":
                    return "完成后建议重启电脑";
                case "denynetworklogonguest":
                    return "本地安全策略：从「拒绝从网络访问此计算机」移除 Guest（放行来宾）";
                case "passwordprotectedsharing":
                    return "关闭「密码保护的共享」（everyoneincludesanonymous=1, restrictnullsessaccess=0, LimitBlankPasswordUse=0）";
                case "networkprivate":
                    return "把「公用」网络位置改为「专用」，放行网络发现与文件打印共享";
                case "printershareacl":
                    return "为共享打印机补充 Everyone「打印」安全权限（解决能浏览但连接被拒绝访问）";
                case "printdrivershare":
                    return "放行 print$ 驱动共享与 spool\\drivers 目录的 Everyone 读权限（客户端下载驱动用）";
                default:
                    return null;
            }
        }
    }
}
