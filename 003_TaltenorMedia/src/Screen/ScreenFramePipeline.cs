/*
 * Turns a captured GPU frame into the bytes of a planar 4:2:0 picture. EnsureSource keeps a copy
 * target of the frame's size, and EnsureSurface keeps the output-sized textures: a composed BGRA
 * texture, full-size Y and half-size U and V render targets, and a staging copy of each plane.
 * EnsureLogo caches a linear, premultiplied upload of the watermark. WriteConstants fills the
 * buffer the compose shader reads, so it must follow EnsureSource, because it divides by
 * _sourceSize. The HLSL passes scale, letterbox, blend and convert the frame, and ReadPlane copies
 * each staging plane into packed bytes.
 */
using System.Runtime.InteropServices;
using Taltenor.Core.Sharing;
using Taltenor.Media.Rendering;
using static Taltenor.Media.Interop.ComCall;

namespace Taltenor.Media.Screen;

/// <summary>
/// What this process does to a screen frame from the moment there is one to the moment its picture is in a buffer the encoder could
/// be handed, on the GPU: the frame as it arrived copied on to a texture of screen size (the aspect kept, the margin black), read back
/// as the three planes of a 4:2:0 picture.
/// </summary>
internal sealed partial class ScreenFramePipeline : IDisposable
{
    /// <summary>
    /// Texel format of the logo upload: four floats, so 16 bytes per texel, which matches the row
    /// pitch of image.Width * 16 that UploadLogo passes.
    /// </summary>
    private const uint FormatFloat4 = 2;   // R32G32B32A32_FLOAT
    /// <summary>
    /// Size of the Compose cbuffer: four float2 (32 bytes), one float4 (16 bytes), then a float and
    /// a float3 (16 bytes).
    /// </summary>
    private const int ComposeBytes = 64;

    private readonly D3D11Device _d3d;
    private readonly Action<string> _log;
    private readonly nint _vertexShader, _compose, _lumaShader, _chromaShader;
    /// <summary>
    /// Bound as s0 and s1: the clamp sampler reads the source, and the border sampler reads the
    /// logo so that it fades to transparent past its edge.
    /// </summary>
    private readonly nint _linearClamp, _linearBorder;
    private readonly nint _constants;

    /// <summary>
    /// A Resource of 0 means the texture has not been created yet; the Ensure methods test for
    /// that.
    /// </summary>
    private Texture _source;
    private (uint Width, uint Height) _sourceSize;
    private Texture _composed;
    private Texture _y, _u, _v;
    private nint _stagingY, _stagingU, _stagingV;
    private (int Width, int Height) _surface;
    private int _next;
    private object _logoImage;          // the image object the cached upload was made from
    private Texture _logo;
    private (int Width, int Height) _logoSize;
    /// <summary>
    /// Makes sure the unsupported-image message is logged once per pipeline instance, however many
    /// frames carry such an image.
    /// </summary>
    private bool _hasLoggedUnknownImage;

    private readonly byte[][] _buffers = [[], [], []];

    public ScreenFramePipeline(D3D11Device d3d, Action<string> log)
    {
        _d3d = d3d;
        _log = log;
        // All four entry points come from the one Hlsl string; the compose pass and both
        // conversion passes share the same full-screen vertex shader.
        _vertexShader = d3d.CreateVertexShader(ShaderCompiler.Compile(Hlsl, "vs", "vs_5_0"));
        _compose = d3d.CreatePixelShader(ShaderCompiler.Compile(Hlsl, "psCompose", "ps_5_0"));
        _lumaShader = d3d.CreatePixelShader(ShaderCompiler.Compile(Hlsl, "psY", "ps_5_0"));
        _chromaShader = d3d.CreatePixelShader(ShaderCompiler.Compile(Hlsl, "psUV", "ps_5_0"));
        _linearClamp = d3d.CreateSampler(new SamplerDesc
        {
            Filter = 0x15,                 // MIN_MAG_MIP_LINEAR
            AddressU = 3, AddressV = 3, AddressW = 3,   // CLAMP
            MaxAnisotropy = 1, ComparisonFunc = 1, MaxLod = float.MaxValue,
        });
        _linearBorder = d3d.CreateSampler(new SamplerDesc
        {
            Filter = 0x15, AddressU = 4, AddressV = 4, AddressW = 4,       // BORDER: transparent black
            MaxAnisotropy = 1, ComparisonFunc = 1, MaxLod = float.MaxValue,
        });
        // This buffer is rewritten for each frame through MapDiscard in WriteConstants.
        _constants = d3d.CreateBuffer(new BufferDesc
        {
            ByteWidth = 64, Usage = 2, BindFlags = 4, CpuAccessFlags = 0x10000,
        });
    }

    public TimeSpan ProcessTime { get; private set; }
    public long Produced { get; private set; }
    public long Failed { get; private set; }

