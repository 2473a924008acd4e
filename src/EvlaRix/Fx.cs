/*
 * Spawns short visual effects: Particles builds a fully configured particle system on a new
 * GameObject and plays it, while Quad and Tint place and recolour an effect quad. Materials come
 * from Assets3D as additive or alpha-blended.
 */
using UnityEngine;

namespace EvlaRix {
public static partial class Fx {
    /// <summary>
    /// Builds the system on an inactive object and activates it only once setup is complete.
    /// Non-looping systems destroy themselves; looping ones are left to the caller.
    /// </summary>
    public static ParticleSystem Particles(Transform parent, Vector3 pos, Color color, Texture tex, int burst,
        float life, float size, float speed, bool loop = false, float rate = 0f, Vector3? shapeBox = null,
        float radius = 0.2f, float gravity = 0f, Color? color2 = null, bool additive = true, float duration = 0.5f,
        bool hemisphereUp = false) {
        var go = new GameObject("ps");
        go.SetActive(false);              // configure before the first frame
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = pos;
        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.playOnAwake = false; main.loop = loop; main.duration = duration;
        // Each start value is drawn between a fraction of the argument and the argument itself.
        // For example, life 1, speed 2 and size 0.5 give lifetimes 0.55–1, speeds 0.7–2 and sizes
        // 0.225–0.5.
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.55f, life);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.35f, speed);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.45f, size);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = color2.HasValue ? new ParticleSystem.MinMaxGradient(color, color2.Value) : color;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 3000;
        main.gravityModifier = gravity;
        var em = ps.emission; em.rateOverTime = rate;
        // The count is cast to short and fires once at time 0. With burst 0 only rate emits.
        if (burst > 0) em.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, (short)burst) });
        var sh = ps.shape;
        if (shapeBox.HasValue) { sh.shapeType = ParticleSystemShapeType.Box; sh.scale = shapeBox.Value; }
        else if (hemisphereUp) { sh.shapeType = ParticleSystemShapeType.Hemisphere; sh.radius = radius; sh.rotation = new Vector3(-90, 0, 0); } // rotated so the hemisphere opens upward
        else { sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = radius; }

        // Quick fade-in, gentle fall-off, fade-out at the end of life.
        var col = ps.colorOverLifetime; col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                     new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f),
                             new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;
        var szm = ps.sizeOverLifetime; szm.enabled = true;
        // Size multiplier grows from 0.6 to full size at 20% of life, then shrinks to 0.2 by the
        // end.
        szm.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 0.6f), new Keyframe(0.2f, 1f), new Keyframe(1f, 0.2f)));

        var rend = go.GetComponent<ParticleSystemRenderer>();
        rend.sharedMaterial = additive ? Assets3D.Add(tex) : Assets3D.Alpha(tex);
        rend.renderMode = ParticleSystemRenderMode.Billboard;
        go.SetActive(true);
        ps.Play();
        // The object lives until the last particles emitted at the end of the duration have run
        // their full life, plus a margin. With duration 0.5 and life 1 it is destroyed after 2 s.
        if (!loop) UnityEngine.Object.Destroy(go, duration + life + 0.5f);
        return ps;
    }

    public static GameObject Quad(Transform parent, Vector3 pos, Quaternion rot, Vector3 scale, Texture tex, Color tint, bool additive = true) {
        var go = Assets3D.QuadObj("fxquad", parent, additive ? Assets3D.Add(tex) : Assets3D.Alpha(tex));
        go.transform.position = pos;
        go.transform.rotation = rot;
        go.transform.localScale = scale;
        // Only a tint is passed to Assets3D.SetTex, under the _TintColor property the effect
        // materials use.
        Assets3D.SetTex(go.GetComponent<MeshRenderer>(), null, tint, "_TintColor");
        return go;
    }

    /// <summary>
    /// Recolours a quad made by Quad through the same _TintColor path.
    /// </summary>
    public static void Tint(GameObject go, Color c) { Assets3D.SetTex(go.GetComponent<MeshRenderer>(), null, c, "_TintColor"); }
}
}
