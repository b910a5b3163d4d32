// Stand-in for the BarcodeScanning.Native.Maui package's camera view, written from 004's call site
// (QrScanPage). Not the real package code: there is no camera, so the view "sees" the code text the
// host hands to Scan and reports it through OnDetectionFinished, as a real detection would.
using Microsoft.Maui.Controls;

namespace BarcodeScanning;

/// <summary>What a detection read: the decoded text of the code.</summary>
public sealed class DetectionFinishedEventArgs(string text) : EventArgs
{
    public string Text { get; } = text;
}

/// <summary>Camera preview that reports detected codes while <see cref="CameraEnabled"/> is on.</summary>
public class CameraView : ContentView
{
    private static readonly object Gate = new();
    private static readonly List<WeakReference<CameraView>> Views = [];

    public static readonly BindableProperty CameraEnabledProperty =
        BindableProperty.Create(nameof(CameraEnabled), typeof(bool), typeof(CameraView), false);

    /// <summary>Only an enabled view reports detections.</summary>
    public bool CameraEnabled
    {
        get => (bool)GetValue(CameraEnabledProperty);
        set => SetValue(CameraEnabledProperty, value);
    }

    /// <summary>Raised with the text of each detected code.</summary>
    public event EventHandler<DetectionFinishedEventArgs>? OnDetectionFinished;

    public CameraView()
    {
        lock (Gate)
        {
            // Dead views are dropped as new ones register, so the list stays short.
            Views.RemoveAll(w => !w.TryGetTarget(out _));
            Views.Add(new WeakReference<CameraView>(this));
        }
    }

    /// <summary>
    /// The host shows <paramref name="text"/> to the camera: every live view with the camera on
    /// detects it, on its own dispatcher. Returns whether any view was looking.
    /// </summary>
    public static bool Scan(string text)
    {
        List<CameraView> targets;
        lock (Gate)
        {
            targets = Views
                .Select(w => w.TryGetTarget(out var v) ? v : null)
                .OfType<CameraView>()
                .ToList();
        }

        var seen = false;
        foreach (var view in targets)
        {
            if (!view.CameraEnabled) continue;
            seen = true;
            void Raise()
            {
                // Checked again on the dispatcher: the page may have turned the camera off meanwhile.
                if (view.CameraEnabled)
                    view.OnDetectionFinished?.Invoke(view, new DetectionFinishedEventArgs(text));
            }

            var dispatcher = view.Dispatcher;
            if (dispatcher is { IsDispatchRequired: true }) dispatcher.Dispatch(Raise);
            else Raise();
        }
        return seen;
    }
}
