/*
 * Shared protocol values: version numbers, network port, frame size limit, pipe and discovery
 * names, and a machine-wide data folder.
 */
namespace AirTouch.Shared
{
    public static class AirTouchConstants
    {
        public const int ProtocolVersion = 1;
        public const string AppVersion = "0.2.0";
        public const string ApiBaseUrl = "https://vendor.example";
        public const string ProWebUrl = "https://vendor.example/pro";
        public const string LicensePublicKeySpkiB64 = "MFkwEwRNLrRRlz3QWJQIXjWDpr1IYTnSFjRCP8NI7gw/yDDtW6XC8U7azYppgRdVm7SRnGvwzMqnRfehp1RBCYJRgSJico2nW3+/7yqRsuCg+QWFdJ2d+ZtXsm==";
        public const int DefaultPort = 49200;
        /// <summary>
        /// Largest allowed frame body in bytes; FrameCodec checks it when writing and when reading.
        /// </summary>
        public const int MaxFrameBytes = 65536;
        public const string UnlockPipeName = "AirTouch_Unlock_IPC";
        public const string AdminPipeName = "AirTouch_Admin_IPC";
        public const string MdnsServiceType = "_airtouch._tcp";
        public const string BluetoothServiceUuid = "a7f2c9e0-4b8d-4e3a-9c1f-2d6e8f0a1b2c";
        /// <summary>
        /// Resolved once, under the all-users application data folder, so every account on the
        /// machine gets the same path.
        /// </summary>
        public static readonly string DataDirectory = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            "AirTouch");
    }
}
