/*
 * Holds two fixed sets of settings-screen text, one Japanese and one English, and hands callers
 * the matching set for a language code, falling back to Japanese for any code other than "en". The
 * option builders take whichever set was chosen and pair fixed lowercase keys with that set's
 * labels. A stored key such as "dark" therefore stays the same when the language changes, and only
 * its label is swapped. Callers pick a set first and pass it to each builder. The sets themselves
 * are shared, created once and never rebuilt.
 */
using System;
using System.Collections.ObjectModel;

namespace WorldWatch.App;

public static class UiTextCatalog
{
    /// <summary>
    /// Arguments bind by position to UiTextSet's constructor, so each entry's place decides which
    /// property it fills. Both sets pass 101 strings in the same order. Inserting, removing or
    /// swapping one entry here without doing the same in the English set shifts every later label
    /// onto the wrong property. Repeated texts such as the tab names, the two ON/OFF pairs and the
    /// doubled trial message fill separate parameters and must stay, even though they look
    /// redundant.
    /// </summary>
    static readonly UiTextSet Japanese = new(
        "世界時計ライブマップ 設定",
        "世界時計ライブマップ 2026",
        "世界時計ライブマップ（Lumora Works）",
        "情報表示選択",
        "都市選択",
        "ウィンドウエリア選択",
        "情報表示選択",
        "都市選択",
        "ウィンドウエリア選択",
        "言語",
        "設定画面のテーマ",
        "時計の表示方法",
        "都市バー時計と都市まとめ時計のどちらか一方を選びます。",
        "都市バー時計",
        "都市まとめ時計",
        "都市バー時計を表示",
        "世界時計まとめウィンドウを表示",
        "ウィンドウの大きさ",
        "小さい / 大きい は 都市バー・都市まとめ・海外安全情報・為替ウィンドウ に適用されます。",
        "① 小さく",
        "② 大きく",
        "表示する都市",
        "東京は固定表示です。残り29都市から9都市を選択します。",
        "追加選択 {0} / 9",
        "左の地図で位置を確認し、下の都市名ボタンで選択します。",
        "選択中: {0}",
        "固定",
        "為替情報 : 欧州参考レート",
        "リアルタイムではありません。欧州時間で平日に一度更新します。参考程度にしてください。\n為替ウィンドウの位置はウィンドウエリア選択タブで変更します。",
        "オン",
        "オフ",
        "海外安全情報",
        "国別ペイントと海外安全情報ウィンドウの表示方法を選びます。\n※ 一部地域のみ対象の安全情報も、国単位で表示される場合があります。",
        "自動起動",
        "初回起動時に自動で有効になります。不要な場合はここでオフにできます。\n最小化または閉じると通知領域に常駐し、設定はトレイアイコンから開けます。",
        "オン",
        "オフ",
        "ライセンス認証",
        "認証状態と購入導線を表示します。",
        "ライセンスキー入力",
        "世界時計ライブマップ 2026 Ver.1.0",
        "試用中です",
        "試用中です",
        "認証済み",
        "試用期限切れ",
        "ライセンス認証で全機能をご利用いただけます",
        "ライセンスキーを入力してください",
        "WM26-XXXX-XXXX-XXXX",
        "認証",
        "キャンセル",
        "ライセンスキーの形式が正しくありません",
        "ライセンスキーが見つかりません",
        "ライセンス認証サーバーに接続できません",
        "ライセンス認証に失敗しました",
        "ライセンス認証が完了しました。",
        "Vectorで購入",
        "A. 国別ペイントのみ",
        "B. 国別ペイント + ウィンドウ",
        "C. ウィンドウのみ",
        "D. 両方なし",
        "起動時に前回表示を復元",
        "ウィンドウ表示位置",
        "地図上のウィンドウをドラッグして配置します。\nウィンドウは重なる位置には置けません。",
        "時計位置を選択",
        "時計位置を選択中",
        "海外安全情報位置を選択",
        "海外安全情報位置を選択中",
        "為替位置を選択",
        "為替位置を選択中",
        "時計: X {0}% / Y {1}%",
        "海外安全情報: X {0}% / Y {1}%",
        "為替: X {0}% / Y {1}%",
        "時計",
        "海外安全情報",
        "為替",
        "設定を保存",
        "壁紙を開始",
        "壁紙を停止",
        "クレジット",
        "地図画像提供: NASA Visible Earth",
        "安全情報出典: 外務省 海外安全情報オープンデータ",
        "Lumora Works: 世界時計ライブマップ 2026 Ver.1.0",
        "海外安全情報の出典について",
        "本アプリの海外安全情報表示は、外務省 海外安全情報オープンデータを地図表示用に加工したものです。\n最新かつ正式な情報は、外務省の公式情報をご確認ください。\n本表示に基づく判断・行動について、提供者は責任を負いません。",
        "日本語",
        "英語",
        "システムに合わせる",
        "明るい表示",
        "暗い表示",
        "世界時計ライブマップの準備ができました。",
        "設定を保存しています...",
        "設定を保存しました。",
        "壁紙ホストを開始しています...",
        "世界時計ライブマップを開始しました。",
        "壁紙ホストを開始できませんでした。ログとビルド出力パスを確認してください。",
        "壁紙ホストを停止しています...",
        "壁紙を停止しました。",
        "壁紙ホストの停止確認に失敗しました。",
        "処理がタイムアウトしました。壁紙ホストを再起動してください。",
        "操作に失敗しました。ログを確認してください。",
        "設定ウィンドウを最小化しました。タスクバーのアイコンからいつでも戻れます。");

