/*
 * Holds the GLSL source of the viewer's shader programs as raw string constants of the partial
 * NativeViewer class. The main vertex stage expands each instanced draw from transforms packed in
 * a texture, and two fragment stages consume it. The shaded stage filters fragments by clip box,
 * planes, element state and pass, then lights them or writes a pick code. The snapping stage
 * writes only codes. Both put a world point in the second target, and the edge and SSAO passes
 * read world points from uPos, taking a w below 0.5 as empty. The box, line, background, post and
 * ground-shadow programs are small independent stages.
 */
namespace LorviTix;

// GLSL sources of the viewer's programs. Attribute locations and uniform names are the ones
// NativeViewer.GlInit.cs binds. Texture units: 0 instances, 1 element state, 2 shadow map, 3 visibility
// (with uCull 1: per packed slot, the real instance index), 4 colours, 5 draw opacity, 6 cap
// crossing, 7 user flags.
// An instance is four RGBA32F texels: three rows of a 3x4 transform (translation in w) and a fourth
// texel holding the model colour in rgb and the element's local index in w. Element state bits:
// 1 draw as glass, 2 hidden, 4 selected, 8 isolated; bits 4-7 the glass opacity level (0-15).
public partial class NativeViewer
{
    /// <summary>
    /// The version is 460 because gl_BaseInstance is built in only from GLSL 4.60. The instance
    /// index is base instance plus instance id; with uCull 1 the visibility texel replaces it,
    /// rounded by + 0.5. texel() turns a linear index into a column and row, so index 10 in a
    /// 4-wide texture reads (2, 2). Authored normal (63, 126) decodes to angles (pi/2, pi/2),
    /// giving (1, 0, 0) before the instance's 3x3 part is applied. Unauthored normals stay zero, so
    /// the fragment stage derives one from screen derivatives. Cap 1 becomes 2 under a negative
    /// determinant; cap 0 stays 0.
    /// </summary>
    const string VertexSrc = """
        #version 460 core
        layout(location = 0) in vec3 aPos;
        layout(location = 1) in vec2 aNrm;
        layout(location = 2) in float aCap;
        uniform mat4 uMVP;
        uniform vec3 uOffset;
        uniform sampler2D uInstTex; uniform int uInstTexW;
        uniform sampler2D uVisTex; uniform int uVisTexW; uniform int uCull;
        uniform sampler2D uDrawOpacityTex; uniform int uDrawOpacityW;
        uniform float uIdBase;
        uniform float uAuthoredNormals;
        uniform float uPointSize;
        out vec3 vWorld;
        out vec3 vNormal;
        flat out float vId;
        flat out float vOpacity;
        flat out float vInstance;
        flat out vec3 vColor;
        out float vCap;
        vec4 texel(sampler2D t, int w, int i) { return texelFetch(t, ivec2(i % w, i / w), 0); }
        void main() {
            int inst = gl_BaseInstance + gl_InstanceID;
            if (uCull == 1) inst = int(texel(uVisTex, uVisTexW, inst).r + 0.5);
            vec4 r0 = texel(uInstTex, uInstTexW, inst * 4);
            vec4 r1 = texel(uInstTex, uInstTexW, inst * 4 + 1);
            vec4 r2 = texel(uInstTex, uInstTexW, inst * 4 + 2);
            vec4 r3 = texel(uInstTex, uInstTexW, inst * 4 + 3);
            vec4 p = vec4(aPos, 1.0);
            vWorld = vec3(dot(r0, p), dot(r1, p), dot(r2, p)) + uOffset;
            vec3 n = vec3(0.0);
            if (uAuthoredNormals > 0.5) {
                // xbim-u8x2: longitude around Y, then latitude from +Y, each in 252 steps.
                vec2 a = aNrm / 252.0 * vec2(6.2831853, 3.1415927);
                n = vec3(sin(a.y) * sin(a.x), cos(a.y), sin(a.y) * cos(a.x));
                n = normalize(n * mat3(r0.xyz, r1.xyz, r2.xyz));
            }
            vNormal = n;
            vId = uIdBase + r3.w;
            vOpacity = uDrawOpacityW > 0 ? texel(uDrawOpacityTex, uDrawOpacityW, inst).r : 1.0;
            vInstance = float(inst);
            vColor = r3.rgb;
            // A mirroring instance turns the winding, so an outward solid shows as inward.
            vCap = determinant(mat3(r0.xyz, r1.xyz, r2.xyz)) < 0.0 && aCap > 0.5 ? 3.0 - aCap : aCap;
            gl_PointSize = uPointSize;
            gl_Position = uMVP * vec4(vWorld, 1.0);
        }
        """;

