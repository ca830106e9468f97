/*
 * Builds a global post-processing Volume with a profile of its own holding depth of field, colour
 * adjustments, white balance, vignette and film grain, and drives it from photo mode's choices.
 * Start creates the volume and resets the choices, Stop destroys it, and Ready is false in
 * between. Each Next/Set/Move/Add method changes one choice and calls Apply to write it out, while
 * UpdateFocus runs every frame to steer auto and character focus and place the on-screen marker.
 * Errors go to Problem and the log instead of being thrown.
 */
using System;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace AILimitPhotoMode;

/// <summary>Photo mode's look: depth of field with lenses, colour filters, and extra brightness. They live
/// in a volume of their own so the game's settings are never touched.</summary>
internal sealed class PhotoEffects
{
    private GameObject _go;
    private Volume _volume;
    private VolumeProfile _profile;
    private DepthOfField _dof;
    private ColorAdjustments _color;
    private WhiteBalance _white;
    private Vignette _vignette;
    private FilmGrain _grain;

    /// <summary>The game at its own settings, or a version of its own.</summary>
    public sealed class Filter
    {
        /// <summary>
        /// A zero Saturation, Contrast, Temperature, Vignette or Grain leaves that setting to the
        /// game, because Apply overrides only the non-zero ones.
        /// </summary>
        public string Name, Chinese;
        public float Saturation, Contrast, Temperature, Vignette, Grain, Exposure;
        /// <summary>
        /// The white default 0xFFFFFF leaves the game's colour filter alone; any other value is
        /// overridden through PhotoModeHelpers.Rgb.
        /// </summary>
        public uint Tint = 0xFFFFFF;
    }

    /// <summary>A wide aperture (small number) keeps only a narrow band round the focus sharp. The default
    /// is f/2.8. Band: how far either side of the focus distance stays sharp, as a fraction of it. Ramp: how
    /// gently that fades. NearBlur and FarBlur are how soft it gets at full strength.</summary>
    public readonly struct Aperture
    {
        public readonly string Name;
        public readonly float Band, Ramp, NearBlur, FarBlur;

        public Aperture(string name, float band, float ramp, float nearBlur, float farBlur)
        {
            Name = name;
            Band = band;
            Ramp = ramp;
            NearBlur = nearBlur;
            FarBlur = farBlur;
        }
    }

    public static readonly Filter[] Filters =
    {
        new Filter { Name = "None", Chinese = "无" },
        new Filter { Name = "Vivid", Chinese = "鲜艳", Saturation = 30f, Contrast = 15f },
        new Filter { Name = "Warm", Chinese = "暖色", Temperature = 30f, Saturation = 5f, Vignette = 0.2f },
        new Filter { Name = "Cool", Chinese = "冷色", Temperature = -30f, Saturation = -5f, Vignette = 0.2f },
        new Filter { Name = "Black and white", Chinese = "黑白", Saturation = -100f, Contrast = 10f },
        new Filter { Name = "Noir", Chinese = "黑色电影", Saturation = -100f, Contrast = 45f, Vignette = .45f, Grain = .35f, Exposure = -.3f },
        new Filter { Name = "Sepia", Chinese = "怀旧", Saturation = -100f, Contrast = 5f, Tint = 0xF2D7AE, Vignette = .3f, Grain = .2f },
        new Filter { Name = "Faded film", Chinese = "褪色胶片", Saturation = -35f, Contrast = -25f, Temperature = 12f, Grain = .45f, Vignette = .25f },
        new Filter { Name = "Dream", Chinese = "梦幻", Saturation = 15f, Contrast = -20f, Tint = 0xF0E6FF, Exposure = 0.3f, Vignette = .35f },
    };
    /// <summary>
    /// Ordered widest to narrowest: Band and Ramp grow down the list while both blurs shrink, so
    /// each step forward keeps more of the scene sharp.
    /// </summary>
    public static readonly Aperture[] Apertures =
    {
        new Aperture("f/1.4", .04f, .35f, 8f, 16f),
        new Aperture("f/2", .08f, .6f, 7f, 14f),
        new Aperture("f/2.8", .15f, 1f, 6f, 11f),
        new Aperture("f/4", .25f, 1.6f, 5f, 9f),
        new Aperture("f/5.6", .4f, 2.6f, 4f, 7f),
        new Aperture("f/8", .6f, 4f, 3f, 5f),
    };
    public const int DefaultAperture = 2; // f/2.8
    /// <summary>
    /// In metres, kept within MinFocus to MaxFocus by every method that writes it; auto and
    /// character modes ease it toward a target each frame, while manual mode leaves it where it was
    /// set.
    /// </summary>
    private float _focus = 10f;

