/*
 * Two stages run in order. First psCompose draws into a full-size RGB surface. Then psY and psUV
 * read that surface, bound at t0 as composed, to fill a full-size Y target and, at once, half-size
 * U and V targets. The compose pass reads only the top-left part of the source given by contentUv
 * and paints surface pixels past drawSize black, letterboxing the content. Colour stays encoded
 * except while the logo is blended.
 */
namespace Taltenor.Media.Screen;

/// <summary>
/// Scales one frame of the screen source into the stream's frame, with a logo composited
/// premultiplied in linear light, and splits the result into Y, U and V planes by libyuv's coefficients.
/// </summary>
internal static class ScreenShaders
{
    /// <summary>
    /// tap pulls coordinates half a texel inside the content so bilinear filtering never mixes in
    /// pixels past it. When one surface pixel covers more than one source pixel on an axis, four
    /// taps sit half the footprint apart; footprint 2 gives d = 0.5 texel. The logo test adds one
    /// surface pixel of margin so the transparent border sampler can soften its edge. In psY,
    /// 0x1080 adds 16 plus rounding: black gives 16, and white gives (220 × 255 + 4224) &gt;&gt; 8
    /// = 235. psUV rounds the 2×2 mean with +2, and grey gives U = V = 128.
    /// </summary>
    public const string Source =
        """
        cbuffer Compose : register(b0)
        {
            float2 drawSize;     // the content as drawn in the surface, in pixels from the top-left corner
            float2 contentUv;    // the content's part of the source texture
            float2 footprint;    // source pixels per surface pixel, each axis
            float2 sourceTexel;  // one source pixel in texture coordinates
            float4 logoRect;     // x, y, width, height in surface pixels
            float logoOpacity;   // 0 when there is no logo
            float3 padding;
        };

        Texture2D source : register(t0);
        Texture2D logo : register(t1);   // linear light, premultiplied
        SamplerState linearClamp : register(s0);
        SamplerState linearBorder : register(s1);   // transparent outside the logo, as a Core Image extent is

        float4 vs(uint id : SV_VertexID) : SV_Position
        {
            float2 t = float2((id << 1) & 2, id & 2);
            return float4(t * float2(2, -2) + float2(-1, 1), 0, 1);
        }

        float3 toLinear(float3 c) { return c <= 0.04045 ? c / 12.92 : pow((c + 0.055) / 1.055, 2.4); }
        float3 toEncoded(float3 c) { return c <= 0.0031308 ? c * 12.92 : 1.055 * pow(c, 1.0 / 2.4) - 0.055; }

        float3 tap(float2 uv)
        {
            // Never into the stale part of the source texture past the content.
            uv = clamp(uv, 0.5 * sourceTexel, contentUv - 0.5 * sourceTexel);
            return source.SampleLevel(linearClamp, uv, 0).rgb;
        }

        float4 psCompose(float4 position : SV_Position) : SV_Target
        {
            float2 p = position.xy;
            if (p.x > drawSize.x || p.y > drawSize.y) return float4(0, 0, 0, 1);
            float2 uv = p / drawSize * contentUv;
            float3 c;
            if (footprint.x > 1.0 || footprint.y > 1.0)
            {
                float2 d = 0.25 * max(footprint, 1.0) * sourceTexel;
                c = 0.25 * (tap(uv + float2(-d.x, -d.y)) + tap(uv + float2(d.x, -d.y)) + tap(uv + float2(-d.x, d.y)) + tap(uv + float2(d.x, d.y)));
            }
            else
            {
                c = tap(uv);
            }
            if (logoOpacity > 0)
            {
                float2 l = (p - logoRect.xy) / logoRect.zw;
                float2 margin = 1.0 / logoRect.zw;
                if (all(l > -margin) && all(l < 1.0 + margin))
                {
                    float4 mark = logo.SampleLevel(linearBorder, l, 0) * logoOpacity;
                    c = saturate(toEncoded(mark.rgb + toLinear(c) * (1.0 - mark.a)));
                }
            }
            return float4(c, 1);
        }

        Texture2D composed : register(t0);

        int3 pixel(int2 at) { return (int3)round(saturate(composed.Load(int3(at, 0)).rgb) * 255.0); }

        // libyuv RGBToY.
        float psY(float4 position : SV_Position) : SV_Target
        {
            int3 c = pixel(int2(position.xy));
            return ((66 * c.r + 129 * c.g + 25 * c.b + 0x1080) >> 8) / 255.0;
        }

        struct Chroma
        {
            float u : SV_Target0;
            float v : SV_Target1;
        };

        // libyuv RGBToU and RGBToV over the mean of each 2×2 block.
        Chroma psUV(float4 position : SV_Position)
        {
            int2 q = int2(position.xy) * 2;
            int3 m = (pixel(q) + pixel(q + int2(1, 0)) + pixel(q + int2(0, 1)) + pixel(q + int2(1, 1)) + 2) >> 2;
            Chroma o;
            o.u = ((112 * m.b - 74 * m.g - 38 * m.r + 0x8080) >> 8) / 255.0;
            o.v = ((112 * m.r - 94 * m.g - 18 * m.b + 0x8080) >> 8) / 255.0;
            return o;
        }
        """;
}
