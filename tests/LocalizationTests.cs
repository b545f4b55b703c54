/*
 * Checks that enum values get their display texts from the kernel's string table through three
 * routes: ToLocalizedString, Enums.GetItems display names and GetLocalizeString.
 */
using System.Linq;
using Xunit;

namespace Recar2.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void EnumTextsComeFromTheKernelStringTable()
        {
            Assert.Equal("Locating plates", ProcessUnitStage.Locate.ToLocalizedString());
            Assert.Equal("Video analysis", Enums.GetItems<MotionDetectMethod>().Single(i => i.Value == MotionDetectMethod.VideoProcessing).DisplayName);
            Assert.Equal("Block from the last decision", BlockByPrevDecisionMode.Last.GetLocalizeString(null));
        }
    }
}
