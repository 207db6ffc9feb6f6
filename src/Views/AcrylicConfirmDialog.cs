/*
 * Builds a modal confirmation dialog that is 440 wide and as tall as its wrapped title and message
 * need, with a secondary and a primary button aligned right. Each of the dialog's own exits sets
 * PrimaryChosen before closing: the secondary button and Escape set it false, the primary button
 * and Enter set it true. The caller reads PrimaryChosen after the window closes. The card border
 * is handed to the base class as AcrylicSurfaceBorder so it gets the acrylic surface brush, and
 * the title strip is made a drag handle.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelnoZa.UI.Views;

/// <summary>Finestra di conferma modale in stile Acrylic (altezza adattiva al testo).</summary>
internal sealed class AcrylicConfirmDialog : AcrylicModalWindow
{
    /// <summary>
    /// Starts false and is only set by the button and key handlers below, so closing the window any
    /// other way leaves it false.
    /// </summary>
    public bool PrimaryChosen { get; private set; }

    public AcrylicConfirmDialog(string title, string message,
        string primaryButtonText, string secondaryButtonText, bool primaryDanger = false)
    {
        Title = title;
        Width = 440;
        // Width stays fixed while height is measured from the content, so a long message makes the
        // dialog taller instead of clipping.
        SizeToContent = SizeToContent.Height;
        CanResize = false;

        var titleBlock = new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap,
        };
        titleBlock.Classes.Add("text-primary");

        // The transparent background makes the whole padded title area hit-testable, which
        // AttachHeaderDrag relies on to start a move from anywhere in the strip.
        var headerBorder = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(0, 0, 0, 8),
            Child = titleBlock,
        };

        var messageBlock = new TextBlock
        {
            Text = message,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        };
        messageBlock.Classes.Add("text-secondary");

        var btnSecondary = new Button
        {
            Content = secondaryButtonText,
            Height = 32,
            MinHeight = 32,
            Padding = new Thickness(14, 0),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        btnSecondary.Classes.Add("fluent-glass");
        btnSecondary.Click += (_, _) => { PrimaryChosen = false; Close(); };

        var btnPrimary = new Button
        {
            Content = primaryButtonText,
            Height = 32,
            MinHeight = 32,
            Padding = new Thickness(14, 0),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
        };
        // primaryDanger only switches the style class; the click still reports the primary choice.
        btnPrimary.Classes.Add(primaryDanger ? "fluent-danger" : "fluent-accent");
        btnPrimary.Click += (_, _) => { PrimaryChosen = true; Close(); };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttonRow.Children.Add(btnSecondary);
        buttonRow.Children.Add(btnPrimary);

        var root = new StackPanel { Margin = new Thickness(18, 16, 18, 16), Spacing = 4 };
        root.Children.Add(headerBorder);
        root.Children.Add(messageBlock);
        root.Children.Add(buttonRow);

        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = root,
        };

        // Uses the themed stroke resource for this window's theme variant. If there is no
        // application, the key is missing or the resource is not a brush, it falls back to a fixed
        // semi-transparent grey.
        if (Application.Current != null
            && Application.Current.TryFindResource("Win11CardStrokeBrush",
                ActualThemeVariant, out var strokeRes)
            && strokeRes is IBrush stroke)
        {
            card.BorderBrush = stroke;
        }
        else
        {
            card.BorderBrush = new SolidColorBrush(Color.FromArgb(64, 128, 128, 128), 1);
        }

        Content = card;
        // Must be the same border as Content so the base class's ApplyTransientAcrylic, run later
        // from Opened, paints the surface on this card.
        AcrylicSurfaceBorder = card;

        AttachHeaderDrag(headerBorder);

        // Handled at window level, so Escape behaves like the secondary button and Enter like the
        // primary one.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { PrimaryChosen = false; Close(); e.Handled = true; }
            else if (e.Key == Key.Enter) { PrimaryChosen = true; Close(); e.Handled = true; }
        };
    }
}