    /// <summary>
    /// Must mirror the Japanese set entry for entry. Entries holding {0} or {1} keep those
    /// placeholders in the same entries as their Japanese counterparts, so one set of format
    /// arguments fills either language. If string.Format fills them, adding a {2} where only two
    /// arguments are supplied throws a FormatException, while dropping a placeholder silently hides
    /// the value.
    /// </summary>
    static readonly UiTextSet English = new(
        "World Clock Live Map Settings",
        "World Clock Live Map 2026",
        "World Clock Live Map (Lumora Works)",
        "Selection",
        "Cities",
        "Window Area Selection",
        "Selection",
        "Cities",
        "Window Area Selection",
        "App language",
        "App theme",
        "Clock display",
        "Choose either the city bar clock or the summary clock.",
        "City bar clock",
        "Summary clock",
        "Show city bar clock",
        "Show world clock summary window",
        "Window size",
        "Small / Large applies to City bar, Summary, Overseas Safety Info, and FX windows.",
        "1. Small",
        "2. Large",
        "Clock cities",
        "Tokyo is always shown. Choose 9 more cities from the remaining list.",
        "Additional cities {0} / 9",
        "Check positions on the map and select cities from the buttons below.",
        "Selected: {0}",
        "Fixed",
        "FX: European reference rates",
        "Not real-time. Updated once on weekdays in European time; for reference only.\nChange the FX window position from the Window Area Selection tab.",
        "ON",
        "OFF",
        "Overseas Safety Info",
        "Choose how country paint and the Overseas Safety Info window are shown.\nSafety information for a specific area may be displayed on a country basis.",
        "Auto start",
        "Enabled on first launch. Turn it off here if not needed.\nWhen minimized or closed, it stays in the tray. Reopen settings from the tray icon.",
        "ON",
        "OFF",
        "License authentication",
        "Shows authentication status and purchase actions.",
        "Enter license key",
        "World Clock Live Map 2026 Ver.1.0",
        "Trial in progress",
        "Trial in progress",
        "Activated",
        "Trial expired",
        "Activate your license to use all features.",
        "Please enter your license key",
        "WM26-XXXX-XXXX-XXXX",
        "Activate",
        "Cancel",
        "The license key format is invalid.",
        "License key not found.",
        "Cannot connect to the license server.",
        "License activation failed.",
        "License activation succeeded.",
        "Buy on Vector",
        "A. Country paint only",
        "B. Country paint + window",
        "C. Window only",
        "D. None",
        "Restore previous view on startup",
        "Window positions",
        "Drag each window on the map to place it. Overlapping positions are not allowed.",
        "Choose clock position",
        "Choosing clock position",
        "Choose safety info position",
        "Choosing safety info position",
        "Choose FX position",
        "Choosing FX position",
        "Clock: X {0}% / Y {1}%",
        "Safety info: X {0}% / Y {1}%",
        "FX: X {0}% / Y {1}%",
        "Clock",
        "Safety Info",
        "FX",
        "Save settings",
        "Start wallpaper",
        "Stop wallpaper",
        "Credits",
        "Map imagery credit: NASA Visible Earth",
        "Safety data source: MOFA Overseas Safety Information Open Data",
        "Lumora Works: World Clock Live Map 2026 Ver.1.0",
        "About overseas safety information",
        "This app displays MOFA Overseas Safety Information Open Data, processed for map display.\nFor the latest official information, please check MOFA's official sources.\nThe provider is not responsible for decisions or actions based on this display.",
        "Japanese",
        "English",
        "System",
        "Light appearance",
        "Dark appearance",
        "World Clock Live Map is ready.",
        "Saving settings...",
        "Settings saved.",
        "Starting wallpaper host...",
        "World Clock Live Map started.",
        "Failed to start the wallpaper host. Check the logs and build output path.",
        "Stopping wallpaper host...",
        "Wallpaper stopped.",
        "Failed to confirm wallpaper host shutdown.",
        "The operation timed out. Please restart the wallpaper host.",
        "The operation failed. Check the logs.",
        "The settings window was minimized. You can return from the taskbar icon at any time.");

