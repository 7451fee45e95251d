/*
 * The login window over AuthViewModel and the unlock window over UnlockViewModel; the view model
 * given picks the form. Password boxes write into the view model's Password fields (a PasswordBox
 * cannot be bound), and a full four-digit PIN runs UnlockWithPinCommand. For the switch to the
 * main window the form is frozen while the main window is built, then handed off in its place.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ElneRo.ViewModels;

namespace ElneRo.Views;

/// <summary>Where the login window stood when it was frozen, so the next window opens in its place.</summary>
public sealed record HandOffSnapshot(Rect Bounds);

public partial class AuthWindow : Window
{
    /// <summary>True once another window has taken this window's place and closed it.</summary>
    public bool HandedOff { get; internal set; }

    public AuthWindow(object viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>Opens centred over the window it replaces, then lets the caller close or hide that window.</summary>
    public void ShowInPlaceOf(Window replacing, Action afterShown)
    {
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = replacing.Left + (replacing.ActualWidth - Width) / 2;
        Top = replacing.Top + Math.Max(0, (replacing.ActualHeight - 400) / 2);
        Show();
        Activate();
        afterShown();
    }

    public HandOffSnapshot FreezeForHandOff()
    {
        IsEnabled = false;
        return new HandOffSnapshot(new Rect(Left, Top, ActualWidth, ActualHeight));
    }

    public void Unfreeze() => IsEnabled = true;

    private void Password_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox box) return;
        switch (DataContext)
        {
            case AuthViewModel a when (string?)box.Tag == "ConfirmPassword": a.ConfirmPassword = box.Password; break;
            case AuthViewModel a: a.Password = box.Password; break;
            case UnlockViewModel u: u.Password = box.Password; break;
        }
    }

    private void Pin_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox box && box.Password.Length == 4 && DataContext is UnlockViewModel u)
        {
            u.UnlockWithPinCommand.Execute(box.Password);
            box.Clear();
        }
    }
}
