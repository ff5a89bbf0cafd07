/*
 * Calls the rule classes directly: SignCaller's replicate rules, Interval bounds,
 * CommandLineArguments parsing, and the Minus formula with missing Cts.
 */
using System.Collections.Generic;
using Xunit;

namespace Pelmemex.BioMark.BiomarkC19I.Tests
{
    /// <summary>
    /// The rules that the interpretation jobs rest on, called directly.
    /// </summary>
    public class RuleTests
    {
        [Theory]
        [InlineData(new[] { 20.0 }, new[] { true }, "Defined Positives", "All Negatives", Sign.Positive)]
        // "All Positives" needs every replicate: two of three is not enough.
        [InlineData(new[] { 20.0, 21.0, 999.0 }, new[] { true, true, false }, "All Positives", "All Negatives", Sign.Indetermined)]
        // "Any Negative" needs one replicate above the cutoff, not all of them.
        [InlineData(new[] { 999.0, 31.0 }, new[] { false, false }, "Defined Positives", "Any Negative", Sign.Negative)]
        public void SignCallerAppliesReplicateRules(double[] cts, bool[] calls, string positiveRule, string negativeRule, Sign expected)
        {
            // A cutoff of 32 and two required positives apply in every case.
            var assay = new InterpretiveAssay { Name = "N1", MaximumPostiveCt = 32, NumberOfPositives = 2 };

            // In the first case, "Defined Positives" calls a single replicate at 20 positive even
            // though NumberOfPositives is 2.
            Sign sign = SignCaller.GetSignFromCtsAndCalls(assay, new List<double>(cts), new List<bool>(calls), positiveRule, negativeRule);

            Assert.Equal(expected, sign);
        }

        [Theory]
        [InlineData(IntervalType.Open, 3, 999, IntervalType.Closed, 3, false)]
        [InlineData(IntervalType.Open, 3, 999, IntervalType.Closed, 999, true)]
        [InlineData(IntervalType.Closed, 1, 1, IntervalType.Closed, 1, true)]
        [InlineData(IntervalType.Closed, 0, 5, IntervalType.Open, 5, false)]
        public void IntervalHonoursOpenAndClosedEnds(IntervalType leftType, double left, double right, IntervalType rightType, double value, bool expected)
        {
            // (3,999] leaves out 3 because 3 compared with 3 gives 0 and an open end needs more
            // than 0; [0,5) leaves out 5 in the same way on the right.
            Assert.Equal(expected, new Interval<double>(left, right, leftType, rightType).Contains(value));
        }

        [Fact]
        public void CommandLineArgumentsTakeOptionsAfterTheFileNames()
        {
            // The options follow the files, and "-panel" takes MyPanel as its value, so MyPanel is
            // not counted as a third file name.
            var arguments = new CommandLineArguments(new[] { "/data/run.csv", "/data/report.csv", "-ct", "-panel", "MyPanel", "-re" });

            Assert.Equal(2, arguments.NumberOfPositionArguments);
            Assert.Equal("/data/run.csv", arguments.PositionArguments("$0"));
            Assert.Equal("/data/report.csv", arguments.PositionArguments("$1"));
            Assert.Null(arguments.PositionArguments("$2"));
            Assert.Equal("MyPanel", arguments["panel"]);
            Assert.Equal("true", arguments["ct"]);
            Assert.Equal("true", arguments["re"]);
            // An option that was never given reads null, not "false".
            Assert.Null(arguments["nvb"]);
        }

        [Fact]
        public void CommandLineArgumentsTakeALoneFlag()
        {
            var arguments = new CommandLineArguments(new[] { "-nvb" });

            Assert.False(arguments.HasPositionArguments);
            Assert.Equal("true", arguments["nvb"]);
        }

        [Theory]
        [InlineData(999.0, 27.5, 999.0)]
        [InlineData(25.0, 999.0, -999.0)]
        [InlineData(999.0, 999.0, double.NaN)]
        public void MinusFormulaMarksMissingCts(double first, double second, double expected)
        {
            var assays = new InterpretiveAssays();
            assays.Add(new InterpretiveAssay { Name = "N1" });
            assays.Add(new InterpretiveAssay { Name = "N2" });
            var formula = new Formula { Operator = "Minus", ResultSelector = "Ct", Operands = new[] { "N1", "N2" } };
            var signs = new[] { Sign.Positive, Sign.Positive };

            // With 999 marking an undetected Ct, the difference is expected to be 999 when only N1
            // is missing, -999 when only N2 is, and NaN when both are.
            var (matched, value, _) = formula.Apply(null, assays, signs, signs, new[] { first, second });

            Assert.True(matched);
            // The returned value is cast to double before it is compared.
            Assert.Equal(expected, (double)value);
        }
    }
}
