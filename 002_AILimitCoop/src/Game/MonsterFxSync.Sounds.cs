using System.Reflection;
using System.Runtime.InteropServices;
using AILimitCoop.Util;

namespace AILimitCoop.Game;

public sealed unsafe partial class MonsterFxSync
{
    /// <summary>
    /// Warms the sound filter with the game's own sound methods (those of Monster and of the action
    /// groups with "Sound" in their name), read from the method pointers the interop classes keep,
    /// so the first sound of a fight is recognised without a name lookup in the middle of combat.
    /// Nothing is seeded where those pointers are not set.
    /// </summary>
    private void SeedSoundMethods()
    {
        foreach (var type in new[] { typeof(Monster), typeof(MonsterActionGroupParent) })
        {
            try
            {
                foreach (var field in type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static))
                {
                    if (field.FieldType != typeof(IntPtr) || !field.Name.StartsWith("NativeMethodInfoPtr_", StringComparison.Ordinal) ||
                        field.Name.IndexOf("Sound", StringComparison.Ordinal) < 0)
                        continue;
                    var method = (IntPtr)field.GetValue(null);
                    if (method == IntPtr.Zero) continue;
                    // The compiled code's address is the first field of the IL2CPP method info.
                    var code = Marshal.ReadIntPtr(method);
                    if (code != IntPtr.Zero) _soundFilter.IsSound(code, method);
                }
            }
            catch (Exception ex) { Log.Debug($"[EnemyFx] seeding sound methods from {type.Name}: {ex.Message}"); }
        }
    }
}
