/*
 * Checks that Read fills the static DevMode, DfuMode and Path, and that a later Read clears them.
 */
using UpdateFirmware;
using Xunit;

namespace UpdateFirmware.Tests
{
    public class ApplicationArgumentsTests
    {
        [Fact]
        public void ReadsOptionsAndTheFirmwarePath()
        {
            // Options match in any letter case, and the extra word after -dfu leaves the path
            // unchanged.
            ApplicationArguments.Read(new[] { "-DEV", "firmware/1.2.0.nfp", "-dfu", "other" });

            Assert.True(ApplicationArguments.DevMode);
            Assert.True(ApplicationArguments.DfuMode);
            Assert.Equal("firmware/1.2.0.nfp", ApplicationArguments.Path);

            ApplicationArguments.Read(new string[0]);

            Assert.False(ApplicationArguments.DevMode);
            Assert.False(ApplicationArguments.DfuMode);
            Assert.Null(ApplicationArguments.Path);
        }
    }
}
