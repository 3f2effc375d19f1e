using JallaTec.Models;
using JallaTec.Messages;
using JallaTec.Services;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls.Shapes;
using System.ComponentModel;
#if ANDROID
using CommunityToolkit.Mvvm.Messaging;
using JallaTec.Platforms.Android;
#endif
namespace JallaTec.Pages;

public partial class HomePage : ContentPage
{
    private SosAlarmMessage? _sosOffered;

    // The Android side's SOS alarm reaches the home screen, which offers its stop.
    private void WireSosAlarm()
    {
#if ANDROID
        WeakReferenceMessenger.Default.Register<SosAlarmMessage>(this, (_, m) => OfferSosStop(m));
#endif
    }

    // Once for each alarm: also one that began before this screen existed (the SMS woke the app).
    private void OfferSosStop(SosAlarmMessage? m)
    {
#if ANDROID
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (m is null || ReferenceEquals(m, _sosOffered)) return;
            _sosOffered = m;
            await DisplayAlert($"🚨 SOS from {m.FromName}", $"{m.FromName} ({m.FromNumber}) needs you. Your location was sent.", "Stop alarm");
            await SosAlarm.StopAsync();
        });
#endif
    }

    private DataTemplate CreatePingEventTemplate()
    {
        return new DataTemplate(() =>
        {
            var row = new Grid
            {
                Padding = new Thickness(12, 8),
                ColumnSpacing = 12,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            row.SetBinding(VisualElement.BackgroundColorProperty, nameof(PingEvent.RowHighlight));

            var rowTap = new TapGestureRecognizer { Command = _vm.OpenDetailCommand };
            rowTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            row.GestureRecognizers.Add(rowTap);

            // Selection
            var selectBox = new CheckBox { VerticalOptions = LayoutOptions.Center };
            selectBox.SetBinding(CheckBox.IsCheckedProperty, nameof(PingEvent.IsSelected), BindingMode.TwoWay);
            var selectedMark = new BoxView { WidthRequest = 4, Color = Colors.DodgerBlue };
            selectedMark.SetBinding(VisualElement.IsVisibleProperty, nameof(PingEvent.IsSelected), BindingMode.TwoWay);
            var selectionCell = new Grid { selectBox, selectedMark };
            row.Add(selectionCell, 0);

            // Avatar
            var avatar = new Border
            {
                WidthRequest = 44,
                HeightRequest = 44,
                StrokeThickness = 0,
                StrokeShape = new Ellipse()
            };
            avatar.SetBinding(VisualElement.BackgroundColorProperty, nameof(PingEvent.AvatarColor));

            var initialLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White
            };
            initialLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding(nameof(PingEvent.HasPhoto)),
                Value = true,
                Setters = { new Setter { Property = VisualElement.IsVisibleProperty, Value = false } }
            });
            initialLabel.SetBinding(Label.TextProperty, nameof(PingEvent.Initial));

            var avatarImage = new Image { Aspect = Aspect.AspectFill };
            avatarImage.SetBinding(VisualElement.IsVisibleProperty, nameof(PingEvent.HasPhoto));
            avatarImage.SetBinding(Image.SourceProperty, nameof(PingEvent.AvatarSource));

            avatar.Content = new Grid { initialLabel, avatarImage };
            row.Add(avatar, 1);

            // Details
            var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
            nameLabel.SetBinding(Label.TextProperty, nameof(PingEvent.DisplayName));

            var numberEntry = new Entry { Keyboard = Keyboard.Telephone };
            numberEntry.SetBinding(Entry.TextProperty, nameof(PingEvent.PeerNumber), BindingMode.TwoWay);

            var statusLabel = new Label { FontSize = 12 };
            statusLabel.SetBinding(Label.TextProperty, nameof(PingEvent.StatusText));
            statusLabel.SetBinding(Label.TextColorProperty, nameof(PingEvent.StatusColor));
            var statusBadge = new Border
            {
                Padding = new Thickness(8, 2),
                StrokeThickness = 0,
                HorizontalOptions = LayoutOptions.Start,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Content = statusLabel
            };
            statusBadge.SetBinding(VisualElement.BackgroundColorProperty, nameof(PingEvent.StatusBg));

            var timelineLabel = new Label { FontSize = 12 };
            timelineLabel.SetBinding(Label.TextProperty, nameof(PingEvent.ReceivedTimelineText));

            var acceptButton = new Button { Text = "Accept", Command = _vm.AcceptCommand };
            acceptButton.SetBinding(Button.CommandParameterProperty, ".");
            var declineButton = new Button { Text = "Decline", Command = _vm.DeclineCommand };
            declineButton.SetBinding(Button.CommandParameterProperty, ".");
            var pendingActions = new HorizontalStackLayout { Spacing = 8, Children = { acceptButton, declineButton } };
            pendingActions.SetBinding(VisualElement.IsVisibleProperty, nameof(PingEvent.IsIncomingPending));

            var details = new VerticalStackLayout
            {
                Spacing = 4,
                Children = { nameLabel, numberEntry, statusBadge, timelineLabel, pendingActions }
            };
            row.Add(details, 2);

            // Actions
            // Locate opens the ping's detail; held, it shows the row's actions instead.
            var locateButton = new Button { Text = "Locate", Command = _vm.OpenDetailCommand };
            locateButton.Pressed += OnPingHoldPressed;
            locateButton.Released += OnRowReleased;
            locateButton.SetBinding(Button.CommandParameterProperty, ".");
            // "..." toggles the row's actions; held, it offers the replay menu.
            var menuButton = new Button { Text = "...", Command = _vm.ToggleRowActionsCommand };
            menuButton.Pressed += OnRowPressed;
            menuButton.Released += OnRowReleased;
            menuButton.SetBinding(Button.CommandParameterProperty, ".");

            var shareButton = new Button { Text = "Share", Command = _vm.SharePingCommand };
            shareButton.SetBinding(Button.CommandParameterProperty, ".");
            var deleteButton = new Button { Text = "Delete", Command = _vm.DeletePingCommand };
            deleteButton.SetBinding(Button.CommandParameterProperty, ".");
            var actionMenu = new VerticalStackLayout { Spacing = 4, Children = { shareButton, deleteButton } };
            actionMenu.SetBinding(VisualElement.IsVisibleProperty, nameof(PingEvent.IsActionMenuVisible), BindingMode.TwoWay);

            var actions = new VerticalStackLayout
            {
                Spacing = 4,
                VerticalOptions = LayoutOptions.Center,
                Children = { locateButton, menuButton, actionMenu }
            };
            row.Add(actions, 3);

            return row;
        });
    }
}
