/*
 * Checks that extra aptitude conditions and scored branches parse from stored text and write back
 * unchanged, even under a culture that uses a comma as the decimal mark.
 */
using System.Globalization;
using JraVanRaceCardViewer.Models;

namespace JraVanRaceCardViewer.Tests;

public class AptitudeConditionTests
{
    [Fact]
    public void ExtraConditionsParseKeepFieldsInPlaceAndRoundTrip()
    {
        // Two conditions joined by ";": a cross of X within 9 generations, at least 3 times on
        // both sides, and an exclusion of Y as sire.
        const string text = "かつ:クロス:X:9:3:両側;除く:父:Y";
        var errors = new List<string>();

        var conditions = AptitudeExtraCondition.Parse(text, errors);

        Assert.Empty(errors);
        Assert.Equal(2, conditions.Count);
        Assert.Equal(new AptitudeExtraCondition { Blood = "X", Position = AptitudePositionKind.Cross, Scope = 9, MinCount = 3, BothSides = true }, conditions[0]);
        Assert.Equal(new AptitudeExtraCondition { Blood = "Y", Position = AptitudePositionKind.Sire, Exclude = true }, conditions[1]);
        Assert.Equal(text, AptitudeExtraCondition.ToStorage(conditions));

        // The trailing "|" leaves a single branch, and "+1.5" reads as 1.5 and writes back without
        // the bar.
        var branches = AptitudeBranch.Parse("かつ:父:X=+1.5|", errors);
        Assert.Empty(errors);
        var branch = Assert.Single(branches);
        Assert.Equal(1.5m, branch.Score);
        Assert.Equal("かつ:父:X=+1.5", branch.ToStorage());

        // 小数点がカンマの地域でも、書いた点は同じ値で読み戻せる
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        (comma.NumberFormat.NumberDecimalSeparator, comma.NumberFormat.NumberGroupSeparator) = (",", ".");
        // The culture is restored in finally so later tests on this thread are not affected.
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = comma;
        try { Assert.Equal(1.5m, AptitudeBranch.Parse(branch.ToStorage()).Single().Score); }
        finally { CultureInfo.CurrentCulture = saved; }
    }
}