    public FocusMode FocusMode { get; private set; }

    public bool Dof => FocusMode != FocusMode.Off;
    public int ApertureIndex { get; private set; } = DefaultAperture;
    public Aperture CurrentAperture => Apertures[ApertureIndex];
    public int FilterIndex { get; private set; }
    public float Brightness { get; private set; }

    /// <summary>The distance depth of field is focused at, in metres from the camera.</summary>
    public float FocusDistance => _focus;

    /// <summary>Where the focus marker sits this frame, in screen pixels (y down), or null when there's
    /// nothing to mark.</summary>
    public Vector2? FocusOnScreen { get; private set; }

    /// <summary>
    /// Holds the last error from Start or Apply; Start clears it and Stop does not.
    /// </summary>
    public string Problem { get; private set; }

    public Filter Current => Filters[FilterIndex];

    /// <summary>The depth of field quality right now.</summary>
    public DofQuality Quality = new DofQuality
    {
        Res = DepthOfFieldResolution.Half, Near = 8, Far = 16, Hq = true, BlurScale = 1f,
    };

    /// <summary>
    /// With Game set, the game's own quality is kept and the other fields are ignored; otherwise
    /// they are all forced, with BlurScale multiplying the lens's blur.
    /// </summary>
    public struct DofQuality
    {
        public bool Game;
        public DepthOfFieldResolution Res;
        public int Near, Far;
        public bool Hq;
        public float BlurScale;

        public override string ToString() => Game ? "game" : $"{Res}/{Near}/{Far}/{(Hq ? "hq" : "-")}/{BlurScale:0.##}";
    }

    /// <summary>
    /// Each Start begins from a fresh volume and default choices, but the focus distance and
    /// Quality survive from before.
    /// </summary>
    public void Start()
    {
        Stop();
        FocusMode = FocusMode.Off;
        ApertureIndex = DefaultAperture;
        FilterIndex = 0;
        Brightness = 0f;
        Problem = null;
        FocusOnScreen = null;
        _head = null;
        _headOf = null;
        try
        {
            _go = new GameObject("AILimitPhotoMode_Volume");
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _volume = _go.AddComponent<Volume>();
            _volume.isGlobal = true;
            // A global volume at priority 10000 and full weight outranks lower-priority volumes
            // everywhere, so every parameter it overrides wins.
            _volume.priority = 10000f;
            _volume.weight = 1f;
            _profile = ScriptableObject.CreateInstance<VolumeProfile>();
            _profile.hideFlags = HideFlags.HideAndDontSave;
            _dof = Add<DepthOfField>();
            _color = Add<ColorAdjustments>();
            _white = Add<WhiteBalance>();
            _vignette = Add<Vignette>();
            _grain = Add<FilmGrain>();
            // The profile is assigned only once all five components exist; any failure before this
            // jumps to the catch, which tears everything down so Ready stays false.
            _volume.sharedProfile = _profile;
            Apply();
        }
        catch (Exception e)
        {
            Problem = e.GetType().Name + ": " + e.Message;
            Log.Warn("[Photo mode] effects unavailable: " + Problem);
            Stop();
        }
    }

    /// <summary>
    /// Adds T by its IL2CPP type and casts the result back to the managed wrapper; a null or failed
    /// cast throws for Start to catch.
    /// </summary>
    private T Add<T>() where T : VolumeComponent
    {
        var c = _profile.Add(Il2CppType.Of<T>(), false);
        var t = c == null ? null : c.TryCast<T>();
        if (t == null)
        {
            throw new InvalidOperationException("could not add " + typeof(T).Name);
        }

        return t;
    }

