// Stand-in for the game's camera work: the camera hangs from its look-at point, which follows the camera's owner
// (the local player, or the body it is set to) in each late update; turning that point turns the view round it.
using UnityEngine;

public partial class CameraManager
{
    /// <summary>How high above its owner's feet the camera looks.</summary>
    public const float LookHeight = 1.5f;

    void LateUpdate() => OnLateFixedUpdate();

    /// <summary>The look-at point goes to its owner.</summary>
    void Follow()
    {
        if (!_Running || !_Owner || !_CameraLookAtInfoTrans) return;
        _CameraLookAtInfoTrans.position = _Owner.transform.position + Vector3.up * LookHeight;
    }
}
