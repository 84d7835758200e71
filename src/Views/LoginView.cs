/*
 * Shows a sign-in screen of staff tiles, one for each active user whose role is neither
 * linen_attendant nor director, under a heading whose hint depends on the station role. Refresh
 * rebuilds the tiles from the repository. Each tile's click asks for a PIN, checks it with
 * Auth.SignIn, and hands the user to the station window when the check passes.
 */
using System.Windows;
using System.Windows.Controls;
using Obremex.Core.Data;
using Obremex.Core.Logic;

namespace Obremex.Pos.Views;

public sealed class LoginView : UserControl, IRefreshable
{
    /// <summary>
    /// The owning window supplies the station role for the hint, parents the PIN and alert dialogs,
    /// and receives the signed-in user.
    /// </summary>
    private readonly StationWindow _w;
    /// <summary>
    /// Holds only the tiles or the empty-list hint that Refresh adds, and is cleared and refilled
    /// on every Refresh.
    /// </summary>
    private readonly WrapPanel _tiles = new() { HorizontalAlignment = HorizontalAlignment.Center };

    public LoginView(StationWindow w)
    {
        _w = w;
        var panel = new DockPanel { Margin = new Thickness(32) };

        var head = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 24),
        };
        head.Children.Add(Ui.Text("Who's working?", 34, FontWeights.Bold, "Teal900"));
        // The role is read once, when the view is built. Roles other than Cashier and Waiter get
        // the generic PIN prompt.
        head.Children.Add(Ui.Text(w.Role switch
        {
            StationRole.Cashier => "Cashier: tap your name to see every tab and take payment.",
            StationRole.Waiter => "Waiters: tap your name to take orders and print bills.",
            _ => "Tap your name and enter your PIN.",
        }, 17, color: "Muted"));
        // Docking the heading to the top lets the scroller, added last, fill the rest of the
        // DockPanel.
        DockPanel.SetDock(head, Dock.Top);

        panel.Children.Add(head);
        panel.Children.Add(Ui.Scroll(_tiles));
        Content = panel;
        // Called once here so the tiles appear as soon as the view is built. Later refreshes come
        // through IRefreshable.
        Refresh();
    }

    public void Refresh()
    {
        // Clearing first stops repeated refreshes from piling up duplicate tiles.
        _tiles.Children.Clear();
        // Linen attendants and directors never get a tile here, even when they are active.
        var people = Repo.Users(activeOnly: true)
            .Where(u => u.Role is not ("linen_attendant" or "director")).ToList();
        // When no one is left after filtering, a hint is shown instead of an empty panel, and the
        // loop below adds nothing.
        if (people.Count == 0)
            _tiles.Children.Add(Ui.Text("No staff downloaded yet - check Settings > Sync.", 18, color: "Muted"));

        foreach (var u in people)
            _tiles.Children.Add(Tile(u));
    }

    private Button Tile(User u)
    {
        var panel = new StackPanel();

        var avatar = new Border
        {
            Width = 76,
            Height = 76,
            CornerRadius = new CornerRadius(38),
            Background = Ui.TileBrush(u.Name),
            Child = new TextBlock
            {
                Text = Ui.Initials(u.Name),
                FontSize = 28,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
            Margin = new Thickness(0, 0, 0, 10),
        };
        panel.Children.Add(avatar);
        panel.Children.Add(new TextBlock
        {
            Text = u.Name,
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock
        {
            Text = u.RoleLabel,
            FontSize = 13,
            Foreground = Dialogs.Res("Muted"),
            TextAlignment = TextAlignment.Center,
        });

        var btn = new Button
        {
            Content = panel,
            Style = Dialogs.Style("Btn"),
            Width = 170,
            Height = 190,
            Margin = new Thickness(8),
        };
        // Each handler captures its own user u, so a tap can only sign in that person.
        btn.Click += (_, _) =>
        {
            var pin = Dialogs.PinEntry(_w, u.Name, "Enter your PIN or password");
            // A null result ends the handler with no sign-in attempt and no alert.
            if (pin is null)
                return;
            // Only a true result passes the user to the window. A false one shows the same alert
            // whether a PIN or a password was typed.
            if (Auth.SignIn(u, pin))
                _w.SignedIn(u);
            else
                Dialogs.Alert(_w, "Not signed in", "That PIN or password is wrong. Ask a supervisor to reset it on the web if you've forgotten it.");
        };
        return btn;
    }
}