    /// <summary>
    /// Also called at the top of Start and from its catch. Each Destroy has its own try so a
    /// failure on the object still lets the profile go, and every reference is then nulled, which
    /// makes Ready false and forces a fresh head search.
    /// </summary>
    public void Stop()
    {
        try
        {
            if (PhotoModeHelpers.Alive(_go))
            {
                UnityEngine.Object.Destroy(_go);
            }
        }
        catch { }
        try
        {
            if (PhotoModeHelpers.Alive(_profile))
            {
                UnityEngine.Object.Destroy(_profile);
            }
        }
        catch { }
        _go = null;
        _volume = null;
        _profile = null;
        _dof = null;
        _color = null;
        _white = null;
        _vignette = null;
        _grain = null;
        _head = null;
        _headOf = null;
        FocusOnScreen = null;
    }

    /// <summary>
    /// The writing methods check this first; SetFocus and SetQuality are reached only from callers
    /// that already have.
    /// </summary>
    public bool Ready => PhotoModeHelpers.Alive(_volume) && _dof != null;

    public void NextFocusMode(int step = 1)
    {
        // Cycles through four modes, with step % 4 folding large or negative steps: mode 0 with
        // step -1 gives (0 - 1 + 4) % 4 = 3, and step -5 gives the same.
        FocusMode = (FocusMode)(((int)FocusMode + step % 4 + 4) % 4);
        Apply();
    }

    public void SetFocusMode(FocusMode mode)
    {
        FocusMode = mode;
        Apply();
    }

    public void MoveFocus(float amount)
    {
        if (FocusMode != FocusMode.Manual)
        {
            FocusMode = FocusMode.Manual;
        }
        // Scales rather than adds: 0.1 at 10 m gives 10 × e^0.1 ≈ 11.05 m and -0.1 brings it back,
        // so steps feel alike near and far.
        _focus = PhotoModeHelpers.Clamp(_focus * (float)Math.Exp(amount), MinFocus, MaxFocus);
        Apply();
    }

    /// <summary>The nearest and furthest the focus can be, in metres.</summary>
    public const float MinFocus = 0.2f;
    public const float MaxFocus = 300f;

    public void SetFocusDistance(float metres)
    {
        FocusMode = FocusMode.Manual;
        _focus = PhotoModeHelpers.Clamp(metres, MinFocus, MaxFocus);
        Apply();
    }

    public void NextAperture(int step, bool wrap = false)
    {
        var n = Apertures.Length;
        var i = ApertureIndex + step;
        // With wrap, index 2 stepped by -3 gives ((-1 % 6) + 6) % 6 = 5, the narrowest lens;
        // without wrap the index stops at 0.
        ApertureIndex = wrap ? ((i % n) + n) % n : Math.Max(0, Math.Min(n - 1, i));
        // Choosing a lens while depth of field is off turns it on in auto focus.
        if (FocusMode == FocusMode.Off)
        {
            FocusMode = FocusMode.Auto;
        }
        Apply();
    }

    public void NextFilter(int step = 1)
    {
        // Adding the length lets a step of -1 from index 0 land on the last filter: (0 - 1 + 9) %
        // 9 = 8.
        FilterIndex = (FilterIndex + step + Filters.Length) % Filters.Length;
        Apply();
    }

    /// <summary>Extra brightness on top of the filter's, in stops.</summary>
    public void AddBrightness(float ev)
    {
        // Apply adds this to the filter's own Exposure, so Noir's -0.3 with +0.5 gives +0.2.
        Brightness = PhotoModeHelpers.Clamp(Brightness + ev, -3f, 3f);
        Apply();
    }

    /// <summary>
    /// Resets the choices as Start does, but keeps the volume and the focus distance.
    /// </summary>
    public void Reset()
    {
        FocusMode = FocusMode.Off;
        ApertureIndex = DefaultAperture;
        FilterIndex = 0;
        Brightness = 0f;
        Apply();
    }

