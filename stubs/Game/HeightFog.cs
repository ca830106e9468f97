// Stand-in for the height-fog package the game ships (a global fog component and local override volumes):
// the settings the co-op copies from the level's fog onto an override of its own. Plain state; nothing renders.
using UnityEngine;

namespace AtmosphericHeightFog
{
    public enum FogMode { UseScriptSettings }

    public class HeightFogGlobal : MonoBehaviour
    {
        public Camera mainCamera;
        public Light mainDirectional;
        public int fogAxisMode;
        public int fogLayersMode;
        public int fogCameraMode;
        public float fogColorDuo;
        public float fogDistanceStart;
        public float fogDistanceEnd;
        public float fogDistanceFalloff;
        public float farDistanceHeight;
        public float farDistanceOffset;
        public float skyboxFogIntensity;
        public float skyboxFogHeight;
        public float skyboxFogFalloff;
        public float skyboxFogOffset;
        public float skyboxFogBottom;
        public float skyboxFogFill;
        public float directionalIntensity;
        public float directionalFalloff;
        public Color directionalColor;
        public float noiseIntensity;
        public float noiseMin;
        public float noiseMax;
        public float noiseScale;
        public Vector3 noiseSpeed;
        public float noiseDistanceEnd;
        public float jitterIntensity;
        public float fogHeightFalloff;
    }

    public class HeightFogOverride : MonoBehaviour
    {
        public Camera mainCamera;
        public Light mainDirectional;
        public int fogAxisMode;
        public int fogLayersMode;
        public int fogCameraMode;
        public float fogColorDuo;
        public float fogDistanceStart;
        public float fogDistanceEnd;
        public float fogDistanceFalloff;
        public float farDistanceHeight;
        public float farDistanceOffset;
        public float skyboxFogIntensity;
        public float skyboxFogHeight;
        public float skyboxFogFalloff;
        public float skyboxFogOffset;
        public float skyboxFogBottom;
        public float skyboxFogFill;
        public float directionalIntensity;
        public float directionalFalloff;
        public Color directionalColor;
        public float noiseIntensity;
        public float noiseMin;
        public float noiseMax;
        public float noiseScale;
        public Vector3 noiseSpeed;
        public float noiseDistanceEnd;
        public float jitterIntensity;
        public float fogHeightFalloff;
        public FogMode fogMode;
        public float fogHeightStart;
        public float fogHeightEnd;
        public Color fogColorStart;
        public Color fogColorEnd;
        public float fogIntensity;
        public float volumeDistanceFade;
        public Collider volumeCollider;
        public HeightFogGlobal globalFog;
    }
}
