/*
 * A TextBlock that shows a server label and replaces each grapheme cluster that has a bundled
 * emoji image with a 22-pixel inline image, keeping other clusters as text runs. Setting Label
 * starts Rebuild through the property-changed callback. The asset index is read once from
 * index.txt when the type initializes, and decoded bitmaps are cached in a static dictionary
 * shared by every instance. VerifySyntheticUi is a self-check that throws a coded exception if
 * sample emoji labels lose their images or a plain label gains one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenneVio.App;

public sealed class ServerNameText : TextBlock
{
    /// <summary>
    /// WPF runs the callback only when the value changes, so a new instance with the default "" has
    /// no inlines and no tooltip until Label is set to something else.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(ServerNameText),
            new PropertyMetadata("", (sender, _) => ((ServerNameText)sender).Rebuild()));
    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

    /// <summary>
    /// Because this is a static initializer, a failure in LoadIndex surfaces as a
    /// TypeInitializationException the first time the class is used.
    /// </summary>
    private static readonly HashSet<string> assets = LoadIndex();
    private static readonly Dictionary<string, ImageSource> images = [];
    private static HashSet<string> LoadIndex()
    {
        using Stream stream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Emoji/index.txt")).Stream;
        using StreamReader text = new(stream);
        // One key per line. TrimEntries strips a trailing '\r' from CRLF files, empty lines are
        // dropped, and ordinal comparison means keys must match exactly.
        return text.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);
    }
    /// <summary>
    /// On a cache miss it decodes the PNG at 44 pixels wide, twice the 22-pixel display size. It
    /// then freezes the bitmap so the one cached object can be handed to every later caller.
    /// </summary>
    private static ImageSource Image(string key)
    {
        if (images.TryGetValue(key, out ImageSource? source)) return source;
        BitmapImage value = new();
        value.BeginInit();
        value.UriSource = new("pack://application:,,,/Assets/Emoji/" + key + ".png");
        value.DecodePixelWidth = 44;
        value.EndInit();
        value.Freeze();
        images[key] = value;
        return value;
    }
    private void Rebuild()
    {
        // Clearing first keeps a later Label change from appending to the previous content.
        Inlines.Clear();
        string label = Label ?? "";
        ToolTip = label;
        AutomationProperties.SetName(this, label);
        // Text elements keep multi-code-point emoji together. A flag made of two regional
        // indicators, a ZWJ sequence or a keycap is one element, so it can match one image key.
        TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(label);
        while (elements.MoveNext())
        {
            string element = elements.GetTextElement();
            // It takes the first candidate from EmojiName.Keys that is present in the index. If
            // none is present, the element stays plain text.
            string? asset = EmojiName.Keys(element).FirstOrDefault(assets.Contains);
            if (asset is null) { Inlines.Add(new Run(element)); continue; }
            Image image = new()
            {
                Source = Image(asset),
                Width = 22,
                Height = 22,
                Margin = new(1, 0, 2, 0),
                Stretch = Stretch.Uniform,
            };
            // Center alignment sets the image against the middle of the line rather than the text
            // baseline.
            Inlines.Add(new InlineUIContainer(image) { BaselineAlignment = BaselineAlignment.Center });
        }
    }

    internal static void VerifySyntheticUi()
    {
        string[] labels =
        [
            "🇫🇮Финляндия XHTTP",
            "🇫🇷 Франция",
            "🇨🇿 Чехия",
            "🇺🇸 США",
            "🇷🇺 Россия",
            "👩\u200D💻 Рабочий",
            "⚡ Быстрый",
            "1\uFE0F⃣ Сервер",
        ];
        foreach (string label in labels)
        {
            ServerNameText value = new() { Label = label };
            // Each sample must produce at least one image container and a tooltip equal to the
            // full label.
            if (!value.Inlines.OfType<InlineUIContainer>().Any() || !Equals(value.ToolTip, label))
                throw new InvalidOperationException("TEST_SERVER_EMOJI_IMAGE_REQUIRED");
        }
        // Text with no emoji must produce runs only.
        if (new ServerNameText { Label = "Обычный сервер" }.Inlines.OfType<InlineUIContainer>().Any())
            throw new InvalidOperationException("TEST_PLAIN_SERVER_NAME_CHANGED");
    }
}