    /// <summary>
    /// Fragments are dropped in order: outside the clip box, on the positive side of a plane whose
    /// mask bit is set, hidden, outside an active isolation, or not owned by the pass. A glass
    /// element (own 2) is dropped in mode 1 and kept in mode 2. The pick branch writes id + 1 as
    /// bytes, so id 300 gives (45, 1, 0). It folds the normal octahedrally into two 12-bit fields
    /// stored as packed + 1, so a hit's w is at least 1. Otherwise alpha comes from draw opacity or
    /// the glass level, so state 0xA1 gives 10 / 15. Light is 0.45 ambient plus up to 0.55 diffuse.
    /// </summary>
    const string FragmentSrc = """
        #version 460 core
        in vec3 vWorld;
        in vec3 vNormal;
        flat in float vId;
        flat in float vOpacity;
        flat in float vInstance;
        flat in vec3 vColor;
        in float vCap;
        uniform vec3 uEye; uniform vec3 uViewDir; uniform float uOrtho;
        uniform float uPick;
        uniform float uClip; uniform vec3 bMin; uniform vec3 bMax;
        uniform float uPlaneClip; uniform int uPlaneMask;
        uniform vec3 uPlanePoints[6]; uniform vec3 uPlaneNormals[6];
        uniform float uCaps; uniform vec4 uCapFill; uniform vec4 uCapHatch;
        uniform sampler2D uCrossTex; uniform int uCrossW;
        uniform sampler2D uElState; uniform int uStateW; uniform float uIsolationActive;
        uniform sampler2D uUserFlags; uniform int uUserFlagsW; uniform float uUserTransAlpha;
        uniform sampler2D uColorTex; uniform int uColorW; uniform int uDrawOpacityW;
        uniform float uGlassMode; uniform float uGlassAlpha;
        uniform float uClashFocusA; uniform float uClashFocusB; uniform float uClashXrayB;
        uniform vec3 uSun; uniform float uSunMode; uniform float uSunUp;
        // Unit 2 from the link on: a shadow sampler may not share unit 0 with the sampler2Ds.
        uniform mat4 uLightVP; layout(binding = 2) uniform sampler2DShadow uShadowMap; uniform float uShadows;
        uniform float uShadowTexel; uniform float uNormalBias;
        layout(location = 0) out vec4 oColor;
        layout(location = 1) out vec4 oPos;
        vec4 texel(sampler2D t, int w, int i) { return texelFetch(t, ivec2(i % w, i / w), 0); }
        float shadow(vec3 world, vec3 n) {
            vec4 l = uLightVP * vec4(world + n * uNormalBias, 1.0);
            vec3 c = l.xyz / l.w * 0.5 + 0.5;
            // Four compared samples two texels apart, each filtered over 2x2 texels by the hardware:
            // 16 comparisons.
            float lit = 0.0;
            for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++)
                lit += texture(uShadowMap, vec3(c.xy + (vec2(x, y) * 2.0 - 1.0) * uShadowTexel, c.z - 0.0005));
            return lit / 4.0;
        }
        void main() {
            if (uClip > 0.5 && (any(lessThan(vWorld, bMin)) || any(greaterThan(vWorld, bMax)))) discard;
            if (uPlaneClip > 0.5)
                for (int i = 0; i < 6; i++)
                    if ((uPlaneMask & (1 << i)) != 0 && dot(vWorld - uPlanePoints[i], uPlaneNormals[i]) > 0.0) discard;
            int id = int(vId + 0.5);
            int state = uStateW > 0 ? int(texel(uElState, uStateW, id).r * 255.0 + 0.5) : 0;
            if ((state & 2) != 0 || (uIsolationActive > 0.5 && (state & 8) == 0)) discard;
            bool selected = (state & 4) != 0;
            bool glass = uDrawOpacityW > 0 ? vOpacity < 0.98 : (state & 1) != 0;
            bool userTransparent = uUserFlagsW > 0 && texel(uUserFlags, uUserFlagsW, id).r > 0.5;
            // Glass mode 1 (main pass) leaves out what the glass (2) and user-transparency (3)
            // passes draw, and those draw only their own; 0 leaves out only the user-transparent.
            // The clash x-ray draws element B alone.
            float own = userTransparent ? 3.0 : glass ? 2.0 : 1.0;
            if (uClashXrayB > 0.5 ? float(id) != uClashFocusB : uGlassMode > 0.5 ? abs(own - uGlassMode) > 0.5 : own > 2.5) discard;
            vec3 n = length(vNormal) > 0.0 ? normalize(vNormal) : normalize(cross(dFdx(vWorld), dFdy(vWorld)));
            vec3 toEye = uOrtho > 0.5 ? -uViewDir : normalize(uEye - vWorld);
            // Oriented by the eye alone: a mirrored instance shows its outer faces as back faces.
            if (dot(n, toEye) < 0.0) n = -n;
            if (uPick > 0.5) {
                int code = id + 1;
                oColor = vec4(float(code & 255), float((code >> 8) & 255), float((code >> 16) & 255), 255.0) / 255.0;
                vec2 o = n.xy / (abs(n.x) + abs(n.y) + abs(n.z));
                if (n.z < 0.0) o = (1.0 - abs(o.yx)) * sign(o);
                int packed = int((o.x * 0.5 + 0.5) * 4094.0) | (int((o.y * 0.5 + 0.5) * 4094.0) << 12);
                oPos = vec4(vWorld, float(packed + 1));
                return;
            }
            vec3 base = vColor;
            if (uColorW > 0) { vec4 c = texel(uColorTex, uColorW, id); if (c.a > 0.0) base = c.rgb; }
            float alpha = uDrawOpacityW > 0 ? vOpacity : (state & 1) != 0 ? float(state >> 4) / 15.0 : 1.0;
            if (userTransparent) alpha = min(alpha, uUserTransAlpha);
            if (glass) alpha = min(alpha, uGlassAlpha);
            if (float(id) == uClashFocusA) base = mix(base, vec3(0.95, 0.30, 0.20), 0.6);
            if (float(id) == uClashFocusB) { base = mix(base, vec3(0.20, 0.45, 0.95), 0.6); if (uClashXrayB > 0.5) alpha = min(alpha, 0.45); }
            // Cap topology 1 (outward) shows its inside through back faces, 2 (inward) through front faces.
            // Only DrawModels' passes (modes 0 and 1) bind each model's own crossing texture.
            if (uCaps > 0.5 && uGlassMode < 1.5 && vCap > 0.5 && (vCap > 1.5) == gl_FrontFacing && uCrossW > 0 && texel(uCrossTex, uCrossW, int(vInstance)).r > 0.5) {
                base = uCapFill.w > 0.5 ? uCapFill.rgb : base * 0.85;
                vec2 h = gl_FragCoord.xy / max(uCapHatch.y * 0.1, 4.0);
                if (uCapHatch.x > 0.5 && fract(h.x + h.y) < 0.12) base *= 0.55;
                if (uCapHatch.x > 1.5 && fract(h.x - h.y) < 0.12) base *= 0.55;
            }
            vec3 light = uSunMode > 0.5 ? normalize(uSun) : normalize(vec3(0.3, 0.4, 0.85));
            float diffuse = max(dot(n, light), 0.0);
            if (uSunMode > 0.5 && uSunUp < 0.5) diffuse = 0.0;
            if (uShadows > 0.5) diffuse *= shadow(vWorld, n);
            vec3 color = base * (0.45 + 0.55 * diffuse) + 0.08 * max(dot(n, toEye), 0.0);
            if (selected) color = mix(color, vec3(0.20, 0.55, 1.0), 0.45);
            oColor = vec4(color, alpha);
            oPos = vec4(vWorld, 1.0);
        }
        """;

