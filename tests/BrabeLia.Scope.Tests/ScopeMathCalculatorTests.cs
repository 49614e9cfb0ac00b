/*
 * Checks that ScopeMathCalculator.Calc evaluates formulas over two channels of unequal length, and
 * that bad formulas give an empty result and fail ValidateFormula.
 */
using System.Collections.Generic;
using BrabeLia.Scope.ScopeApp.Modules.Scope.Models.MathChannel;
using Xunit;

namespace BrabeLia.Scope.Tests
{
    public class ScopeMathCalculatorTests
    {
        /// <summary>
        /// CH1 has three samples and CH2 has two, so with a record length of 3 every result's third
        /// sample is NaN.
        /// </summary>
        private static readonly List<List<double>> waveData = new List<List<double>>
        {
            new List<double> { 1, -2, 3 },
            new List<double> { 4, 5 },
        };

        /// <summary>
        /// Worked examples: CH1+CH2*2 gives 1+4*2 = 9 and -2+5*2 = 8. -CH1^2 negates after
        /// squaring, so -1+4%3 = 0. logn(CH2-CH1+5,2) gives logn(8,2) = 3.
        /// </summary>
        [Theory]
        [InlineData("CH1+CH2*2", new[] { 9.0, 8.0 })]
        [InlineData("(CH1+CH2)*2", new[] { 10.0, 6.0 })]
        [InlineData("-CH1^2+CH2%3", new[] { 0.0, -2.0 })]
        [InlineData("logn(CH2-CH1+5,2)", new[] { 3.0, 3.5849625007211561 })]
        [InlineData("if(CH1>0,1,-1)*max(CH1,CH2)", new[] { 4.0, -5.0 })]
        [InlineData("abs(CH1)+(CH1<=CH2)*CH2-floor(pi)", new[] { 2.0, 4.0 })]
        public void FormulasOfTheUsageTextAreCalculated(string formula, double[] expected)
        {
            var result = ScopeMathCalculator.Calc(formula, waveData, 3);

            Assert.Equal(3, result.Count);
            Assert.Equal(expected[0], result[0], 12);
            Assert.Equal(expected[1], result[1], 12);
            // CH2 is shorter than the record, so the last sample is NaN.
            Assert.True(double.IsNaN(result[2]));
        }

        [Theory]
        [InlineData("CH1+")]
        [InlineData("(CH1*2")]
        [InlineData("CH3")]
        [InlineData("foo(CH1)")]
        [InlineData("")]
        public void AnInvalidFormulaGivesNoData(string formula)
        {
            // An invalid formula returns an empty list instead of throwing.
            Assert.Empty(ScopeMathCalculator.Calc(formula, waveData, 3));
            Assert.False(ScopeMathCalculator.ValidateFormula(formula, 2));
        }

        [Fact]
        public void AValidFormulaValidates()
        {
            Assert.True(ScopeMathCalculator.ValidateFormula("sqrt(abs(CH1))*e", 2));
        }
    }
}
