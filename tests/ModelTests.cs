/*
 * Tests the model's rule engine, fact parsing and matching, hex geometry and chart reading, each
 * from text held in memory. A rule base is read with Read, cleared with Restart, given facts with
 * Assert and asked with Reason, which returns the concluded Fact or null; Answer runs that whole
 * sequence for the smaller rule tests. Hex coordinates and charts are read from and written to
 * text readers and writers, and their neighbour, range and box helpers are checked against small
 * hand-worked grids.
 */
using System.Globalization;
using System.IO;
using Reason;
using VELRINIX;
using Xunit;

// the readers share one static StringBuilder (Classic.StreamIO), so tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ModelTests
{
	/// <summary>
	/// Two data rules feed the rules' settings (HexSize comes out as 20 and SeaInterval as 1800).
	/// The third fires only when a Target and a Range are both asserted and the range is at most 3,
	/// and it carries the bound #t into its conclusion.
	/// </summary>
	const string RuleBase =
		"(Data Scale) => conclude (Scale 20 2 7)\n" +
		"(Data Intervals) => conclude (Intervals 30 5 6 1)\n" +
		"(Target #t), (Range #r), (<= #r 3) => conclude (Engage #t \"in range\")\n";

	[Fact]
	public void RulesReadARuleBaseAndAnswerAQuery()
	{
		Rules rules = new Rules();
		// Read reports success as a bool, so a parse failure shows up here and not later as a null
		// answer.
		Assert.True(rules.Read(new StringReader(RuleBase)));
		Assert.Equal(20, rules.HexSize);
		Assert.Equal(1800, rules.SeaInterval);

		Reason.Engine engine = rules;
		// Restart drops earlier facts: without it the Range 2 fact would still satisfy the rule in
		// the second query below.
		rules.Restart();
		rules.Assert("(Target Frigate)");
		rules.Assert("(Range 2)");
		Fact answer = engine.Reason();
		// Element 0 is the conclusion's name, 1 the value bound to #t and 2 the quoted string,
		// read without its quotes.
		Assert.Equal("Engage", answer[0].Name());
		Assert.Equal("Frigate", answer[1].StringValue());
		Assert.Equal("in range", answer[2].StringValue());

		rules.Restart();
		rules.Assert("(Target Frigate)");
		rules.Assert("(Range 5)");
		// 5 fails (<= #r 3), so no rule concludes and Reason returns null.
		Assert.Null(engine.Reason());
	}

	[Fact]
	public void FactsReadStringsAndVariables()
	{
		// #x is a variable and the quoted word must match exactly: "Carrier" against "Destroyer"
		// gives null below.
		Fact pattern = new Fact("(Hull \"Destroyer\" #x)");
		Fact fact = new Fact("(Hull \"Destroyer\" 3)");
		BindingList bindings = pattern.Match(fact, false);
		Assert.NotNull(bindings);
		Assert.Equal(3.0, bindings.Value("x").NumericValue());
		Assert.Null(pattern.Match(new Fact("(Hull \"Carrier\" 3)"), false));
	}

	// reads the rule base, asserts the facts and returns what the rules conclude
	static Fact Answer(string rule_base, params string[] facts)
	{
		Rules rules = new Rules();
		Assert.True(rules.Read(new StringReader(rule_base)));
		rules.Restart();
		foreach (string fact in facts)
			rules.Assert(fact);
		return rules.Reason();
	}

	[Fact]
	public void RulesAnswerAConclusionFollowedByAnAssert()
	{
		// ?. turns a null answer into a failed equality instead of a NullReferenceException.
		Assert.Equal("Engage", Answer("(Target #t) => conclude (Engage #t), assert (Engaged #t)\n", "(Target Frigate)")?[0].Name());
	}

	[Fact]
	public void RulesAddNumbersAndStrings()
	{
		// + sums its leading numbers and then joins strings: 10 + 5 = 15, then " nm at ", then 90,
		// giving "15 nm at 90".
		Assert.Equal("15 nm at 90", Answer("(Track) => conclude (Label (+ 10 5 \" nm at \" 90))\n", "(Track)")[1].StringValue());
	}

	[Fact]
	public void RulesReadNumbersWithAnExponent()
	{
		Assert.Equal(2.5, Answer("(Track) => conclude (Range 25e-1)\n", "(Track)")[1].NumericValue());
	}

	[Fact]
	public void FactsReadASymbolThatStartsWithADigit()
	{
		// "2nd" is bound to #t as a symbol, not read as the number 2 followed by text.
		Assert.Equal("2nd", Answer(RuleBase, "(Target 2nd)", "(Range 2)")[1].StringValue());
	}

	[Fact]
	public void RulesReadDecimalsInACommaCulture()
	{
		CultureInfo culture = CultureInfo.CurrentCulture;
		try
		{
			// de-DE uses a comma as its decimal separator, so this checks that "0.7" and "2.5" are
			// still read with a dot.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			Assert.Equal(0.7, Answer("(Loiter) => conclude (Speed 0.7)\n", "(Loiter)")[1].NumericValue());
			Assert.Equal("Engage", Answer(RuleBase, "(Target Frigate)", "(Range 2.5)")?[0].Name());
		}
		finally
		{
			// Restoring the culture keeps the following tests from parsing under de-DE.
			CultureInfo.CurrentCulture = culture;
		}
	}

	[Fact]
	public void HexRangeAndEquality()
	{
		HexCoor a = new HexCoor(2, 3);
		Assert.True(a.Equals(new HexCoor(2, 3)));
		Assert.True(a == new HexCoor(2, 3));
		Assert.False(a == new HexCoor(3, 3));
		// Comparing with null gives false instead of throwing.
		Assert.False(a == null);
		Assert.Equal(0, HexCoor.Range(a, a));
		// odd columns lie half a hex lower: (3,3) and (3,2) both touch (2,3)
		Assert.Equal(1, HexCoor.Range(a, new HexCoor(3, 3)));
		Assert.Equal(1, HexCoor.Range(a, new HexCoor(3, 2)));
		Assert.Equal(2, HexCoor.Range(a, new HexCoor(3, 4)));
		// Five columns along a row is a range of 5, and four rows down one column is a range of 4.
		Assert.Equal(5, HexCoor.Range(new HexCoor(0, 0), new HexCoor(5, 0)));
		Assert.Equal(4, HexCoor.Range(new HexCoor(0, 0), new HexCoor(0, 4)));
		Assert.Equal(DirectionValue.DownRightDir, Direction.FromTo(a, new HexCoor(3, 3)));

		StringWriter ostr = new StringWriter();
		Assert.True(a.Write(ostr));
		HexCoor b = new HexCoor(-1, -1);
		Assert.True(b.Read(new StringReader(ostr.ToString())));
		Assert.Equal(a, b);
		// Empty input makes Read fail rather than leave b unchanged and return true.
		Assert.False(b.Read(new StringReader("")));
	}

	[Fact]
	public void VerticalSegmentMeetsASlopedSegmentOnlyWithinBothExtents()
	{
		// y = x crosses x = 0 at (0,0), inside the vertical segment but left of the sloped one
		Assert.False(Direction.SegmentIntersects(0, -1, 0, 1, 1, 1, 2, 2));
		Assert.False(Direction.SegmentIntersects(1, 1, 2, 2, 0, -1, 0, 1));
		// This line runs from (-1,-1) to (2,2) and so passes through (0,0) inside both segments.
		Assert.True(Direction.SegmentIntersects(0, -1, 0, 1, -1, -1, 2, 2));
	}

	[Fact]
	public void ChartReadsItsHexesAndTables()
	{
		// A 2 by 2 chart with a one-entry depth table and a two-entry clutter table, followed by
		// four hex lines.
		string text = "2 2\n1\n0 0 255 Deep\n2\n0 0 0 None\n90 90 90 Heavy\n" +
			"0 0 1\n1 2 30\n0 0 0\n0 0 0\n";
		Chart chart = new Chart(null);
		Assert.True(chart.Read(new StringReader(text)));
		Assert.Equal(2, chart.Width);
		Assert.Equal(2, chart.Height);
		Assert.Equal("Deep", chart.Depth[0].Name);
		Assert.Equal("Heavy", chart.Clutter[((SeaHex)chart.Area(new HexCoor(0, 0))).Clutter].Name);
		Assert.True(chart.Area(new HexCoor(0, 1)).IsLand);
		Assert.True(chart.Area(new HexCoor(1, 1)).IsWater);

		HexCoor next = new HexCoor(-1, -1);
		// IsHex writes the neighbour into next and returns false when that neighbour is off the
		// chart, as UpDir from row 0 is.
		Assert.True(chart.IsHex(DirectionValue.DownDir, new HexCoor(0, 0), ref next));
		Assert.Equal(new HexCoor(0, 1), next);
		Assert.True(chart.IsHex(DirectionValue.DownRightDir, new HexCoor(0, 0), ref next));
		Assert.Equal(new HexCoor(1, 0), next);
		Assert.False(chart.IsHex(DirectionValue.UpDir, new HexCoor(0, 0), ref next));

		int min_x, max_x, min_y, max_y;
		// A box of radius 3 around (1,1) is clamped to the chart's columns and rows 0 to 1.
		chart.MakeBox(new HexCoor(1, 1), 3, out min_x, out max_x, out min_y, out max_y);
		Assert.Equal(new[] { 0, 1, 0, 1 }, new[] { min_x, max_x, min_y, max_y });

		// An empty clutter table and too few hex lines make Read return false.
		Assert.False(new Chart(null).Read(new StringReader("2 2\n1\n0 0 255 Deep\n0\n0 0 1\n")));
	}
}