    /// <summary>Every frame, because the thing in focus in auto mode and your character's depth both move.</summary>
    public void UpdateFocus(Camera cam, Player player, float dt)
    {
        FocusOnScreen = null;
        if (!Dof || !Ready || !PhotoModeHelpers.Alive(cam))
        {
            return;
        }

        var tr = cam.transform;
        Vector3? pickAt = null; // the point to mark on screen, in whichever mode has one
        var goal = _focus;      // the depth of field's focus distance this frame is heading for
        try
        {
            if (FocusMode == FocusMode.Auto)
            {
                goal = 12f; // used when the ray hits nothing
                // Casts a ray from the camera straight ahead against every layer, up to MaxFocus,
                // and ignores trigger colliders.
                if (Physics.Raycast(tr.position, tr.forward, out var hit, MaxFocus, ~0, QueryTriggerInteraction.Ignore))
                {
                    goal = hit.distance;
                    pickAt = hit.point;
                }
                else
                {
                    pickAt = tr.position + tr.forward * goal;
                }
            }
            else if (FocusMode == FocusMode.Character)
            {
                var head = Head(player);
                var at = head != null ? head.position : GameView.Position(player) + Vector3.up * 1.45f;
                // Uses depth along the view direction, not straight-line distance; a point behind
                // the camera gives a negative value, which the clamp below raises to MinFocus.
                goal = Vector3.Dot(at - tr.position, tr.forward);
                pickAt = at;
            }
        }
        catch { }
        if (FocusMode != FocusMode.Manual)
        {
            goal = PhotoModeHelpers.Clamp(goal, MinFocus, MaxFocus);
            // Eases toward the goal: at 60 frames per second in auto mode, dt × 6 ≈ 0.1, so a
            // tenth of the gap closes each frame, while character focus uses the quicker dt × 10.
            _focus += (goal - _focus) * Math.Min(1f, dt * (FocusMode == FocusMode.Character ? 10f : 6f));
        }
        if (pickAt != null)
        {
            try
            {
                var sp = cam.WorldToScreenPoint(pickAt.Value);
                // Screen points come back with y up and z as depth; only a point in front of the
                // camera and on screen gets a marker, flipped so y runs down.
                if (sp.z > 0f && sp.x >= 0f && sp.x <= Screen.width && sp.y >= 0f && sp.y <= Screen.height)
                {
                    FocusOnScreen = new Vector2(sp.x, Screen.height - sp.y);
                }
            }
            catch { }
        }

        SetFocus();
    }

    // The character's head bone, looked for again whenever the character or its object goes.
    private Transform _head;
    private Player _headOf;

    private Transform Head(Player player)
    {
        if (player == null)
        {
            return null;
        }
        // Reuses the bone while it belongs to the same player and is alive; otherwise it searches
        // the whole hierarchy again, inactive children included.
        if (_headOf == player && PhotoModeHelpers.Alive(_head))
        {
            return _head;
        }
        _headOf = player;
        _head = null;
        try
        {
            foreach (var t in PhotoModeHelpers.Each<Transform>(player.gameObject.GetComponentsInChildren<Transform>(true)))
            {
                if (!PhotoModeHelpers.Alive(t))
                {
                    continue;
                }
                if (t.name == "Bip001 Head")
                {
                    _head = t;
                    break;
                }
            }
        }
        catch { }
        return _head;
    }

    private void SetFocus()
    {
        var f = _focus;
        var a = CurrentAperture;
        // At f/2.8 (Band 0.15, Ramp 1) and 10 m, everything is sharp from 8.5 to 11.5 m, the near
        // transition runs from 4.25 (8.5 / 2) to 8.5 m, and the far transition from 11.5 to 32.5
        // (11.5 + 20 + 1) m.
        var near = f * (1f - a.Band);
        var far = f * (1f + a.Band);
        _dof.nearFocusStart.value = near / (1f + a.Ramp);
        _dof.nearFocusEnd.value = near;
        _dof.farFocusStart.value = far;
        _dof.farFocusEnd.value = far + f * a.Ramp * 2f + a.Ramp;
    }

