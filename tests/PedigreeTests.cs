/*
 * Builds horse profiles from UM, HN, SK and SE records in one store, then grows a two-generation
 * pedigree tree from them. It also checks that RaceDataService caches profiles and, after
 * invalidation, rebuilds from the saved result plus only the records written since.
 */
using JraVanRaceCardViewer.Infrastructure;
using JraVanRaceCardViewer.JvLink;
using JraVanRaceCardViewer.Models;
using JraVanRaceCardViewer.Services;
using static JraVanRaceCardViewer.Tests.JvRecords;

namespace JraVanRaceCardViewer.Tests;

public class PedigreeTests
{
    [Fact]
    public async Task ProfilesFromEveryRecordTypeMakeTheTree()
    {
        // The HN rows use both layouts: a 10-digit id with an English name, and an 8-digit id in
        // the older one.
        var store = await NewStore(
            Um("2019100001", "エー", ("2010100001", "チチ"), ("2010100002", "ハハ"), ("2000100001", "チチチチ"), ("2000100002", "チチハハ"), ("2000100003", "ハハチチ")),
            Hn("2010100001", "チチ", "2000100001", "2000100002", nameEn: "Chichi"),
            Hn("19900002", "フルイ", "19900001", "19900003"),
            Sk("2019100005", "20190401", "2", "2010100001", "2010100006"),
            Se(new DateOnly(2024, 6, 1), 1, 1, "2019100007", "セイチ"));
        var log = new List<string>();
        var data = new RaceDataService(store, new JvLinkRuntimeSettings(), log.Add);

        var profiles = await data.GetProfilesAsync(default);

        // The HN's English name is merged in, while the source stays UM.
        Assert.Equal(("Chichi", "UM"), (profiles["2010100001"].NameEn, profiles["2010100001"].Source));
        Assert.Equal(("フルイ", "19900001", "19900003"), (profiles["19900002"].HorseName, profiles["19900002"].SireId, profiles["19900002"].DamId));
        // SK sex code 2 reads as 牝, and the birth date gets slashes.
        Assert.Equal(("牝", "2019/04/01", "2010100001"), (profiles["2019100005"].Sex, profiles["2019100005"].BirthDateText, profiles["2019100005"].SireId));
        Assert.Equal(("セイチ", "SE"), (profiles["2019100007"].HorseName, profiles["2019100007"].Source));
        // A depth of 2 limits the tree to grandparents.
        var tree = new PedigreeService(store).BuildPedigree(new RaceCardEntry { HorseId = "2019100001" }, profiles, 2);
        Assert.Equal(("チチ", "チチチチ", "ハハチチ"), (tree.Sire!.Profile.HorseName, tree.Sire.Sire!.Profile.HorseName, tree.Dam!.Sire!.Profile.HorseName));
        // The third generation is cut off even though records for it exist.
        Assert.Null(tree.Sire.Sire.Sire);

        // 二度目は覚えた結果を返し、作り直す時は保存した結果に、その後に書いたレコードだけを足す
        Assert.Same(profiles, await data.GetProfilesAsync(default));
        var writer = store.OpenWriter(clearExisting: false);
        await writer.WriteAsync(new JvReadRecord { Raw = Hn("2000100009", "アトカラ") }, default);
        await writer.DisposeAsync();
        // The appended HN only appears after invalidation.
        data.InvalidateProfiles();
        log.Clear();
        Assert.Equal("アトカラ", (await data.GetProfilesAsync(default))["2000100009"].HorseName);
        Assert.Contains(log, x => x.StartsWith("馬データ: 保存した結果から"));
        // The rebuild reads one new HN record and nothing else.
        Assert.Contains(log, x => x.StartsWith("馬データ読込: UM=0, SE=0, HN=1, SK=0,"));
    }
}
