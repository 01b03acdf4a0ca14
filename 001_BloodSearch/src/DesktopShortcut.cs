/*
 * Offers to create a desktop shortcut to the running executable, or to retarget one that points
 * elsewhere. Offer finds the exe path and desktop folder, then reads one stored answer from
 * UiStateStore so that each question is asked only once. That answer is "created", "declined", or
 * "keep:" followed by the exe path. ReadTarget and Create both drive the WScript.Shell COM object
 * through late binding. Exceptions are caught and passed to the log callback instead of being
 * thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using JraVanRaceCardViewer.Infrastructure;

namespace BloodSearch
{
    /// <summary>
    /// デスクトップに起動用ショートカットがあるか確かめて、要れば作る。
    /// フォルダから直接起動できるので、ショートカットは作らなくてもいい。
    /// 作るかどうかは最初の一度だけ聞き、別の場所を指すショートカットがあれば付け替えるか聞く。
    /// </summary>
    internal static class DesktopShortcut
    {
        private const string StateKey = "BloodSearchDesktopShortcut";
        private const string ShortcutName = "血統検索ツール.lnk";

        public static void Offer(Window owner, Action<string> log)
        {
            try
            {
                // MainModule can be null, which leaves no target for the shortcut, so the method
                // quietly returns.
                var exe = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(exe)) return;

                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop)) return;

                var path = Path.Combine(desktop, ShortcutName);

                var asked = UiStateStore.GetValue(StateKey);

                if (File.Exists(path))
                {
                    // もう同じ場所を指していれば何もしない。
                    // 別の場所を指していたら、聞く。
                    // 前すでに聞いて「そのままにしておく」と答えたものだけは触らない。
                    var current = ReadTarget(path);
                    // Windows file paths are compared without case, so C:\Tools\BloodSearch.exe
                    // and c:\tools\bloodsearch.exe count as the same target.
                    if (string.Equals(current, exe, StringComparison.OrdinalIgnoreCase)) return;
                    // The keep answer is tied to this exe path, so running a copy from a different
                    // folder asks again.
                    if (asked == "keep:" + exe) return;

                    if (MessageBox.Show(owner,
                        "デスクトップの「血統検索ツール」は、別の場所の BloodSearch を開きます。\n\nいま: " + current
                        + "\nこれ: " + exe
                        + "\n\nこのフォルダの BloodSearch を開くように付け替えますか？",
                        "ショートカット", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        Create(path, exe);
                        UiStateStore.SetValue(StateKey, "created");
                        log("デスクトップのショートカットを付け替えました。");
                    }
                    else
                    {
                        UiStateStore.SetValue(StateKey, "keep:" + exe);
                    }
                    return;
                }

                // ショートカット自体が無い。直接 exe から起動できるのだから、
                // 要るかどうかは本人に聞くのが筋で、用意して当たり前ではない。
                // いちいち聞くのも煩わしいので最初の一度だけ。

                if (!string.IsNullOrEmpty(asked)) return;

                // Any stored answer suppresses this question, including a "keep:" left over from a
                // shortcut that has since been deleted.
                if (MessageBox.Show(owner,
                    "デスクトップにショートカットを作りますか？\n\n"
                    + "作らなくても、このフォルダの BloodSearch.exe から起動できます。\n"
                    + "この質問は最初の1回だけです。",
                    "ショートカット", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Create(path, exe);
                    UiStateStore.SetValue(StateKey, "created");
                    log("デスクトップにショートカットを作りました。");
                }
                else
                {
                    UiStateStore.SetValue(StateKey, "declined");
                }
            }
            catch (Exception ex)
            {
                log("デスクトップのショートカットを作れませんでした: " + ex.Message);
            }
        }

        /// <summary>
        /// Save writes over any shortcut already at path, which is how retargeting works. The icon
        /// index 0 picks the first icon in the exe.
        /// </summary>
        private static void Create(string path, string exe)
        {
            // WScript.Shell を late binding で使う。
            // COM参照を足すと配布物が .NET の都合で肥る。
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = exe;
            link.WorkingDirectory = Path.GetDirectoryName(exe);
            link.IconLocation = exe + ",0";
            link.Description = "血統検索ツール BloodSearch";
            link.Save();
        }

        private static string ReadTarget(string path)
        {
            try
            {
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
                dynamic link = shell.CreateShortcut(path);
                // A failed read or a null target gives "", which never equals the exe path, so an
                // unreadable shortcut leads to the retarget question.
                return (string)link.TargetPath ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
