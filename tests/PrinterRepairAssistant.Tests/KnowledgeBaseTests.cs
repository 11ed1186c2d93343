/*
 * Checks the shipped error-code knowledge base. It covers lookup by code in hex or decimal,
 * matching by message text, the order that Resolve returns along with the general fallback, which
 * entries the repair registry exposes, and how codes are canonicalized.
 */
using System.Linq;
using PrinterRepairAssistant.Core.Diagnostics;
using PrinterRepairAssistant.Core.Knowledge;
using PrinterRepairAssistant.Core.Repair;
using Xunit;

namespace PrinterRepairAssistant.Tests
{
    public class KnowledgeBaseTests
    {
        [Fact]
        public void ShippedBase_MatchesByCodeAndKeywordAndFallsBackToGeneral()
        {
            Assert.Equal("0x0000011b", ErrorCodeRepository.FindByCode("0x11B").Id);
            Assert.Equal("0x00000005", ErrorCodeRepository.FindByCode("5").Id);
            Assert.Null(ErrorCodeRepository.FindByCode("0x12345678"));

            var byText = ErrorCodeRepository.MatchByText("连接打印机时提示：拒绝访问");
            Assert.Equal("0x00000005", byText.Single().Id);

            var resolved = ErrorCodeRepository.Resolve("0x0000052e", "用户名或密码不正确，拒绝访问");
            // Resolve puts the code match before the text match.
            Assert.Equal(new[] { "0x0000052e", "0x00000005" }, resolved.Select(e => e.Id).ToArray());

            // Text with no known keyword and no code resolves to nothing, so the general package
            // and the hint are checked on their own.
            Assert.Empty(ErrorCodeRepository.Resolve(null, "纸张卡住了"));
            var general = ErrorCodeRepository.Fallback();
            Assert.Equal("共享连通性通用修复套餐", general.Name);
            Assert.Contains(general.Steps, s => s.Type == "FirewallGroup" && s.GroupEn == "File and Printer Sharing");
            Assert.StartsWith("未匹配到已知错误码", DiagnosticsEngine.MatchingHint(null, "纸张卡住了"));
        }

        [Fact]
        public void Registry_WrapsOnlyScannableEntriesAndHoldsTheCustomItems()
        {
            Assert.NotNull(RepairItemRegistry.Find("0x00000bcb"));
            Assert.NotNull(RepairItemRegistry.Find("0x0000052e"));
            Assert.Null(RepairItemRegistry.Find("0x00000709"));
            // Find returns null for some knowledge ids, 0x00000709 and GENERAL among them. Custom
            // items are found by their own ids in any letter case.
            Assert.Null(RepairItemRegistry.Find("GENERAL"));
            Assert.IsType<PrintPatchRepair>(RepairItemRegistry.Find("SERVICE_PRINT_PATCH_709"));
            Assert.IsType<LprPortMonitorRepair>(RepairItemRegistry.Find("service_lpr_monitor"));
        }

        [Fact]
        public void Canonicalize_UnifiesHexAndDecimalAndKeepsTextLowercase()
        {
            Assert.Equal("0x0000011B", ErrorCodeEntry.Canonicalize(" 0x11b "));
            // Hex and decimal input both become 0x plus eight uppercase hex digits. Input that is
            // not a number, including a bad hex string, is only lowercased, and empty input gives
            // null.
            Assert.Equal("0x0000011B", ErrorCodeEntry.Canonicalize("283"));
            Assert.Equal("error_access_denied", ErrorCodeEntry.Canonicalize("ERROR_ACCESS_DENIED"));
            Assert.Equal("0xzz", ErrorCodeEntry.Canonicalize("0xZZ"));
            Assert.Null(ErrorCodeEntry.Canonicalize(""));
        }
    }
}