    // Used with VertexSrc: snapping edges (uSnapKind 2) and vertices (3) write the element id + 1 and
    // the kind into the snap target, and the world point beside it.
    const string MeasureSnapFragmentSrc = """
        #version 460 core
        in vec3 vWorld;
        flat in float vId;
        uniform float uSnapKind;
        uniform float uClip; uniform vec3 bMin; uniform vec3 bMax;
        uniform float uPlaneClip; uniform int uPlaneMask;
        uniform vec3 uPlanePoints[6]; uniform vec3 uPlaneNormals[6];
        uniform sampler2D uElState; uniform int uStateW; uniform float uIsolationActive;
        layout(location = 0) out vec4 oColor;
        layout(location = 1) out vec4 oPos;
        void main() {
            if (uClip > 0.5 && (any(lessThan(vWorld, bMin)) || any(greaterThan(vWorld, bMax)))) discard;
            if (uPlaneClip > 0.5)
                for (int i = 0; i < 6; i++)
                    if ((uPlaneMask & (1 << i)) != 0 && dot(vWorld - uPlanePoints[i], uPlaneNormals[i]) > 0.0) discard;
            int id = int(vId + 0.5);
            int state = uStateW > 0 ? int(texelFetch(uElState, ivec2(id % uStateW, id / uStateW), 0).r * 255.0 + 0.5) : 0;
            if ((state & 2) != 0 || (uIsolationActive > 0.5 && (state & 8) == 0)) discard;
            int code = id + 1;
            oColor = vec4(float(code & 255), float((code >> 8) & 255), float((code >> 16) & 255), uSnapKind * 64.0) / 255.0;
            oPos = vec4(vWorld, uSnapKind);
        }
        """;

