/*
 * HLSL that draws a camera frame into a video bubble. One full-screen triangle has its uv scaled
 * and offset to crop the frame, and there is one pixel shader each for I420, NV12 and
 * already-decoded BGRA input.
 */
namespace Taltenor.Media.Rendering;

internal static class VideoShaders
{
    /// <summary>
    /// The YUV shaders subtract 0.5 from chroma but not 16/255 from luma, so they treat input as
    /// full range, and each channel is clamped to 0..1. A uvScale of -1 with offset 1 runs uv from
    /// 1 to 0 and mirrors the image.
    /// </summary>
    public const string Source = """
cbuffer Placement : register(b0)
{
    float2 uvScale;   // the part of the frame the bubble shows (aspect fill), mirrored when negative
    float2 uvOffset;
};

struct Vertex
{
    float4 position : SV_Position;
    float2 uv : TEXCOORD0;
};

// One triangle that covers the viewport, from the vertex id alone.
Vertex vs(uint id : SV_VertexID)
{
    Vertex o;
    float2 t = float2((id << 1) & 2, id & 2);
    o.position = float4(t * float2(2, -2) + float2(-1, 1), 0, 1);
    o.uv = t * uvScale + uvOffset;
    return o;
}

Texture2D planeY : register(t0);
Texture2D planeU : register(t1);   // NV12: the interleaved CbCr plane
Texture2D planeV : register(t2);
SamplerState linearClamp : register(s0);

float4 rgb(float y, float u, float v)
{
    return float4(saturate(y + 1.403 * v), saturate(y - 0.344 * u - 0.714 * v), saturate(y + 1.770 * u), 1);
}

float4 psI420(Vertex i) : SV_Target
{
    float y = planeY.Sample(linearClamp, i.uv).r;
    float u = planeU.Sample(linearClamp, i.uv).r - 0.5;
    float v = planeV.Sample(linearClamp, i.uv).r - 0.5;
    return rgb(y, u, v);
}

// A camera Media Foundation hands over as BGRA (MJPEG it decoded): the colours as they are.
float4 psRGB(Vertex i) : SV_Target
{
    return float4(planeY.Sample(linearClamp, i.uv).rgb, 1);
}

float4 psNV12(Vertex i) : SV_Target
{
    float y = planeY.Sample(linearClamp, i.uv).r;
    float2 uv = planeU.Sample(linearClamp, i.uv).rg - 0.5;
    return rgb(y, uv.x, uv.y);
}
""";
}
