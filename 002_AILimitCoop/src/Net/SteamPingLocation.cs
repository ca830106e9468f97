using System;
using System.Runtime.InteropServices;

namespace AILimitCoop.Net
{
    /// <summary>
    /// Steam's own estimate of how long a round trip takes between this machine and
    /// another one, computed from the ping location Steam's relay network reports.
    /// Calls Steam's exported C functions directly.
    /// </summary>
    public static class SteamPingLocation
    {
        const string Dll = "steam_api64";
        const int LocationSize = 512;   // ping_location_t is 512 bytes
        const int StringSize = 1024;    // k_cchMaxSteamNetworkingPingLocationString

        /// <summary>
        /// One unmanaged buffer is shared by every call and kept for the life of the process, so
        /// calls must not overlap.
        /// </summary>
        static nint _location = nint.Zero;
        /// <summary>
        /// After any exception, every later call gives "" or -1 for the rest of the process.
        /// </summary>
        static bool _broken, _started;

        [DllImport(Dll, EntryPoint = "SteamAPI_SteamNetworkingUtils_SteamAPI_v004")]
        static extern nint Utils();

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamNetworkingUtils_InitRelayNetworkAccess")]
        static extern void InitRelay(nint self);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamNetworkingUtils_GetLocalPingLocation")]
        static extern float GetLocal(nint self, nint result);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamNetworkingUtils_ConvertPingLocationToString")]
        static extern void ToText(nint self, nint location, nint buffer, int size);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamNetworkingUtils_ParsePingLocationString")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool Parse(nint self,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string text, nint result);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamNetworkingUtils_EstimatePingTimeFromLocalHost")]
        static extern int Estimate(nint self, nint remote);

        static nint Self()
        {
            if (_broken || !SteamPresence.IsAvailable) return nint.Zero;
            try
            {
                var self = Utils();
                if (self == nint.Zero) return nint.Zero;
                if (_location == nint.Zero)
                    _location = Marshal.AllocHGlobal(LocationSize);
                // Relay access is started only once, even if reading the location later fails.
                if (!_started)
                {
                    _started = true;
                    // Relay network access is what measures this machine's ping location.
                    InitRelay(self);
                }
                return self;
            }
            catch (Exception ex)
            {
                _broken = true;
                Util.Log.Warn("[Lobby] Steam's ping estimates are unavailable: " + ex.Message);
                return nint.Zero;
            }
        }

        /// <summary>
        /// Starts relay access early, so the ping location has time to be measured
        /// before it is first read.
        /// </summary>
        public static void Prepare() => Self();

        /// <summary>Empty while nothing has been measured yet.</summary>
        public static string Local()
        {
            var self = Self();
            if (self == nint.Zero) return "";
            var buffer = Marshal.AllocHGlobal(StringSize);
            try
            {
                // A negative age means nothing has been measured yet.
                if (GetLocal(self, _location) < 0) return "";
                ToText(self, _location, buffer, StringSize);
                // The buffer is freed in finally on every path.
                return Marshal.PtrToStringUTF8(buffer) ?? "";
            }
            catch (Exception ex)
            {
                _broken = true;
                Util.Log.Warn("[Lobby] reading this player's ping location: " + ex.Message);
                return "";
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        /// <summary>Round trip in ms this machine should expect to a peer's location, or -1 when unknown.</summary>
        public static int EstimateMs(string location)
        {
            // Anything this long cannot fit Steam's 1024-byte string with its terminator, so it is
            // refused before parsing.
            if (string.IsNullOrEmpty(location) || location.Length >= StringSize) return -1;
            var self = Self();
            if (self == nint.Zero) return -1;
            try
            {
                // Parsing overwrites the shared location buffer. Local fills it again before every
                // use, so it is not affected.
                if (!Parse(self, location, _location)) return -1;
                var ms = Estimate(self, _location);
                return ms < 0 ? -1 : ms;
            }
            catch (Exception ex)
            {
                _broken = true;
                Util.Log.Warn("[Lobby] estimating a game's ping: " + ex.Message);
                return -1;
            }
        }
    }
}
