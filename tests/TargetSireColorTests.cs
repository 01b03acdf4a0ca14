/*
 * Loads a Shift-JIS group file of sire names and colours, then looks names up and reloads after
 * the file changes.
 */
using System.Text;
using JraVanRaceCardViewer.Services;

namespace JraVanRaceCardViewer.Tests;

public class TargetSireColorTests
{
    [Fact]
    public void GroupsGiveNameAndColoursAndReloadWhenTheFileChanges()
    {
        var folder = JvRecords.NewFolder();
        var path = Path.Combine(folder, TargetSireColorService.DefaultFileName);
        var sjis = Encoding.GetEncoding(932);
        // Rows start with a group number, and @T sets the title, @C the colour, while quotes
        // around a name are allowed.
        File.WriteAllLines(path, ["1,@T米国型", "1,ストームキャット", "1,@C0000FF", "2,@CFFFF00", "2,\"サンデーサイレンス\"", "3,@T色なし", "3,ノーカラー"], sjis);
        var colors = new TargetSireColorService(null, folder);

        colors.ReloadIfChanged();

        // 色は BGR の順で書かれる。暗い背景には白い字
        Assert.Equal(new TargetSireMatch("米国型", "#FF0000", "#FFFFFF"), colors.Find("ストーム キャット"));
        // An untitled group gets a numbered default name.
        Assert.Equal(new TargetSireMatch("区分 2", "#00FFFF", "#000000"), colors.Find("サンデーサイレンス"));
        // A group without a colour matches nothing.
        Assert.Null(colors.Find("ノーカラー"));

        File.WriteAllLines(path, ["1,@T米国型", "1,@C0000FF", "1,エーピーインディ"], sjis);
        colors.ReloadIfChanged();
        // After the reload, names from the old file are gone.
        Assert.Null(colors.Find("ストームキャット"));
        Assert.NotNull(colors.Find("エーピーインディ"));
    }
}
