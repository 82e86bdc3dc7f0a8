/*
 * Shows one LegalDocument in a 560 by 480 dialog centred on its owner and kept out of the taskbar.
 * The text sits in a read-only, wrapping text box above a right-aligned OK button that closes the
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using AlwaysAwake.App.Infrastructure.Localization;

namespace AlwaysAwake.App.Presentation.License;

/// <summary>Read-only view of one legal document.</summary>
public sealed class LegalDocumentWindow : Window
{
    public LegalDocumentWindow(LegalDocument document)
    {
        Title = document.Title;
        Width = 560;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        // IsDefault and IsCancel are both set, so Enter and Escape each press this button and
        // close the window.
        var closeButton = new Button
        {
            Content = AppResources.Get("Common.Ok"),
            MinWidth = 72,
            IsDefault = true,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        closeButton.Click += (_, _) => Close();

        var panel = new DockPanel { Margin = new Thickness(12) };
        // The button is docked at the bottom and added first, so the text box added after it fills
        // the remaining space as the DockPanel's last child.
        DockPanel.SetDock(closeButton, Dock.Bottom);
        panel.Children.Add(closeButton);
        panel.Children.Add(new TextBox
        {
            Text = document.Text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        Content = panel;
    }
}
