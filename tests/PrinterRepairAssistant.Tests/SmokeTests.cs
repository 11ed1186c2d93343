using PrinterRepairAssistant.Core.Knowledge;
using Xunit;

namespace PrinterRepairAssistant.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Loads() { Assert.NotEmpty(ErrorCodeRepository.Entries); }
    }
}
