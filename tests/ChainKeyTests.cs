/*
 * Each argument string here must make ChainKey exit with code 2.
 */
using Xunit;

public class ChainKeyTests
{
    [Theory]
    [InlineData("0")]
    [InlineData("255")]
    [InlineData("key")]
    [InlineData("65 sound")]
    public void ArgumentsOutsideTheKeyRangeExit2(string arguments)
    {
        Assert.Equal(2, Programs.Run("ChainKey", arguments).Code);
    }
}
