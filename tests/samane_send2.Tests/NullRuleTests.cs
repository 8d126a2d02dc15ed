/*
 * Checks how System_Operation's two null rules treat input: ISNULLthennull maps empty, all-space
 * and "null" in any letter case to a null reference and returns other text unchanged, while
 * ISNULLthenZero maps empty or "NULL" to "0" and returns numeric text as given.
 */
using samane_send2;
using Xunit;

namespace samane_send2.Tests
{
    // Every invoice value goes through these two rules before it reaches the tax system.
    public class NullRuleTests
    {
        [Theory]
        [InlineData("")]
        [InlineData("   ")]
        [InlineData("null")]
        [InlineData("NuLL")]
        public void ISNULLthennull_gives_null_for_blank_and_null(string text)
        {
            Assert.Null(System_Operation.ISNULLthennull(text));
        }

        [Fact]
        public void ISNULLthennull_gives_a_value_back_as_given()
        {
            Assert.Equal("IRR", System_Operation.ISNULLthennull("IRR"));
            Assert.Equal("Steel Pipe", System_Operation.ISNULLthennull("Steel Pipe"));
        }

        /// <summary>
        /// Results are compared as strings, so "12.5" must come back exactly, not reformatted or
        /// rounded.
        /// </summary>
        [Theory]
        [InlineData("", "0")]
        [InlineData("NULL", "0")]
        [InlineData("12.5", "12.5")]
        [InlineData("700", "700")]
        public void ISNULLthenZero_gives_zero_for_blank_and_null_and_keeps_numbers(string text, string expected)
        {
            Assert.Equal(expected, System_Operation.ISNULLthenZero(text));
        }
    }
}