    /// <summary>
    /// The face number goes out flat, so each primitive carries the provoking vertex's value
    /// unchanged. BoxFragmentSrc can then match it against uActive and uHover with a 0.5 tolerance,
    /// so face 3 matches 3.0. The active face takes uSel at uAlphaSel and wins over hover. A
    /// hovered face mixes tint and selection halfway at 70% of uAlphaSel, and the remaining faces
    /// use uTint at uAlpha.
    /// </summary>
    const string BoxVertexSrc = """
        #version 330 core
        layout(location = 0) in vec3 aPos;
        layout(location = 1) in float aFace;
        uniform mat4 uMVP;
        flat out float vFace;
        void main() { vFace = aFace; gl_Position = uMVP * vec4(aPos, 1.0); }
        """;

    // Faces are numbered from 1; uActive and uHover name the highlighted face (0 = none).
    const string BoxFragmentSrc = """
        #version 330 core
        flat in float vFace;
        uniform float uActive; uniform float uHover;
        uniform vec3 uTint; uniform float uAlpha;
        uniform vec3 uSel; uniform float uAlphaSel;
        out vec4 oColor;
        void main() {
            bool activeFace = uActive > 0.5 && abs(vFace - uActive) < 0.5;
            bool hover = uHover > 0.5 && abs(vFace - uHover) < 0.5;
            oColor = activeFace ? vec4(uSel, uAlphaSel) : hover ? vec4(mix(uTint, uSel, 0.5), uAlphaSel * 0.7) : vec4(uTint, uAlpha);
        }
        """;

    // Full-screen triangle for the post passes (edges, background, SSAO, resolve).
    const string EdgeVertexSrc = """
        #version 330 core
        out vec2 vUv;
        void main() {
            vec2 p = vec2((gl_VertexID << 1) & 2, gl_VertexID & 2);
            vUv = p;
            gl_Position = vec4(p * 2.0 - 1.0, 0.0, 1.0);
        }
        """;

    // An edge is where the element id changes within uRadius pixels, or where the surface
    // position jumps in depth.
    const string EdgeFragmentSrc = """
        #version 330 core
        in vec2 vUv;
        uniform sampler2D uId; uniform sampler2D uPos;
        uniform float uEdgeAlpha; uniform int uRadius;
        uniform vec3 uEye; uniform vec3 uViewDir; uniform float uOrtho;
        out vec4 oColor;
        float depthAt(ivec2 p) {
            vec4 w = texelFetch(uPos, p, 0);
            if (w.a < 0.5) return 1e30;
            return uOrtho > 0.5 ? dot(w.xyz - uEye, uViewDir) : length(w.xyz - uEye);
        }
        void main() {
            ivec2 p = ivec2(gl_FragCoord.xy);
            vec4 id = texelFetch(uId, p, 0);
            float d = depthAt(p);
            int r = max(1, uRadius);
            float edge = 0.0;
            for (int i = 0; i < 4; i++) {
                ivec2 o = ivec2(i == 0 ? r : i == 1 ? -r : 0, i == 2 ? r : i == 3 ? -r : 0);
                vec4 other = texelFetch(uId, p + o, 0);
                float od = depthAt(p + o);
                if (any(notEqual(other.rgb, id.rgb)) || abs(od - d) > 0.02 * min(od, d)) edge = 1.0;
            }
            if (edge < 0.5) discard;
            oColor = vec4(0.08, 0.09, 0.10, uEdgeAlpha);
        }
        """;

    /// <summary>
    /// Blends from uBottom at the lowest pixel row to uTop at gl_FragCoord.y = uHeight, clamped
    /// past either end. On a target 1080 pixels high with uHeight 1080, the pixel centre at y 540.5
    /// is almost an even mix. Alpha is always 1, so the gradient fully covers whatever the target
    /// held.
    /// </summary>
    const string BackgroundFragmentSrc = """
        #version 330 core
        uniform vec3 uTop; uniform vec3 uBottom; uniform float uHeight;
        out vec4 oColor;
        void main() { oColor = vec4(mix(uBottom, uTop, clamp(gl_FragCoord.y / uHeight, 0.0, 1.0)), 1.0); }
        """;

