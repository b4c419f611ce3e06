using RoR2;
using UnityEngine;

namespace EngiArsenal
{
    // Status arcs around the crosshair - they drain around the circle as the value falls.
    internal static class CrosshairHud
    {
        private static Texture2D dot;
        private static float shownFuel = 1f;
        private static float fuelAlpha, heatAlpha, shieldAlpha;
        private static float shownHeat, shownShield;

        /// <summary>
        /// Runs from OnGUI; only Repaint events draw, so layout and input passes do no work and
        /// smoothing advances once per frame.
        /// </summary>
        public static void Draw()
        {
            if (!Plugin.ShowHud.Value || Event.current.type != EventType.Repaint) return;
            if (!Run.instance) return;
            LocalUser lu = LocalUserManager.GetFirstLocalUser();
            CharacterBody body = lu != null ? lu.cachedBody : null;
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;

            if (!dot) dot = MakeDot();

            float dt = Time.unscaledDeltaTime;
            // Scales from a 1080-pixel-high reference; e.g. 1440p at HudSize 1 gives s = 1.333,
            // radius 58.7 px.
            float s = Screen.height / 1080f * Mathf.Clamp(Plugin.HudSize.Value, 0.5f, 2f);
            Vector2 center = new Vector2(Screen.width / 2f, Screen.height / 2f); // crosshair is centered
            float radius = 44f * s, dotSize = 5f * s;

            // Jetpack fuel - right side: gold, red when low
            if (Jetpack.HasJetpack(body))
            {
                JetpackFuel jf = body.GetComponent<JetpackFuel>();
                float fuel = jf ? Mathf.Clamp01(jf.fuel) : 1f;
                bool flying = jf && (jf.flying || jf.braking);
                // Eases the shown fuel toward the real value at 3 per second, so a full drain
                // animates in about a third of a second.
                shownFuel = Mathf.MoveTowards(shownFuel, fuel, dt * 3f);
                // Stays visible while fuel is below 99.5%, so the arc only fades once refuelling
                // is complete.
                fuelAlpha = Fade(fuelAlpha, flying || fuel < 0.995f, dt);
                Color fuelCol = fuel <= 0.2f ? new Color(1f, 0.3f, 0.25f) : new Color(1f, 0.75f, 0.25f);
                // right side, y-up for DrawArc's angles: 0 = right
                DrawArc(center, radius, dotSize, -55f, 55f, shownFuel, fuelCol, fuelAlpha);
            }

            // Heat - left side for the twin guns, shifting from yellow toward red
            if (body.skillLocator && body.skillLocator.primary
                && body.skillLocator.primary.skillDef == Plugin.TwinGunsSkill)
            {
                GunHeat gh = body.GetComponent<GunHeat>();
                float heat = gh ? Mathf.Clamp01(gh.heat) : 0f;
                bool over = gh && gh.overheated;
                // Rises instantly with heat but cools gradually, so spikes show at once.
                shownHeat = heat >= shownHeat ? heat : Mathf.MoveTowards(shownHeat, heat, dt * 6f);
                heatAlpha = Fade(heatAlpha, heat > 0.001f, dt);
                Color heatCol;
                if (over)
                {
                    // Overheated - pulse between two reds
                    heatCol = Mathf.Repeat(Time.unscaledTime * 4f, 1f) < 0.5f
                        ? new Color(1f, 0.15f, 0.1f) : new Color(1f, 0.55f, 0.4f);
                }
                else heatCol = Color.Lerp(new Color(1f, 0.9f, 0.4f), new Color(1f, 0.35f, 0.15f), heat);
                // left side sweeping from bottom to top
                DrawArc(center, radius, dotSize, 235f, 125f, shownHeat, heatCol, heatAlpha, over);
            }

            // Personal shield - bottom, slightly further out. 200 stacks = pulse ready
            if (PersonalShield.ShieldBuff)
            {
                int stacks = body.GetBuffCount(PersonalShield.ShieldBuff);
                bool pulseAvailable = stacks >= PersonalShield.PulseStacks;
                // Charge fills over 0 to 100 stacks; from 200 the arc is drawn full and flashing
                // instead, and 100 to 199 also reads full.
                float shield = pulseAvailable ? 0f : Mathf.Clamp01(stacks / 100f);
                shownShield = Mathf.MoveTowards(shownShield, shield, dt * 3f);
                shieldAlpha = Fade(shieldAlpha, stacks > 0, dt);
                // Pulse-ready: the whole arc flashes white instead
                Color shieldCol = pulseAvailable && Mathf.Repeat(Time.unscaledTime * 8f, 1f) < 0.5f
                    ? Color.white : new Color(0.5f, 0.85f, 1f);
                float shieldRadius = radius + 8f * s;
                // Pulse-ready draws the full arc
                DrawArc(center, shieldRadius, dotSize, 240f, 300f, pulseAvailable ? 1f : shownShield, shieldCol, shieldAlpha);
            }
        }

        /// <summary>
        /// Fades in fast (about 0.17 s) and out slowly (about 0.67 s).
        /// </summary>
        private static float Fade(float alpha, bool show, float dt)
        {
            return Mathf.MoveTowards(alpha, show ? 1f : 0f, dt * (show ? 6f : 1.5f));
        }

        // Dot-based segments, y-up for the angles - start/end in degrees
        private static void DrawArc(Vector2 center, float radius, float size, float startDeg, float endDeg,
                                    float fill, Color color, float alpha, bool roundUp = true)
        {
            if (alpha <= 0.01f) return;
            const int segments = 16;
            float lit = Mathf.Clamp01(fill) * segments;
            // round up so any value above 0 lights at least one segment; floor instead
            // for intensity reads so they only light once filled to that intensity
            int litSegments = roundUp ? Mathf.CeilToInt(lit - 0.001f) : Mathf.FloorToInt(lit + 0.001f);
            Color prev = GUI.color;
            for (int i = 0; i < segments; i++)
            {
                float t = i / (float)(segments - 1);
                float a = Mathf.Lerp(startDeg, endDeg, t) * Mathf.Deg2Rad;
                float dx = center.x + Mathf.Cos(a) * radius;
                float dy = center.y - Mathf.Sin(a) * radius; // GUI y grows downward
                GUI.color = i < litSegments
                    ? new Color(color.r, color.g, color.b, 0.9f * alpha)
                    : new Color(0f, 0f, 0f, 0.35f * alpha);
                GUI.DrawTexture(new Rect(dx - size / 2f, dy - size / 2f, size, size), dot);
            }
            GUI.color = prev;
        }

        /// <summary>
        /// 16x16 white texture whose alpha falls off radially, with a solid core and soft edge.
        /// </summary>
        private static Texture2D MakeDot()
        {
            Texture2D tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(8f, 8f)) / 8f;
                    tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01((1f - d) * 3f)));
                }
            tex.Apply();
            return tex;
        }
    }
}