    /// <summary>
    /// Copies the plane row by row because the mapped RowPitch can be wider than the plane. For
    /// example, with width 960 and pitch 1024, row 3 is read from offset 3072 and written at offset
    /// 2880. The target must hold width * height bytes.
    /// </summary>
    private unsafe void ReadPlane(nint staging, byte* target, int width, int height)
    {
        var mapped = _d3d.MapRead(staging);
        try
        {
            byte* source = (byte*)mapped.Data;
            for (int row = 0; row < height; row++)
            {
                Buffer.MemoryCopy(source + row * (long)mapped.RowPitch, target + (long)row * width, width, width);
            }
        }
        finally { _d3d.Unmap(staging); }
    }

    /// <summary>
    /// Fills the floats in the order of cbuffer Compose. For example, 1920×1080 content in a
    /// 2048×1152 source drawn at 960×540 gives contentUv 0.9375 and footprint 2, so the shader
    /// averages four taps.
    /// </summary>
    private unsafe void WriteConstants((int Width, int Height) content,
        (double Width, double Height) drawSize, WatermarkPlacement mark)
    {
        var mapped = _d3d.MapDiscard(_constants);
        try
        {
            var floats = (float*)mapped.Data;
            floats[0] = (float)drawSize.Width;                                  // drawSize
            floats[1] = (float)drawSize.Height;
            floats[2] = (float)content.Width / _sourceSize.Width;               // contentUv
            floats[3] = (float)content.Height / _sourceSize.Height;
            // A draw size of zero gives footprint 1, which skips the averaging branch instead of
            // dividing by zero.
            floats[4] = drawSize.Width > 0 ? (float)(content.Width / drawSize.Width) : 1f;      // footprint
            floats[5] = drawSize.Height > 0 ? (float)(content.Height / drawSize.Height) : 1f;
            floats[6] = 1f / _sourceSize.Width;                                 // sourceTexel
            floats[7] = 1f / _sourceSize.Height;
            floats[8] = (float)mark.X;                                          // logoRect, surface pixels from the top-left corner
            floats[9] = (float)mark.Y;
            // The shader divides by logoRect.zw, so a zero width or height is raised to 0.001.
            floats[10] = (float)Math.Max(mark.Width, 0.001);
            floats[11] = (float)Math.Max(mark.Height, 0.001);
            // An empty placement sets opacity to 0, which makes psCompose skip the logo branch
            // entirely.
            floats[12] = mark.IsEmpty ? 0f : 0.9f;                              // logoOpacity, 0 is none
            floats[13] = floats[14] = floats[15] = 0f;
        }
        finally { _d3d.Unmap(_constants); }
    }

    /// <summary>
    /// Recreates the copy target only when the frame's size changes. Bind 8 gives it a shader
    /// resource view through Texture.Create, so psCompose can sample it.
    /// </summary>
    private void EnsureSource(nint frame)
    {
        var desc = D3D11Device.Describe(frame);
        if (_source.Resource != 0 && _sourceSize == (desc.Width, desc.Height)) return;
        _source.Dispose();
        _source = Texture.Create(_d3d, desc.Width, desc.Height, format: desc.Format, bind: 8);
        _sourceSize = (desc.Width, desc.Height);
    }

    /// <summary>
    /// The chroma planes use integer halves, so an odd width of 1281 gives U and V planes 640 wide.
    /// psUV then reads composed pixels 0 through 1279.
    /// </summary>
    private void EnsureSurface((int Width, int Height) surface)
    {
        if (_surface == surface && _composed.Resource != 0) return;
        ReleaseSurface();
        uint width = (uint)surface.Width, height = (uint)surface.Height;
        // The composed texture is the render target of psCompose and is then read as t0 by psY and
        // psUV.
        _composed = Texture.Create(_d3d, width, height, format: Dxgi.B8G8R8A8Unorm, bind: D3D11Device.BindShaderResource | D3D11Device.BindRenderTarget); // BGRA8, SRV + RTV
        _y = Texture.Create(_d3d, width, height, format: Dxgi.R8Unorm, bind: D3D11Device.BindRenderTarget);            // R8
        _u = Texture.Create(_d3d, width / 2, height / 2, format: Dxgi.R8Unorm, bind: D3D11Device.BindRenderTarget);
        _v = Texture.Create(_d3d, width / 2, height / 2, format: Dxgi.R8Unorm, bind: D3D11Device.BindRenderTarget);
        _stagingY = Staging(width, height);
        _stagingU = Staging(width / 2, height / 2);
        _stagingV = Staging(width / 2, height / 2);
        _surface = surface;
    }

    /// <summary>
    /// These staging textures receive copies of the plane targets so that ReadPlane can map them
    /// for reading.
    /// </summary>
    private nint Staging(uint width, uint height, uint format = 61) => _d3d.CreateTexture2D(new Texture2DDesc
    {
        Width = width, Height = height, MipLevels = 1, ArraySize = 1,
        Format = format, SampleCount = 1, Usage = 3, CpuAccessFlags = 0x20000,
    });

