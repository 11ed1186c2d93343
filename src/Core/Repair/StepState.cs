/*
 * Holds one step's applied flag and text, and composes a display line from them.
 */
namespace PrinterRepairAssistant.Core.Repair
{
    /// <summary>
    /// 单步操作的可视化状态（数据模型）。
    /// </summary>
    public class StepState
    {
        public bool Applied { get; set; }
        public string Description { get; set; }
        public string Expect { get; set; }
        /// <summary>当前实际值。</summary>
        public string Actual { get; set; }

        /// <summary>说明 = Description；设置了 Expect 时附期望/当前值对比。</summary>
        public string Detail
        {
            get
            {
                string d = Description;
                // With Expect "0" and Actual null, Detail becomes Description followed by （期望 0，当前
                // 未知）. A null or empty Expect returns Description unchanged, even if Actual is
                // set.
                if (!string.IsNullOrEmpty(Expect))
                    d += "（期望 " + Expect + "，当前 " + (Actual ?? "未知") + "）";
                return d;
            }
        }
    }
}
