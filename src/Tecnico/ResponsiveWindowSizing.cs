using System;
using System.ComponentModel;
using System.Windows;

namespace WelvaTia.Tecnico;

/// <summary>Mantém Width, Height, MinWidth e MinHeight da janela dentro da área de trabalho da tela.</summary>
internal static class ResponsiveWindowSizing
{
    /// <summary>
    /// The window is clamped once when attached, and again on each WorkArea change, posted to its
    /// dispatcher. Fit only shrinks, so a 1280-wide window on an 800-wide work area becomes 800 and
    /// does not grow back.
    /// </summary>
    public static void Attach(Window window)
    {
        Fit(window);
        PropertyChangedEventHandler workAreaChanged = (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.WorkArea))
                window.Dispatcher.BeginInvoke(() => Fit(window));
        };
        SystemParameters.StaticPropertyChanged += workAreaChanged;
        // The handler sits on a static event, so it is removed when the window closes. Otherwise
        // the event would keep the closed window referenced.
        window.Closed += (_, _) => SystemParameters.StaticPropertyChanged -= workAreaChanged;
    }

    private static void Fit(Window window)
    {
        var area = SystemParameters.WorkArea;
        window.MinWidth = Math.Min(window.MinWidth, area.Width);
        window.MinHeight = Math.Min(window.MinHeight, area.Height);
        window.Width = Math.Min(window.Width, area.Width);
        window.Height = Math.Min(window.Height, area.Height);
    }
}
