/*
 * A window that shows a captured bitmap under an ink layer, so the user can draw pen or
 * highlighter strokes, erase or undo them, and then copy or save the combined picture at full
 * resolution. The constructor sizes the canvas in screen units to fit 80% of the work area, and
 * scales pen widths back to image pixels so the rendered output stays 1:1. Text recognition,
 * translation and QR decoding all read the untouched source image and report into one shared
 * result panel. Translation reuses the cached recognized text and runs recognition first when
 * there is none. Keyboard shortcuts call the same handlers as the buttons.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>Инструменты разметки и анализа вокруг готового снимка:
/// перо, маркер, ластик, распознавание текста, перевод и QR.</summary>
public partial class ScreenshotEditor : Window
{
    /// <summary>
    /// Strokes in the order they were drawn. Erasing removes strokes from the canvas but not from
    /// this stack, so undo has to skip those.
    /// </summary>
    private readonly Stack<Stroke> _undo = new();
    private readonly BitmapSource _image;
    private Color _color = Color.FromRgb(0xFF, 0x45, 0x3A); // #FF453A
    private bool _marker;
    /// <summary>
    /// Text from the last successful recognition; null until it runs. Translation reads it from
    /// here.
    /// </summary>
    private string? _ocrText;
    /// <summary>
    /// Set on every QR scan, and only when the decoded text passes the web-URL check. It decides
    /// whether the open-link button is shown.
    /// </summary>
    private string? _link;

    public ScreenshotEditor(BitmapSource image)
    {
        InitializeComponent();
        Loc.TranslateTree(this);
        _image = image;
        Picture.Source = image;
        // The surface, picture and ink layer all take the image's pixel size, so stroke
        // coordinates are image pixels and Render can draw them straight over the bitmap.
        Surface.Width = Picture.Width = Ink.Width = image.PixelWidth;
        Surface.Height = Picture.Height = Ink.Height = image.PixelHeight;

        // Холст в ЕДИНИЦАХ ЭКРАНА, подогнанный под рабочую область: фон, разметка
        // и набор не вылезают за экран и не скроллятся. Толщина пера — в физических
        // пикселях через PixelsPerScreenUnit, так сохранение по-прежнему даёт полный
        // битмап 1:1.
        Rect area = SystemParameters.WorkArea;
        double dpi = System.Windows.Media.VisualTreeHelper
            .GetDpi(Application.Current.MainWindow).DpiScaleX;
        double unitW = image.PixelWidth / dpi;
        double unitH = image.PixelHeight / dpi;
        // Worked example: a 3840×2160 image at DPI scale 2 is 1920×1080 units. With a 1920×1040
        // work area, fit = min(1, 1536/1920, 712/1080) ≈ 0.659, so the canvas is about 1265×712
        // units. Fit never exceeds 1, so small captures are not enlarged.
        double fit = Math.Min(1, Math.Min(
            area.Width * 0.8 / unitW, (area.Height * 0.8 - 120) / unitH));
        // Minimums of 640×160 keep a usable canvas for tiny captures. Zoom's maximum size stays at
        // the image's unit size, so a wider canvas does not stretch the image.
        double cw = Math.Max(640, unitW * fit), ch = Math.Max(160, unitH * fit);
        CanvasHost.Width = cw; CanvasHost.Height = ch;
        Zoom.MaxWidth = unitW * Math.Max(fit, 1);
        Zoom.MaxHeight = unitH * Math.Max(fit, 1);

        // Every collected stroke is pushed so undo can take strokes back newest first.
        Ink.StrokeCollected += (_, e) => _undo.Push(e.Stroke);
        // This runs after sizing because the pen width depends on the CanvasHost dimensions.
        ApplyPen();
        KeyDown += OnKeyDown;
        // Активировать окно при показе, чтобы клавиатура работала без клика мышью.
        Loaded += (_, _) => Activate();
    }

    /// <summary>Сколько пикселей снимка в единице ширины холста на экране.</summary>
    /// <remarks>The Viewbox shows the image at the least of the canvas width, its own cap and the
    /// width the canvas height allows.</remarks>
    private double PixelsPerScreenUnit => _image.PixelWidth / Math.Max(1, Math.Min(Math.Min(CanvasHost.Width, Zoom.MaxWidth),
        CanvasHost.Height * _image.PixelWidth / _image.PixelHeight));

    private void ApplyPen()
    {
        Ink.EditingMode = InkCanvasEditingMode.Ink;
        // Widths 4 and 18 are screen units converted to image pixels. Example: 3840 pixels shown
        // about 1266 units wide gives a ratio of ≈3.03, so the pen is about 12 pixels wide.
        double size = (_marker ? 18 : 4) * PixelsPerScreenUnit;
        // The marker uses alpha 0x70 over the chosen color, the highlighter flag and a rectangular
        // tip. The pen uses the opaque color and a round tip.
        Ink.DefaultDrawingAttributes = new DrawingAttributes
        {
            Color = _marker ? Color.FromArgb(0x70, _color.R, _color.G, _color.B) : _color,
            Width = size,
            Height = size,
            FitToCurve = true,
            IsHighlighter = _marker,
            StylusTip = _marker ? StylusTip.Rectangle : StylusTip.Ellipse
        };
        // Button opacity marks the active tool: 1 for the active tool, 0.5 for the others.
        PenButton.Opacity = _marker ? 0.5 : 1;
        MarkerButton.Opacity = _marker ? 1 : 0.5;
        EraserButton.Opacity = 0.5;
    }

    private void Color_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold a color string. Going through ApplyPen also leaves eraser
        // mode.
        _color = (Color)ColorConverter.ConvertFromString((string)((Button)sender).Tag);
        ApplyPen();
    }

    private void Pen_Click(object sender, RoutedEventArgs e) { _marker = false; ApplyPen(); }

    private void Marker_Click(object sender, RoutedEventArgs e) { _marker = true; ApplyPen(); }

    private void Eraser_Click(object sender, RoutedEventArgs e)
    {
        Ink.EditingMode = InkCanvasEditingMode.EraseByStroke;
        EraserButton.Opacity = 1;
        PenButton.Opacity = MarkerButton.Opacity = 0.5;
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        // Pops until it finds a stroke still on the canvas. Strokes that were already erased are
        // dropped without using up an undo; an empty stack does nothing.
        while (_undo.Count > 0)
        {
            Stroke stroke = _undo.Pop();
            if (Ink.Strokes.Contains(stroke))
            {
                Ink.Strokes.Remove(stroke);
                break;
            }
        }
    }

    /// <summary>
    /// Draws the original bitmap at pixel size, then the strokes on top, into a 96-DPI target. One
    /// image pixel becomes one output pixel whatever the display DPI is.
    /// </summary>
    private BitmapSource Render()
    {
        DrawingVisual visual = new();
        using (DrawingContext dc = visual.RenderOpen())
        {
            dc.DrawImage(_image, new Rect(0, 0, _image.PixelWidth, _image.PixelHeight));
            Ink.Strokes.Draw(dc);
        }
        RenderTargetBitmap target = new(
            _image.PixelWidth, _image.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetImage(Render());
            Flash(Loc.T("Скопировано"));
        }
        catch
        {
            // Буфер обмена занят другим приложением — сказать, а не молчать.
            Flash(Loc.T("Буфер обмена занят"));
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The returned path is used only when the reveal setting is on.
        string path = CaptureService.SavePng(Render());
        Flash(Loc.T("Сохранено"));
        if (Settings.Current.ScreenshotReveal)
        {
            CaptureService.Reveal(path);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async void Ocr_Click(object sender, RoutedEventArgs e) => await RunOcrAsync();

    /// <summary>Распознаёт текст снимка. Пустой текст — нормальный финиш: на скрине
    /// может не быть текста ВООБЩЕ, и это надо показать пользователю.</summary>
    public async Task RunOcrAsync()
    {
        // A progress text appears under the same title that the final result will use.
        ShowResult(Loc.T("ТЕКСТ"), Loc.T("Распознаю…"));
        try
        {
            // Recognition reads _image rather than Render(), so the user's drawings do not affect
            // the text.
            _ocrText = await CaptureService.RecognizeTextAsync(_image);
            ShowResult(Loc.T("ТЕКСТ"), _ocrText.Length > 0
                ? _ocrText
                : Loc.T("Текст не найден"));
        }
        catch (Exception ex)
        {
            // On failure _ocrText keeps its previous value and the exception message is shown
            // instead.
            ShowResult(Loc.T("ТЕКСТ"), ex.Message);
        }
    }

    private async void Translate_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_ocrText))
        {
            await RunOcrAsync();
        }
        // Second check: recognition failed or found nothing, so the OCR message stays on screen
        // and translation is skipped.
        if (string.IsNullOrEmpty(_ocrText))
        {
            return;
        }
        string target = Settings.Current.TranslateTarget;
        ShowResult(Loc.T("ПЕРЕВОД"), Loc.T("Перевожу…"));
        try
        {
            (string text, string from, string to) =
                await CaptureService.TranslateDetailedAsync(_ocrText, target);
            // The title shows the detected source language and the target language, uppercased.
            ShowResult(Loc.F("ПЕРЕВОД {0} → {1}", from.ToUpperInvariant(), to.ToUpperInvariant()), text);
        }
        catch
        {
            // Ошибку показываем, а не глотаем: без связи — ясный текст.
            ShowResult(Loc.T("ПЕРЕВОД"), Loc.T("Нет связи с сервисом перевода"));
        }
    }

    private void Qr_Click(object sender, RoutedEventArgs e)
    {
        // DecodeQr yields null when no code is found. In that case _link is cleared and the "not
        // found" text is shown.
        string? code = CaptureService.DecodeQr(_image);
        // Только безопасные ссылки: javascript:/file:/UNC нельзя и открыть, и скопировать «как ссылку».
        _link = SafeShell.IsWebUrl(code) ? code : null;
        ShowResult(Loc.T("QR-КОД"), code ?? Loc.T("QR-код не найден"));
    }

    private void ShowResult(string title, string text)
    {
        ResultPanel.Visibility = Visibility.Visible;
        ResultTitle.Text = title;
        ResultText.Text = text;
        // The link button needs both a stored link and a title starting with "QR". After a scan, a
        // later text or translation result hides the button even though _link stays set.
        OpenLinkButton.Visibility = _link != null && title.StartsWith("QR")
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CopyText_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(ResultText.Text);
            Flash(Loc.T("Скопировано"));
        }
        catch (Exception ex)
        {
            Log.Write("screenshot editor: copy text: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private void OpenLink_Click(object sender, RoutedEventArgs e) => SafeShell.OpenUrl(_link);

    /// <summary>
    /// The toast goes through the main window; nothing is shown if that window is not a MainWindow.
    /// </summary>
    private void Flash(string text) =>
        (Application.Current.MainWindow as MainWindow)?.ShowToast(
            "\uE73E", text);

    private void Toolbar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses on parts of a button's template are left to the button; a press anywhere else on
        // the toolbar drags the window.
        if (e.OriginalSource is FrameworkElement { TemplatedParent: Button })
        {
            return;
        }
        DragMove();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
        else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Undo_Click(this, e);
        }
        else if (e.Key == Key.C
                 && Keyboard.Modifiers == ModifierKeys.Control
                 && !ResultText.IsKeyboardFocusWithin)
        {
            Copy_Click(this, e);
        }
        else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Save_Click(this, e);
        }
    }
}
