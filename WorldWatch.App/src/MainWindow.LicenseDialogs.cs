/*
 * Builds and shows the license dialogs as dark-themed ContentDialogs attached to RootLayout's
 * XamlRoot, with captions taken mostly from ViewModel. Each method builds new controls on every
 * call and awaits ShowAsync, so a call returns only after its dialog closes. Only
 * PromptLicenseKeyAsync gives data back: it runs the typed text through _licenseActivationService,
 * first to normalize it and then to check its format, and it may open a second error dialog after
 * the first has closed. The other methods only display the stored key, the debug text or a
 * message.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net.Http;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Windows.UI;
using WinRT;
using WorldWatch;
using WorldWatch.Diagnostics;
using WorldWatch.Settings;

namespace WorldWatch.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// ライセンスキー入力ダイアログを表示する。
    /// ユーザーが「認証」を押したときは、入力値（空含む）を返す。
    /// 「キャンセル」/ Esc / クリックアウトの場合は Cancelled = true で返す。
    /// 入力フォーマットが不正な場合はエラーを表示し、Cancelled = false、Key = null で返す。
    /// </summary>
    private async Task<LicensePromptResult> PromptLicenseKeyAsync()
    {
        // MaxLength 23 caps typed and pasted input; the read-only box below uses the same cap.
        var textBox = new TextBox
        {
            PlaceholderText = ViewModel.LicenseInputDialogPlaceholderText,
            MinWidth = 320,
            MaxLength = 23,
        };

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = ViewModel.LicenseInputDialogTitleText,
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(textBox);

        var dialog = new ContentDialog
        {
            XamlRoot = RootLayout.XamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Title = ViewModel.LicensePanelTitleText,
            PrimaryButtonText = ViewModel.LicenseInputDialogConfirmText,
            CloseButtonText = ViewModel.LicenseInputDialogCancelText,
            DefaultButton = ContentDialogButton.Primary,
            Content = panel,
        };

        var result = await dialog.ShowAsync();
        // No secondary button is set, so any result other than Primary comes from the close button
        // or Esc. It is returned as Cancelled with no key.
        if (result != ContentDialogResult.Primary)
        {
            return new LicensePromptResult(true, null);
        }

        // The format check and the returned key both use the normalized text, not the raw TextBox
        // contents.
        var raw = _licenseActivationService.NormalizeLicenseKeyInput(textBox.Text);

        if (!_licenseActivationService.IsValidLicenseFormat(raw))
        {
            // This is awaited only after the input dialog has closed, because WinUI allows one
            // open ContentDialog per XamlRoot at a time. The result (false, null) lets callers
            // tell bad input apart from a cancel.
            await ShowMessageDialogAsync(ViewModel.LicenseFormatErrorText);
            return new LicensePromptResult(false, null);
        }

        return new LicensePromptResult(false, raw);
    }

    /// <summary>
    /// 現在アクティベートされているライセンスキーを表示するダイアログ。
    /// 読み取り専用表示。
    /// </summary>
    private async Task ShowActivatedLicenseDialogAsync()
    {
        // A null setting becomes an empty string, so the box shows its placeholder.
        var key = _settings.ActivatedLicenseKey?.Trim() ?? string.Empty;

        var textBox = new TextBox
        {
            Text = key,
            PlaceholderText = ViewModel.LicenseInputDialogPlaceholderText,
            MinWidth = 320,
            MaxLength = 23,
            IsReadOnly = true,
        };

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = ViewModel.IsJapaneseLanguage ? "認証番号" : "License number",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(textBox);

        var dialog = new ContentDialog
        {
            XamlRoot = RootLayout.XamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Title = ViewModel.LicensePanelTitleText,
            PrimaryButtonText = ViewModel.LicenseStatusActivatedText,
            CloseButtonText = ViewModel.LicenseInputDialogCancelText,
            DefaultButton = ContentDialogButton.Primary,
            Content = panel,
        };

        // The result is ignored, so both buttons simply close the dialog.
        await dialog.ShowAsync();
    }

    /// <summary>
    /// ライセンス状態デバッグ情報をダイアログで表示する。
    /// </summary>
    private async Task ShowLicenseDebugPopupAsync()
    {
        // Null, empty or whitespace-only debug text is shown as "-" so the dialog body is never
        // blank.
        var text = string.IsNullOrWhiteSpace(ViewModel.LicenseDebugText) ? "-" : ViewModel.LicenseDebugText;

        var dialog = new ContentDialog
        {
            XamlRoot = RootLayout.XamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Title = ViewModel.IsJapaneseLanguage ? "ライセンス状態" : "License Status",
            CloseButtonText = "OK",
            Content = new ScrollViewer
            {
                MaxHeight = 420,
                Content = new TextBlock
                {
                    Text = text,
                    TextWrapping = TextWrapping.Wrap,
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                    FontSize = 10.5,
                },
            },
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// メッセージ付き OK ダイアログ。
    /// message が空の場合は何も表示しない。
    /// </summary>
    private async Task ShowMessageDialogAsync(string message)
    {
        // A null, empty or whitespace-only message returns at once, so no dialog opens and the
        // awaiting caller is not blocked.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = RootLayout.XamlRoot,
            RequestedTheme = ElementTheme.Dark,
            Title = ViewModel.LicensePanelTitleText,
            CloseButtonText = "OK",
            Content = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
            },
        };

        await dialog.ShowAsync();
    }
}
