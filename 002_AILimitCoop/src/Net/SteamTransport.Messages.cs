/*
 * Reaches Steam's newer networking through the exported C functions of steam_api64, building each
 * peer's identity struct in a stack buffer for every call. Prepare must run first: it fetches the
 * interface pointer and sets global timeouts and the send buffer, and until it succeeds every
 * method returns false, Error or nothing. Receive copies one message into a caller-owned buffer
 * and releases it back to Steam, and TryGetStatus turns Steam's connection state and info structs
 * into a SteamMessageStatus. Raw return codes are mapped to SteamMessageResult values, not thrown.
 */
using System;
using System.Runtime.InteropServices;

namespace AILimitCoop.Net
{
    /// <summary>
    /// The newer of Steam's two networks, reached through steam_api64's exports directly.
    /// Errors are return values, so nothing here touches Steamworks.NET.
    /// </summary>
    public sealed unsafe class SteamMessages : ISteamMessages
    {
        const string Dll = "steam_api64";
        /// <summary>
        /// Size of the identity struct every call passes; the type tag for a Steam id is 16.
        /// </summary>
        const int IdentitySize = 136;
        const int SteamIdentity = 16;

        const int InfoSize = 696;
        const int StatusSize = 120;

        const int SendUnreliableNow = 1;   // k_nSteamNetworkingSend_Unreliable | NoDelay
        const int SendReliableNow = 9;     // k_nSteamNetworkingSend_Reliable | NoDelay

        /// <summary>
        /// Steam result codes Send tells apart; any other code reads as Error.
        /// </summary>
        const int ResultOk = 1;
        const int ResultNoConnection = 3;
        const int ResultLimitExceeded = 25;
        const int ResultConnectFailed = 35;

        /// <summary>
        /// Offsets into a received SteamNetworkingMessage_t: the data pointer, its size, the
        /// sender's identity and the send flags, of which Reliable is the 8 bit.
        /// </summary>
        const int MessageData = 0;
        const int MessageSize = 8;
        const int MessagePeer = 16;
        const int MessageFlags = 196;
        const int FlagReliable = 8;

        /// <summary>
        /// Config value ids passed to SetConfig in Prepare.
        /// </summary>
        const int ConfigSendBuffer = 9;
        const int ConfigTimeoutInitial = 24;
        const int ConfigTimeoutConnected = 25;

        /// <summary>
        /// Zero until Prepare succeeds; every method checks it before calling Steam.
        /// </summary>
        nint _self;

        [DllImport(Dll, EntryPoint = "SteamAPI_SteamNetworkingMessages_SteamAPI_v002")]
        static extern nint Messages();

