using Il2CppInterop.Runtime;

namespace AILimitCoop.Game
{
    static partial class ReachEnvelope
    {
        /// Proves the hitbox runtime's layout once: each field is looked up by name and must sit at its
        /// expected offset. Any difference disables the envelope for the rest of the session. A class that
        /// cannot be read yet leaves the state unresolved.
        static bool Resolve(nint hitBox)
        {
            if (_state != 0)
            {
                return _state > 0;
            }
            nint klass = IL2CPP.il2cpp_object_get_class(hitBox);
            if (klass == nint.Zero)
            {
                return false;
            }
            _current = Offset(klass, "_CurrentPoint");
            _last = Offset(klass, "_LastPoint");
            _halfHeight = Offset(klass, "_HalfHeight");
            _radius = Offset(klass, "_Radius");
            if (_current != ExpectedCurrent || _last != ExpectedLast
                || _halfHeight != ExpectedHalfHeight || _radius != ExpectedRadius)
            {
                _state = -1;
                Util.Log.Warn($"[Hit] reach check: hitbox layout changed (current {_current}, last {_last}, " +
                    $"half height {_halfHeight}, radius {_radius}); the swing envelope check is off");
                return false;
            }
            _state = 1;
            return true;
        }
    }
}
