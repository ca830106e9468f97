// Built only by the partial build (-p:CoopPart=Net), in place of src/CoopConfig.cs, whose settings name the
// rest of the co-op: the three developer settings UdpTransport reads, unbound (null) as they are before
// CoopConfig.Bind. The whole build leaves this file out.
using BepInEx.Configuration;

namespace AILimitCoop
{
    public static class CoopConfig
    {
        public static ConfigEntry<int> SimulatedLatencyMs;
        public static ConfigEntry<int> SimulatedJitterMs;
        public static ConfigEntry<int> SimulatedPacketLossPercent;
    }
}
