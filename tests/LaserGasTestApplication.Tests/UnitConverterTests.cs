/*
 * Checks conversion from ppb into each unit with leakage coefficient 2, to four decimals.
 */
using Xunit;

namespace LaserGasTestApplication.Tests
{
    public class UnitConverterTests
    {
        [Theory]
        [InlineData("ppb", 730f, 730f)]
        [InlineData("ppm", 730f, 0.73f)]
        [InlineData("g/year", 730f, 1460f)]
        [InlineData("g/mon", 730f, 121.66667f)]
        [InlineData("g/week", 730f, 28f)]
        [InlineData("g/day", 730f, 4f)]
        public void ConvertsFromPpbWithTheLeakageCoefficient(string units, float ppb, float expected)
        {
            UnitConverter.LeakageCoeff = 2;
            // From 1460 g/year, the expected values equal 1460/12 per month, 1460/365 per day and
            // 1460 × 7/365 per week.
            Assert.Equal(expected, UnitConverter.Convert(ppb, "ppb", units), 4);
        }
    }
}
