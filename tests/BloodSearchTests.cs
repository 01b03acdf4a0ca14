/*
 * Searches the runners of one stored race for blood conditions. SearchOnStore writes one race with
 * two runners and their ancestor records, loads the cards and horse profiles through
 * RaceDataService, and returns a function from conditions to the names of matching runners. The
 * tests vary position, generation scope, crosses, exclusion and spellings.
 */
using JraVanRaceCardViewer.Infrastructure;
using JraVanRaceCardViewer.Models;
using JraVanRaceCardViewer.Services;
using static JraVanRaceCardViewer.Tests.JvRecords;

namespace JraVanRaceCardViewer.Tests;

public class BloodSearchTests
{
    private static readonly DateOnly Day = new(2024, 6, 1);
    /// <summary>
    /// The same ancestor, placed twice in エー's record and once in ビー's.
    /// </summary>
    private static readonly (string, string) X = ("2000100001", "エックス");

    /// <summary>
    /// Ancestor blocks run breadth-first: sire, dam, sire's sire, sire's dam, dam's sire, dam's
    /// dam, then the eight third-generation slots.
    /// </summary>
    private static async Task<Func<BloodSearchCondition[], string[]>> SearchOnStore()
    {
        // エーは父サイアー・母父ダムサイアーで、エックスを父父と母父父に持つ。ビーは父が同じで母父が違う
        var store = await NewStore(
            Ra(Day, 1, "テスト"), Se(Day, 1, 1, "2019100001", "エー"), Se(Day, 1, 2, "2019100002", "ビー"),
            Um("2019100001", "エー", ("2010100001", "サイアー"), ("2010100002", "ダムワン"), X, ("2000100002", "ピーエム"),
                ("2000100003", "ダムサイアー"), ("2000100004", "エムエム"), ("1990100001", "ピーピーピー"), ("1990100002", "ピーピーエム"),
                ("1990100003", "ピーエムピー"), ("1990100004", "ピーエムエム"), X, ("1990100005", "エムピーエム"), ("1990100006", "エムエムピー")),
            Um("2019100002", "ビー", ("2010100001", "サイアー"), ("2010100003", "ダムツー"), X, ("2000100002", "ピーエム"),
                ("2000100005", "ベツノダムサイアー")));
        var data = new RaceDataService(store, new JvLinkRuntimeSettings());
        var cards = await data.LoadFromStoreAsync(Day, Day, default);
        // The search gets the pedigree service and every stored profile, so ancestors can be
        // followed past a runner's own record.
        var search = new BloodSearchService(new PedigreeService(store), await data.GetProfilesAsync(default));
        return conditions => search.Search(cards, conditions).Select(x => x.HorseName).ToArray();
    }

    /// <summary>
    /// Scope defaults to five generations.
    /// </summary>
    private static BloodSearchCondition C(string blood, AptitudePositionKind position, int scope = 5) => new() { Blood = blood, Position = position, Scope = scope };

    [Fact]
    public async Task EachPositionFindsTheRunnersThatHoldTheBloodThere()
    {
        var search = await SearchOnStore();

        // Both runners share the sire id.
        Assert.Equal(new[] { "エー", "ビー" }, search([C("サイアー", AptitudePositionKind.Sire)]));
        Assert.Equal(new[] { "エー" }, search([C("ダムサイアー", AptitudePositionKind.DamSire)]));
        // エックス is the sire's sire of both runners.
        Assert.Equal(new[] { "エー", "ビー" }, search([C("エックス", AptitudePositionKind.SireLine)]));
        // MMP names dam's dam's sire, the thirteenth block in エー's record.
        Assert.Equal(new[] { "エー" }, search([C("エムエムピー", AptitudePositionKind.ExactPath) with { ExactPath = "MMP" }]));
        // ピーピーピー sits in the third generation, beyond a scope of 2.
        Assert.Empty(search([C("ピーピーピー", AptitudePositionKind.Anywhere, scope: 2)]));
        // ビー's own record stops at the second generation, so its hit shows the shared sire's
        // ancestry being filled in from エー's record.
        Assert.Equal(new[] { "エー", "ビー" }, search([C("ピーピーピー", AptitudePositionKind.Anywhere)]));
    }

    [Fact]
    public async Task CrossesExcludesAndSpellingsNarrowTheHits()
    {
        var search = await SearchOnStore();
        // エー holds エックス on the sire side and, through the dam's sire, on the dam side, while ビー
        // holds it only on the sire side.
        var cross = C("エックス", AptitudePositionKind.Cross) with { BothSides = true };

        Assert.Equal(new[] { "エー" }, search([cross]));
        // エックス appears only twice in エー's pedigree, so a minimum of 3 fails.
        Assert.Empty(search([cross with { MinCount = 3 }]));
        Assert.Equal(new[] { "ビー" }, search([C("サイアー", AptitudePositionKind.Sire), C("ダムサイアー", AptitudePositionKind.DamSire) with { Exclude = true }]));
        // The English spelling alone finds nothing, and the alternate spelling supplies the stored
        // name.
        Assert.Equal(new[] { "エー", "ビー" }, search([C("Sire", AptitudePositionKind.Sire) with { OtherSpellings = ["サイアー"] }]));
        // A lone excluding condition drops every runner that holds the blood.
        Assert.Empty(search([C("サイアー", AptitudePositionKind.Sire) with { Exclude = true }]));
    }
}
