// Stand-in for Plugin.BLE: the cross-platform Bluetooth LE entry point as a plain object (no radio).
namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE { }
}

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static Abstractions.Contracts.IBluetoothLE Current { get; } = new BluetoothLE();
        sealed class BluetoothLE : Abstractions.Contracts.IBluetoothLE { }
    }
}