    /// <summary>
    /// The upload is cached by the reference identity of watermark.Image, so only a different
    /// object triggers a re-upload. A null watermark returns the default placement and leaves the
    /// cache untouched.
    /// </summary>
    private WatermarkPlacement EnsureLogo(ScreenWatermark watermark, (int Width, int Height) frame)
    {
        if (watermark is null) return default;
        if (!ReferenceEquals(watermark.Image, _logoImage))
        {
            _logo.Dispose();
            _logo = default;
            _logoImage = watermark.Image;
            if (watermark.Image is WatermarkImage image)
            {
                _logo = UploadLogo(image);
                _logoSize = (image.Width, image.Height);
            }
            else
            {
                _logoSize = (0, 0);
                if (!_hasLoggedUnknownImage)
                {
                    _hasLoggedUnknownImage = true;
                    _log($"watermark: not a picture this layer draws ({watermark.Image.GetType().Name}); " +
                        "the share goes out without it");
                }
            }
        }
        if (_logo.Resource == 0) return default;
        return ScreenWatermark.Place(frame.Width, frame.Height, _logoSize.Width, _logoSize.Height, watermark.Position);
    }

    // The logo is uploaded as it is blended: linear light, premultiplied.
    private Texture UploadLogo(WatermarkImage image)
    {
        // Swaps BGRA bytes to RGBA floats, decodes sRGB to linear and multiplies by alpha. For
        // example, R 255 with A 128 gives a ≈ 0.502 and a red value of 1.0 × 0.502.
        var floats = new float[image.Width * image.Height * 4];
        byte[] bgra = image.Bgra;
        for (int i = 0; i < image.Width * image.Height; i++)
        {
            float a = bgra[i * 4 + 3] / 255f;
            floats[i * 4 + 0] = ToLinear(bgra[i * 4 + 2] / 255f) * a;
            floats[i * 4 + 1] = ToLinear(bgra[i * 4 + 1] / 255f) * a;
            floats[i * 4 + 2] = ToLinear(bgra[i * 4 + 0] / 255f) * a;
            floats[i * 4 + 3] = a;
        }
        var desc = new Texture2DDesc
        {
            Width = (uint)image.Width, Height = (uint)image.Height, MipLevels = 1, ArraySize = 1, Format = FormatFloat4,
            SampleCount = 1, Usage = 0, BindFlags = 8,
        };
        nint resource = _d3d.CreateTexture2D(desc, MemoryMarshal.AsBytes(floats.AsSpan()), (uint)(image.Width * 16));
        // The texture is created without bind 0x20, so it has a shader resource view but no render
        // target view, and Target is 0.
        return new Texture(resource, _d3d.CreateShaderResourceView(resource), 0);
    }

    /// <summary>
    /// The same sRGB decode as toLinear in the shader; 0.5 decodes to about 0.214.
    /// </summary>
    private static float ToLinear(float c) => c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);

    /// <summary>
    /// Setting the fields back to default and 0 lets EnsureSurface's Resource check see that the
    /// surface is gone.
    /// </summary>
    private void ReleaseSurface()
    {
        _composed.Dispose(); _y.Dispose(); _u.Dispose(); _v.Dispose();
        Release(_stagingY); Release(_stagingU); Release(_stagingV);
        _composed = _y = _u = _v = default;
        _stagingY = _stagingU = _stagingV = 0;
    }

    /// <summary>
    /// Releases the size-dependent textures first, then the buffer, the samplers and the shaders
    /// that the constructor created.
    /// </summary>
    public void Dispose()
    {
        ReleaseSurface();
        _source.Dispose();
        _logo.Dispose();
        Release(_constants); Release(_linearBorder); Release(_linearClamp);
        Release(_chromaShader); Release(_lumaShader); Release(_compose); Release(_vertexShader);
    }

    /// <summary>
    /// vs draws one triangle covering the screen: ids 0, 1 and 2 map to (-1,1), (3,1) and (-1,-3).
    /// psCompose paints pixels past drawSize opaque black. tap clamps half a texel inside the
    /// content, and when downscaling it averages four taps spread by a quarter footprint. The logo
    /// is blended in linear light, with a one-pixel margin so the border sampler can fade its edge.
    /// psY maps white to 235 and black to 16. psUV averages each 2×2 block, so grey yields 128.
    /// </summary>
    private const string Hlsl = """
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

    /// <summary>
    /// Holds a texture together with the views its bind flags asked for; a view that was not
    /// created is 0. Dispose releases the render target view, then the shader resource view, then
    /// the resource.
    /// </summary>
    private readonly record struct Texture(nint Resource, nint View, nint Target)
    {
        public static Texture Create(D3D11Device d3d, uint width, uint height, uint format, uint bind)
        {
            nint resource = d3d.CreateTexture2D(new Texture2DDesc
            {
                Width = width, Height = height, MipLevels = 1, ArraySize = 1,
                Format = format, SampleCount = 1, Usage = 0, BindFlags = bind,
            });
            nint view = (bind & 8) != 0 ? d3d.CreateShaderResourceView(resource) : 0;
            nint target = (bind & 0x20) != 0 ? d3d.CreateRenderTargetView(resource) : 0;
            return new Texture(resource, view, target);
        }

        public void Dispose()
        {
            Release(Target); Release(View); Release(Resource);
        }
    }
}
