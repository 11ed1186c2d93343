/*
 * Keeps the process-wide list of repair items: a fixed list of hand-written items, followed by one
 * KnowledgeRepair for each eligible knowledge-base entry. All builds the list under a lock on
 * first use and returns the cached list after that. Reload rebuilds it. Find and ByCategory go
 * through All, so they also trigger the first build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrinterRepairAssistant.Core.Knowledge;

namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>修复项注册表。集中维护「新增一个修复项需要改的地方」。</summary>
    /// <remarks>
    /// 【新增一个知识库驱动的修复项（推荐）】
    ///   1. 向 Data/ErrorCodes.xml 写一条错误码条目（id / category / risk / Steps），
    ///      无需写代码 → 会被下面的 Build() 自动包装成 KnowledgeRepair。
    ///
    /// 【新增一个自定义（复杂）修复项】
    ///   1. 继承 Core/Repair/RepairItemBase.cs，实现 CheckAsync 与 RepairAsync；
    ///   2. 通过 context.Session.Add(type,title) 记录每一个系统改动；
    ///   3. 在本文件 Build() 方法的 items 列表中加入该实例即完成注册。
    /// </remarks>
    public static class RepairItemRegistry
    {
        /// <summary>
        /// Guards both the lazy build and Reload, so two threads cannot build at the same time.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// Null until the first call to All or Reload.
        /// </summary>
        private static List<IRepairItem> _items;   // lazy cache

        /// <summary>所有已注册的修复项（带缓存）。</summary>
        public static List<IRepairItem> All()
        {
            lock (_sync)
            {
                if (_items == null) Build();
                // Returns the cached list itself, not a copy, so all callers share one instance.
                // Reload replaces it with a new list rather than changing the old one.
                return _items;
            }
        }

        /// <summary>知识库被覆盖更新后调用一次，重新装载修复项。</summary>
        public static void Reload()
        {
            // Builds unconditionally and replaces any cached list.
            lock (_sync) { Build(); }
        }

        public static IRepairItem Find(string id)
        {
            // A null or empty id returns null without building. Otherwise the first item whose Id
            // matches ignoring case is returned, so with duplicate ids a hand-written item wins
            // because it comes earlier in the list.
            return string.IsNullOrEmpty(id) ? null : All().FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        public static List<IRepairItem> ByCategory(RepairCategory category)
        {
            // Returns a new list on each call.
            return All().Where(x => x.Category == category).ToList();
        }

        private static void Build()
        {
            // ---- 静态注册的内置修复项（复杂动作，需要手写逻辑）----
            List<IRepairItem> items = new List<IRepairItem>
            {
                new SharingDependencyRepair(),
                new BlankPasswordShareRepair(),
                new PasswordProtectedSharingRepair(),
                new Smb1ProtocolRepair(),
                // 网络访问 / 拒绝访问（仅 Guest 连共享的关键）
                new NetworkLogonRightRepair(),
                new DenyNetworkLogonGuestRepair(),
                new LmCompatibilityRepair(),
                new NtlmMinSecRepair(),
                new WindowsUpdateDisableRepair(),
                new RpcNamedPipeProtocolRepair(),
                new NetworkDiscoveryFirewallRepair(),
                new EnableGuestAccountRepair(),
                new RpcShareLinkRepair(),
                new DisableSmbClientSigningRepair(),
                new SpoolerServiceRepair(),
                new SpoolerQueueRepair(),
                new SpoolerPermissionRepair(),
                new LocalsplPermissionRepair(),
                new LprPortMonitorRepair(),
                new PrintPatchRepair(),
                new PrinterOnlineRepair(),
                new RestartSpoolerRepair(),
                new PrintProcessorRepair(),
                new DriverResidueRepair(),
                new PrintComponentResetRepair()
            };

            // ---- 由知识库自动生成的修复项（标记为 AutoScan 且 Id 非 GENERAL 者）----
            var entries = ErrorCodeRepository.Entries;
            // Entries are appended after the built-in items, in repository order.
            foreach (ErrorCodeEntry e in entries)
            {
                // Entries not marked AutoScan never become repair items here.
                if (!e.AutoScan) continue;
                if (string.Equals(e.Id, "GENERAL", StringComparison.OrdinalIgnoreCase)) continue;   // 兜底类 GENERAL 不参与批量扫描
                items.Add(new KnowledgeRepair(e));
            }

            // Assigned only after the whole list is built, so an exception while reading entries
            // leaves the previous cache in place.
            _items = items;
        }
    }
}
