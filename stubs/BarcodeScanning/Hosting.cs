// Stand-in for the BarcodeScanning.Native.Maui package's builder hook, written from 004's call
// site (MauiProgram.cs). Not the real package code: with no camera there is no handler to add.
using Microsoft.Maui.Hosting;

namespace BarcodeScanning;

public static class Hosting
{
    /// <summary>Registers the camera view. Nothing to register here; returns the builder for chaining.</summary>
    public static MauiAppBuilder UseBarcodeScanning(this MauiAppBuilder builder) => builder;
}