    // Screen-space ambient occlusion from the world positions of the pick pass.
    const string SsaoFragmentSrc = """
        #version 330 core
        uniform sampler2D uPos;
        uniform vec3 uEye; uniform vec2 uSize;
        uniform float uRadiusPx; uniform float uWorldR; uniform float uStrength;
        out vec4 oColor;
        void main() {
            ivec2 p = ivec2(gl_FragCoord.xy);
            vec4 c = texelFetch(uPos, p, 0);
            if (c.a < 0.5) discard;
            float occlusion = 0.0;
            for (int i = 0; i < 8; i++) {
                float a = float(i) * 0.785398;
                ivec2 q = clamp(p + ivec2(vec2(cos(a), sin(a)) * uRadiusPx), ivec2(0), ivec2(uSize) - 1);
                vec4 s = texelFetch(uPos, q, 0);
                if (s.a < 0.5) continue;
                vec3 d = s.xyz - c.xyz;
                float closer = length(c.xyz - uEye) - length(s.xyz - uEye);
                if (closer > 0.0 && length(d) < uWorldR) occlusion += 1.0 - length(d) / uWorldR;
            }
            oColor = vec4(0.0, 0.0, 0.0, clamp(occlusion / 8.0 * uStrength, 0.0, 0.6));
        }
        """;

    // Copies the resolved frame (uTex of uSize pixels) to the target.
    const string PostFragmentSrc = """
        #version 330 core
        uniform sampler2D uTex; uniform vec2 uSize;
        out vec4 oColor;
        void main() { oColor = vec4(texture(uTex, gl_FragCoord.xy / uSize).rgb, 1.0); }
        """;

    /// <summary>
    /// gl_PointSize 9 affects only point primitives, and in a core profile only while program point
    /// size is enabled. The same program therefore draws plain lines or 9-pixel markers depending
    /// on the draw mode. Positions go straight through uMVP, with no instance texture or uOffset
    /// step as in the main vertex stage.
    /// </summary>
    const string LineVertexSrc = """
        #version 330 core
        layout(location = 0) in vec3 aPos;
        uniform mat4 uMVP;
        void main() { gl_PointSize = 9.0; gl_Position = uMVP * vec4(aPos, 1.0); }
        """;

    /// <summary>
    /// Every covered pixel gets one opaque uColor with no lighting. Unlike the main and snapping
    /// fragment stages, nothing here tests the clip box, section planes or element state, so these
    /// lines are never cut away.
    /// </summary>
    const string LineFragmentSrc = """
        #version 330 core
        uniform vec3 uColor;
        out vec4 oColor;
        void main() { oColor = vec4(uColor, 1.0); }
        """;

    /// <summary>
    /// The shift is scaled by w so it survives the fragment stage's perspective divide. As a worked
    /// case, an orthographic light spanning 200 units of depth has a z row of length 0.01. A bias
    /// of 0.5 then lowers clip z by 0.005, or 0.0025 in the 0 to 1 depth the map compares.
    /// GroundShadowFragmentSrc drops pixels outside the map's unit cube and averages nine unlit
    /// tests one texel apart. It discards fully lit pixels, so a fully shadowed pixel becomes black
    /// at alpha 0.35.
    /// </summary>
    const string GroundShadowVertexSrc = """
        #version 330 core
        layout(location = 0) in vec3 aPos;
        uniform mat4 uMVP; uniform mat4 uLightVP; uniform float uWorldBias;
        out vec4 vLight;
        void main() {
            vLight = uLightVP * vec4(aPos, 1.0);
            // The bias is a world distance toward the light; the light's orthographic clip depth
            // changes by the length of its z row per unit of distance.
            vLight.z -= uWorldBias * length(vec3(uLightVP[0][2], uLightVP[1][2], uLightVP[2][2])) * vLight.w;
            gl_Position = uMVP * vec4(aPos, 1.0);
        }
        """;

    // The ground darkens where the sun's depth map sees the model before the ground.
    const string GroundShadowFragmentSrc = """
        #version 330 core
        in vec4 vLight;
        uniform sampler2DShadow uShadowMap; uniform float uShadowTexel;
        out vec4 oColor;
        void main() {
            vec3 c = vLight.xyz / vLight.w * 0.5 + 0.5;
            if (any(lessThan(c, vec3(0.0))) || any(greaterThan(c, vec3(1.0)))) discard;
            float shade = 0.0;
            for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++)
                shade += 1.0 - texture(uShadowMap, vec3(c.xy + vec2(x, y) * uShadowTexel, c.z));
            shade /= 9.0;
            if (shade <= 0.0) discard;
            oColor = vec4(0.0, 0.0, 0.0, 0.35 * shade);
        }
        """;
}