    /// <summary>
    /// Compares ordinally and ignoring case, so "en" and "EN" give English, while "en-US", an empty
    /// string or null all fall through to Japanese. Both results are the shared static instances,
    /// so every call for the same language returns the same object.
    /// </summary>
    public static UiTextSet ForLanguage(string language) =>
        string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? English : Japanese;

    /// <summary>
    /// The first argument of each option is the key a selection is identified by and the second is
    /// the shown label. Only the label comes from the passed set, so switching languages relabels
    /// the list while the keys "ja" and "en" stay constant.
    /// </summary>
    public static ReadOnlyCollection<SelectionOption> CreateLanguageOptions(UiTextSet text)
    {
        // The collection expression builds an array that ReadOnlyCollection wraps. Callers cannot
        // add or remove options, and the listed order is the order the choices appear in.
        return new ReadOnlyCollection<SelectionOption>([
            new SelectionOption("ja", text.LanguageJapanese),
            new SelectionOption("en", text.LanguageEnglish)
        ]);
    }

    /// <summary>
    /// The keys "system", "light" and "dark" are fixed regardless of language, with the
    /// system-following choice listed first.
    /// </summary>
    public static ReadOnlyCollection<SelectionOption> CreateThemeOptions(UiTextSet text)
    {
        return new ReadOnlyCollection<SelectionOption>([
            new SelectionOption("system", text.ThemeSystem),
            new SelectionOption("light", text.ThemeLight),
            new SelectionOption("dark", text.ThemeDark)
        ]);
    }

    /// <summary>
    /// Offers exactly two keys, "city" and "summary", matching the either-or choice described by
    /// the set's own help text. Nothing here checks a stored value against these keys.
    /// </summary>
    public static ReadOnlyCollection<SelectionOption> CreateClockDisplayModeOptions(UiTextSet text)
    {
        return new ReadOnlyCollection<SelectionOption>([
            new SelectionOption("city", text.ClockDisplayModeCity),
            new SelectionOption("summary", text.ClockDisplayModeSummary)
        ]);
    }

    /// <summary>
    /// The key "small" is paired with ClockCityWindowSizeSmall and "large" with
    /// ClockCityWindowSizeLarge. Renaming either side must keep this pairing, or the size labels
    /// end up swapped.
    /// </summary>
    public static ReadOnlyCollection<SelectionOption> CreateClockCityWindowSizeOptions(UiTextSet text)
    {
        return new ReadOnlyCollection<SelectionOption>([
            new SelectionOption("small", text.ClockCityWindowSizeSmall),
            new SelectionOption("large", text.ClockCityWindowSizeLarge)
        ]);
    }

}