    /// <summary>
    /// Writes every current choice into the components, and does nothing until Start has succeeded.
    /// </summary>
    private void Apply()
    {
        if (!Ready)
        {
            return;
        }
        try
        {
            var dof = Dof;
            if (!dof || FocusMode == FocusMode.Manual)
            {
                FocusOnScreen = null;
            }
            // focusMode is always overridden, so while the volume exists its Off also outranks
            // depth of field from lower-priority volumes.
            _dof.focusMode.overrideState = true;
            _dof.focusMode.value = dof ? DepthOfFieldMode.Manual : DepthOfFieldMode.Off;
            foreach (var p in new FloatParameter[] { _dof.nearFocusStart, _dof.nearFocusEnd, _dof.farFocusStart, _dof.farFocusEnd })
            {
                p.overrideState = dof;
            }
            if (dof)
            {
                SetFocus();
                SetQuality();
            }
            var f = Current;
            var ev = f.Exposure + Brightness;
            // With no filter and no extra brightness the colour adjustments go inactive; otherwise
            // postExposure is overridden even at 0.
            var tinted = FilterIndex != 0 || Brightness != 0f;
            _color.active = tinted;
            _color.postExposure.overrideState = tinted;
            _color.postExposure.value = ev;
            _color.saturation.overrideState = f.Saturation != 0f;
            _color.saturation.value = f.Saturation;
            _color.contrast.overrideState = f.Contrast != 0f;
            _color.contrast.value = f.Contrast;
            _color.colorFilter.overrideState = f.Tint != 0xFFFFFF;
            _color.colorFilter.value = PhotoModeHelpers.Rgb(f.Tint, 1f);
            // White balance, vignette and grain each switch on only for a filter that uses them.
            _white.active = f.Temperature != 0f;
            _white.temperature.overrideState = f.Temperature != 0f;
            _white.temperature.value = f.Temperature;
            _vignette.active = f.Vignette > 0f;
            _vignette.intensity.overrideState = f.Vignette > 0f;
            _vignette.intensity.value = f.Vignette;
            _grain.active = f.Grain > 0f;
            _grain.intensity.overrideState = f.Grain > 0f;
            _grain.intensity.value = f.Grain;
        }
        catch (Exception e)
        {
            Problem = e.GetType().Name + ": " + e.Message;
            Log.Warn("[Photo mode] effects: " + Problem);
        }
    }

    public void SetQualityTo(DofQuality q)
    {
        Quality = q;
        Apply();
    }

    /// <summary>
    /// Once set, it stays set for this object's life, through Stop and Start.
    /// </summary>
    private bool _qualityFailed;

    /// <summary>The depth of field's own settings apart from the lens, or the game's. A failure is logged
    /// once and the game's quality is kept from then on.</summary>
    private void SetQuality()
    {
        if (_qualityFailed)
        {
            return;
        }
        try
        {
            var a = CurrentAperture;
            var q = Quality;
            // LevelCount is the custom level: the sample counts and blur below then apply.
            _dof.quality.overrideState = !q.Game;
            _dof.quality.value = ScalableSettingLevelParameter.LevelCount;
            // With Game set, these parameters and the quality level stop overriding, so the game's
            // values show through.
            foreach (var p in new VolumeParameter[] { _dof.m_NearSampleCount, _dof.m_FarSampleCount, _dof.m_NearMaxBlur, _dof.m_FarMaxBlur, _dof.m_Resolution, _dof.m_HighQualityFiltering })
            {
                p.overrideState = !q.Game;
            }
            if (q.Game)
            {
                return;
            }
            _dof.m_NearSampleCount.value = q.Near;
            _dof.m_FarSampleCount.value = q.Far;
            // The blur is the lens's blur times BlurScale, so f/1.4 at a scale of 1 gives 8 near
            // and 16 far.
            _dof.m_NearMaxBlur.value = a.NearBlur * q.BlurScale;
            _dof.m_FarMaxBlur.value = a.FarBlur * q.BlurScale;
            _dof.m_Resolution.value = q.Res;
            _dof.m_HighQualityFiltering.value = q.Hq;
        }
        catch (Exception e)
        {
            _qualityFailed = true;
            Log.Warn("[Photo mode] depth of field quality: " + e.GetType().Name + ": " + e.Message + " (the game's quality is kept)");
        }
    }

    /// <summary>
    /// Returns a one-line status. The focus range is printed only when Ready with depth of field
    /// on, and the quality only when Ready. Brightness prints like +0.50, -1.00 or 0.
    /// </summary>
    public string Describe()
    {
        var sb = $"effects ready={Ready} dof={FocusMode} focus={_focus:0.00} aperture={CurrentAperture.Name} " +
                 $"range={(Ready && Dof ? $"{_dof.nearFocusStart.value:0.00}/{_dof.nearFocusEnd.value:0.00}/{_dof.farFocusStart.value:0.00}/{_dof.farFocusEnd.value:0.00}" : "-")} " +
                 $"quality={(Ready ? $"{_dof.quality.value}/{_dof.m_NearMaxBlur.value:0}/{_dof.m_FarMaxBlur.value:0}" : "-")} dofq={Quality} marker={(FocusOnScreen != null ? "on" : "off")} " +
                 $"filter={Current.Name} brightness={Brightness:+0.00;-0.00;0} problem='{Problem}'";
        return sb;
    }
}
