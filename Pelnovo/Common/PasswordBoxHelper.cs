using System.Windows;
using System.Windows.Controls;

namespace Pelnovo.Common;

/// <summary>
/// Attached properties that bridge <see cref="PasswordBox.Password"/> (not a
/// real DependencyProperty, so it cannot be bound) into a data-bindable
/// attached property. The view sets <c>common:PasswordBoxHelper.BoundPassword</c>
/// on the PasswordBox to a two-way-bindable string property in the view model.
/// </summary>
public static class PasswordBoxHelper
{
    /// <summary>
    /// Two-way by default, so a binding needs no Mode setting to push typed text back to the view
    /// model.
    /// </summary>
    public static readonly DependencyProperty BoundPasswordProperty =
        DependencyProperty.RegisterAttached(
            "BoundPassword", typeof(string), typeof(PasswordBoxHelper),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnBoundPasswordChanged));

    /// <summary>
    /// Setting Attach to true subscribes to PasswordChanged; without it typing reaches
    /// BoundPassword only once the view model has set it.
    /// </summary>
    public static readonly DependencyProperty AttachProperty =
        DependencyProperty.RegisterAttached(
            "Attach", typeof(bool), typeof(PasswordBoxHelper),
            new PropertyMetadata(false, OnAttachChanged));

    /// <summary>
    /// Set while text flows from the box to the property, so the change callback does not write the
    /// same text back into the box.
    /// </summary>
    private static readonly DependencyProperty IsUpdatingProperty =
        DependencyProperty.RegisterAttached(
            "IsUpdating", typeof(bool), typeof(PasswordBoxHelper),
            new PropertyMetadata(false));

    public static string GetBoundPassword(DependencyObject obj)
        => (string)obj.GetValue(BoundPasswordProperty);

    public static void SetBoundPassword(DependencyObject obj, string value)
        => obj.SetValue(BoundPasswordProperty, value);

    public static bool GetAttach(DependencyObject obj)
        => (bool)obj.GetValue(AttachProperty);

    public static void SetAttach(DependencyObject obj, bool value)
        => obj.SetValue(AttachProperty, value);

    private static bool GetIsUpdating(DependencyObject obj)
        => (bool)obj.GetValue(IsUpdatingProperty);

    private static void SetIsUpdating(DependencyObject obj, bool value)
        => obj.SetValue(IsUpdatingProperty, value);

    private static void OnAttachChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not PasswordBox pb)
        {
            return;
        }

        // Unsubscribes the old state first so toggling Attach never leaves a duplicate handler.
        if ((bool)e.OldValue)
        {
            pb.PasswordChanged -= OnPasswordChanged;
        }

        if ((bool)e.NewValue)
        {
            pb.PasswordChanged += OnPasswordChanged;
        }
    }

    private static void OnBoundPasswordChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not PasswordBox pb)
        {
            return;
        }

        // Detached while Password is set, so assigning it does not re-enter OnPasswordChanged.
        pb.PasswordChanged -= OnPasswordChanged;

        if (!GetIsUpdating(pb))
        {
            pb.Password = e.NewValue as string ?? string.Empty;
        }

        // Re-subscribes even when Attach was never set, so binding BoundPassword alone also makes
        // typing flow back.
        pb.PasswordChanged += OnPasswordChanged;
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox pb)
        {
            return;
        }

        // The flag brackets the write so OnBoundPasswordChanged skips resetting Password, which
        // would move the caret.
        SetIsUpdating(pb, true);
        SetBoundPassword(pb, pb.Password);
        SetIsUpdating(pb, false);
    }
}