        [DllImport(Dll, EntryPoint = "SteamAPI_SteamNetworkingUtils_SteamAPI_v004")]
        static extern nint Utils();

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamNetworkingUtils_SetGlobalConfigValueInt32")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool SetConfig(nint self, int value, int data);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamNetworkingMessages_SendMessageToUser")]
        static extern int SendTo(nint self, byte* identity, byte* data, uint size, int flags, int channel);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamNetworkingMessages_ReceiveMessagesOnChannel")]
        static extern int ReceiveOn(nint self, int channel, nint* messages, int max);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamNetworkingMessages_AcceptSessionWithUser")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool AcceptUser(nint self, byte* identity);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamNetworkingMessages_CloseSessionWithUser")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool CloseUser(nint self, byte* identity);

        [DllImport(Dll, EntryPoint = "SteamAPI_ISteamNetworkingMessages_GetSessionConnectionInfo")]
        static extern int SessionInfo(nint self, byte* identity, byte* info, byte* status);

        [DllImport(Dll, EntryPoint = "SteamAPI_SteamNetworkingMessage_t_Release")]
        static extern void Release(nint message);

        public bool Prepare()
        {
            _self = Messages();
            var utils = Utils();
            if (_self == nint.Zero || utils == nint.Zero) return false;

            // Timeouts are in milliseconds: 45 s to connect, 20 s once connected.
            SetConfig(utils, ConfigTimeoutInitial, 45_000);
            SetConfig(utils, ConfigTimeoutConnected, 20_000);
            // 2 * 1024 * 1024 = 2,097,152 bytes of send buffer; the results of these calls are
            // ignored, so Prepare returns true once both interfaces exist.
            SetConfig(utils, ConfigSendBuffer, 2 * 1024 * 1024);

            return true;
        }

        static void Identity(byte* identity, ulong steamId)
        {
            // Cleared first, so leftover stack bytes never enter the struct; type goes at offset
            // 0, size 8 at 4, and the Steam id at 8.
            new Span<byte>(identity, IdentitySize).Clear();
            *(int*)identity = SteamIdentity;
            *(int*)(identity + 4) = sizeof(ulong);
            *(ulong*)(identity + 8) = steamId;
        }

        public SteamMessageResult Send(ulong steamId, byte[] data, int length, bool reliable, int channel)
        {
            if (_self == nint.Zero) return SteamMessageResult.Error;

            var identity = stackalloc byte[IdentitySize];
            Identity(identity, steamId);

            int result;
            // The array is pinned for the call; length is passed as given, with no check against
            // data.
            fixed (byte* payload = data)
                result = SendTo(_self, identity, payload, (uint)length, reliable ? SendReliableNow : SendUnreliableNow, channel);

            return result switch
            {
                ResultOk => SteamMessageResult.Accepted,
                ResultLimitExceeded => SteamMessageResult.Full,
                ResultNoConnection or ResultConnectFailed => SteamMessageResult.Broken,
                _ => SteamMessageResult.Error,
            };
        }

        /// <summary>
        /// Takes one waiting message off the channel, copies it into buffer (grown when too small)
        /// and hands it back to Steam. A sender that is not a Steam id reads as 0.
        /// </summary>
        public bool Receive(int channel, ref byte[] buffer, out int length, out ulong steamId, out bool reliable)
        {
            // Outputs are set first, so every false return leaves them at zero.
            length = 0;
            steamId = 0;
            reliable = false;
            if (_self == nint.Zero) return false;

            nint message;
            // Asks for at most one message per call.
            if (ReceiveOn(_self, channel, &message, 1) < 1 || message == nint.Zero) return false;
            try
            {
                var m = (byte*)message;
                length = Math.Max(0, *(int*)(m + MessageSize));
                // Reads the sender's identity type; only a Steam-id sender yields its id.
                steamId = *(int*)(m + MessagePeer) == SteamIdentity ? *(ulong*)(m + MessagePeer + 8) : 0;
                reliable = (*(int*)(m + MessageFlags) & FlagReliable) != 0;
                // A 300-byte message into a null buffer gets a 4096 array; 10,000 bytes into a
                // 4096 buffer gets exactly 10,000. The new array returns through ref, which is how
                // the caller's buffer grows.
                if (buffer == null || buffer.Length < length) buffer = new byte[Math.Max(length, 4096)];
                if (length > 0) new Span<byte>(*(byte**)(m + MessageData), length).CopyTo(buffer);
            }
            finally
            {
                // Steam frees the message only when it is released.
                Release(message);
            }
            return true;
        }

        public bool Accept(ulong steamId)
        {
            if (_self == nint.Zero) return false;
            var identity = stackalloc byte[IdentitySize];
            Identity(identity, steamId);
            return AcceptUser(_self, identity);
        }

        public void Close(ulong steamId)
        {
            if (_self == nint.Zero) return;
            var identity = stackalloc byte[IdentitySize];
            Identity(identity, steamId);
            // The result of closing is ignored.
            CloseUser(_self, identity);
        }

        public bool TryGetStatus(ulong steamId, out SteamMessageStatus status)
        {
            status = default;
            if (_self == nint.Zero) return false;

            var identity = stackalloc byte[IdentitySize];
            Identity(identity, steamId);

            var info = stackalloc byte[952];
            var flags = stackalloc byte[256];
            // Both buffers are zeroed, so any field Steam leaves unwritten reads as zero.
            new Span<byte>(info, 952).Clear();
            new Span<byte>(flags, 256).Clear();

            int state = SessionInfo(_self, identity, info, flags);
            // State 0 means no session with this peer.
            if (state == 0) return false;

            // States 1 and 2 count as connecting, 3 as connected, 4 as closed by the peer, and 5
            // or any negative state as closed; a ping is read only when connected, otherwise -1.
            status = new SteamMessageStatus
            {
                State = state,
                Connecting = state is 1 or 2,
                Connected = state == 3,
                Closed = state is 4 or 5 || state < 0,
                ClosedByPeer = state == 4,
                Relayed = *(uint*)(info + 172) != 0,                  // m_idPOPRelay
                EndReason = *(int*)(info + 180),                      // m_eEndReason
                PingMs = state == 3 ? *(int*)(flags + 4) : -1,        // m_nPing
                QueuedBytes = *(int*)(flags + 36) + *(int*)(flags + 40), // pending unreliable + reliable
            };
            return true;
        }

        /// <summary>
        /// Does nothing; Prepare must run before use.
        /// </summary>
        public SteamMessages() { }
    }
}
