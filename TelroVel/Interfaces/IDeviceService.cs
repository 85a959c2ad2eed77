/*
 * Platform services the shared code cannot reach by itself: loading a path as a SkiaSharp bitmap,
 * a device identifier, resource streams and links to settings screens.
 */
using System.IO;
using SkiaSharp;

namespace TelroVel.Interfaces
{
    public interface IDeviceService
    {
        SKBitmap GetBitmap(string path);
        string GetIdentifier();
        Stream GetResourceFileStream(string name);
        bool IsPerformBackgroundFetch();
        void OpenAppWiFiSettings();
        void OpenLocationSettings();
        void OpenBluetoothSettings();
        void OpenAppSettings();
        void SetPortraitOrientationLock(bool locked);
        bool LocationServicesEnabled();
    }
}
