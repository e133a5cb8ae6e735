/*
 * Holds HLSL for a camera effect chain. A full-screen vertex shader is shared by every pass. Pixel
 * shaders decode a camera frame into linear RGB, shrink it, blur it and compose it, and two more
 * turn an RGB texture back into a Y plane and a half-size interleaved UV plane. Each pass reads
 * its inputs from t0 to t2 through one clamped linear sampler and writes one target, so the host
 * chains passes by binding one pass's output as the next one's t0. All passes share Params, whose
 * a and b mean something different in each pass and must be refilled before it runs.
 */
namespace Taltenor.Media.Effects;

/// <summary>
/// The effect graph: decode → small → blur → compose, one pixel shader pass each.
/// </summary>
internal static class CameraEffectShaders
{
    /// <summary>
    /// vs maps vertex ids 0, 1, 2 to t = (0,0), (2,0), (0,2): one triangle over clip space, with uv
    /// running 0..1 across the viewport. psDecode picks the format at b.x thresholds 0.5 and 1.5
    /// and uses limited-range coefficients, so y = 16/255 gives black; toLinear keeps the sign of
    /// out-of-range values. psSmall returns encoded, clamped colour. psBlur weights taps by
    /// exp(-k²/2σ²) over their sum, so radius 2 with deviation 1 gives 0.135, 0.607, 1, 0.607,
    /// 0.135. sepiaTone caps k at 31 so k + 1 stays within curve's 33 entries, and luminance 0.25
    /// gives u = 16, which is curve[16]. psCompose multiplies by rows with w = 1, so each row's w
    /// adds an offset.
    /// </summary>
    public const string Source = """
cbuffer Params : register(b0)
{
    float4 a;          // decode: crop scale xy, crop offset xy | small: tap offset xy | blur: step xy, deviation, radius
    float4 b;          // decode: x = input format (0 NV12, 1 I420, 2 BGRA) | compose: x = mode (0 none, 1 backdrop), y = sepia, z = backdrop is a picture
    float4 image;      // compose: the backdrop's scale xy, offset xy (aspect fill)
    float4 rows[3];    // compose: the grade's colour matrix
    float4 curve[33];  // compose: the sepia tone curve along sqrt(luminance)
};

Texture2D t0 : register(t0);
Texture2D t1 : register(t1);
Texture2D t2 : register(t2);
SamplerState linearClamp : register(s0);

struct Vertex
{
    float4 position : SV_Position;
    float2 uv : TEXCOORD0;
};

Vertex vs(uint id : SV_VertexID)
{
    Vertex o;
    float2 t = float2((id << 1) & 2, id & 2);
    o.position = float4(t * float2(2, -2) + float2(-1, 1), 0, 1);
    o.uv = t;
    return o;
}

// sRGB's curve, extended to values outside 0..1 by its sign, as Core Image's extended working space does.
float3 toLinear(float3 c)
{
    float3 m = abs(c);
    return sign(c) * (m <= 0.04045 ? m / 12.92 : pow((m + 0.055) / 1.055, 2.4));
}

float3 toEncoded(float3 c)
{
    float3 m = abs(c);
    return sign(c) * (m <= 0.0031308 ? m * 12.92 : 1.055 * pow(m, 1.0 / 2.4) - 0.055);
}

float4 psDecode(Vertex i) : SV_Target
{
    float2 uv = i.uv * a.xy + a.zw;
    float3 rgb;
    if (b.x >= 1.5)
    {
        rgb = t0.SampleLevel(linearClamp, uv, 0).rgb;
    }
    else
    {
        float y = t0.SampleLevel(linearClamp, uv, 0).r;
        float2 c = b.x < 0.5
            ? t1.SampleLevel(linearClamp, uv, 0).rg
            : float2(t1.SampleLevel(linearClamp, uv, 0).r, t2.SampleLevel(linearClamp, uv, 0).r);
        float l = 1.164383 * (y - 16.0 / 255.0);
        float cb = c.x - 128.0 / 255.0;
        float cr = c.y - 128.0 / 255.0;
        rgb = float3(l + 1.596027 * cr, l - 0.391762 * cb - 0.812968 * cr, l + 2.017232 * cb);
    }
    return float4(toLinear(rgb), 1);
}

float4 psSmall(Vertex i) : SV_Target
{
    float3 c = 0.25 * (t0.SampleLevel(linearClamp, i.uv + float2(-a.x, -a.y), 0).rgb
        + t0.SampleLevel(linearClamp, i.uv + float2(a.x, -a.y), 0).rgb
        + t0.SampleLevel(linearClamp, i.uv + float2(-a.x, a.y), 0).rgb
        + t0.SampleLevel(linearClamp, i.uv + float2(a.x, a.y), 0).rgb);
    return float4(saturate(toEncoded(c)), 1);
}

float4 psBlur(Vertex i) : SV_Target
{
    float deviation = a.z;
    int radius = (int)a.w;
    float3 sum = 0;
    float weights = 0;
    for (int k = -radius; k <= radius; k++)
    {
        float w = exp(-0.5 * k * k / (deviation * deviation));
        sum += w * t0.SampleLevel(linearClamp, i.uv + k * a.xy, 0).rgb;
        weights += w;
    }
    return float4(sum / weights, 1);
}

float3 sepiaTone(float luminance)
{
    float u = sqrt(saturate(luminance)) * 32.0;
    int k = min((int)floor(u), 31);
    return lerp(curve[k].rgb, curve[k + 1].rgb, u - k);
}

float4 psCompose(Vertex i) : SV_Target
{
    float3 c = t0.SampleLevel(linearClamp, i.uv, 0).rgb;
    if (b.x > 0.5)
    {
        // A picture's texture is sRGB with straight alpha, read as linear and premultiplied here (b.z = 1);
        // the blurred frame is linear already and opaque.
        float4 back = t1.SampleLevel(linearClamp, i.uv * image.xy + image.zw, 0);
        float3 backdrop = b.z > 0.5 ? back.rgb * back.a : back.rgb;
        float m = toLinear(t2.SampleLevel(linearClamp, i.uv, 0).rrr).r;
        c = backdrop + (c - backdrop) * m;
    }
    if (b.y > 0)
    {
        float3 tone = sepiaTone(dot(c, float3(0.2126, 0.7152, 0.0722)));
        c = lerp(c, tone, b.y);
    }
    float4 x = float4(c, 1);
    c = float3(dot(rows[0], x), dot(rows[1], x), dot(rows[2], x));
    return float4(toEncoded(c), 1);
}

float psY(Vertex i) : SV_Target
{
    float3 c = t0.Load(int3(i.position.xy, 0)).rgb;
    return saturate(16.0 / 255.0 + dot(c, float3(0.256788, 0.504129, 0.097906)));
}

float2 psUV(Vertex i) : SV_Target
{
    int2 q = int2(i.position.xy) * 2;
    float3 c = 0.25 * (t0.Load(int3(q, 0)).rgb + t0.Load(int3(q + int2(1, 0), 0)).rgb
        + t0.Load(int3(q + int2(0, 1), 0)).rgb + t0.Load(int3(q + int2(1, 1), 0)).rgb);
    return saturate(float2(
        0.5 + dot(c, float3(-0.148223, -0.290993, 0.439216)),
        0.5 + dot(c, float3(0.439216, -0.367788, -0.071427))));
}
""";
}
