/*
 * Checks name conversion between snake_case and camelCase. The true flag capitalizes the first
 * letter, even of a single word, and PascalCase turns back into lowercase snake_case.
 */
using Xunit;

namespace PelveBex.EvveRel.Orm.Dapper.Tests
{
    public class StringUtilsTests
    {
        [Fact]
        public void NamesConvertBetweenUnderscoreAndCamelCase()
        {
            Assert.Equal("userName", StringUtils.UnderScoreToCamelCase("user_name"));
            Assert.Equal("UserName", StringUtils.UnderScoreToCamelCase("user_name", true));
            Assert.Equal("Price", StringUtils.UnderScoreToCamelCase("price", true));
            Assert.Equal("shop_item", StringUtils.CamelCaseToUnderScore("ShopItem"));
        }
    }
}
