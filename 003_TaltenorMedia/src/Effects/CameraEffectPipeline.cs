/*
 * Turns camera frames into GPU textures and runs them through a chain of full-screen shader passes
 * compiled from one HLSL source. Upload copies the frame's planes into textures that are kept
 * while the frame's size and format stay the same, and EnsureSurface keeps the full-size
 * intermediates the same way. Every pass first fills the shared constant buffer through
 * WriteParams and then draws through Pass, which binds that buffer, the one sampler and the given
 * inputs. Decode fills the linear texture that later passes sample, and it can read back the
 * 256×256 model input. UploadMask and EnsurePicture supply the mask and the picture that the
 * compose shader reads, and Dispose releases every texture, view and shader and then the device.
 */
namespace Taltenor.Media.Effects;

using System;
using System.Runtime.CompilerServices;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Effects;
using Taltenor.Media.Interop;
using Taltenor.Media.Rendering;
using Taltenor.Media.Screen;
using static Taltenor.Media.Interop.ComCall;

/// <summary>
/// Runs one incoming camera frame through the camera effects on the GPU. The frame (NV12, I420 or BGRA) is decoded with its crop into
/// linear light, its background is blurred or replaced by a picture behind the person, sepia and the colour grade are applied, and the
/// result goes to NV12 planes. The same decoded frame is also reduced to the person detector's 256×256 planar RGB input. Frames in any
/// other layout are not accepted and stay on the CPU path.
/// </summary>
internal sealed partial class CameraEffectPipeline : IDisposable
{
    /// <summary>
    /// Side of the square model input and mask: the model input is three planes of 256×256 floats
    /// (196,608 in all) and the mask holds 65,536 bytes.
    /// </summary>
    public const int ModelSide = 256;

    /// <summary>
    /// The shaders of every pass: decode, the model input's downscale, the blur, the compose with sepia and grade, and the NV12 planes.
    /// </summary>
    private const string Source = """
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

    /// <summary>
    /// Half floats hold the linear frame, including values outside 0..1 that the sign-extended sRGB
    /// curves in the shader allow.
    /// </summary>
    private const uint FormatHalf4 = Dxgi.R16G16B16A16Float;
    /// <summary>
    /// Eight bits per channel for the model's 256×256 copy, read back as R, G, B, A bytes per
    /// pixel.
    /// </summary>
    private const uint FormatRgba8 = Dxgi.R8G8B8A8Unorm;

    /// <summary>
    /// An sRGB format, so sampling the picture returns linear values for the compose shader.
    /// </summary>
    private const uint FormatBgra8Srgb = Dxgi.B8G8R8A8UnormSrgb; // = 91, the background picture's upload format.

    /// <summary>The shader's constant buffer: a, b and image, the grade's three rows and the sepia curve's 33 points.</summary>
    private const int ParamsBytes = sizeof(float) * 156;

    /// <summary>
    /// Receives the mapped constant buffer as a span of floats; the span points into mapped memory
    /// and is valid only during the call.
    /// </summary>
    private delegate void SpanAction(Span<float> parameters);
    private readonly D3D11Device _d3d;
    private readonly IntPtr _vertexShader;
    /// <summary>
    /// The six pixel entry points, in order psDecode, psSmall, psBlur, psCompose, psY and psUV;
    /// each is drawn with the same vertex shader.
    /// </summary>
    private readonly IntPtr _decode, _small, _blur, _compose, _luma, _chroma; // pixel shaders
    /// <summary>
    /// One linear, clamped sampler and the one dynamic constant buffer shared by all passes.
    /// </summary>
    private readonly IntPtr _linearClamp, _params;

    // The frame's own planes, by format: NV12 is one R8 plane and one half-size RG8, I420 three R8, BGRA one BGRA8.
    private Texture _plane0, _plane1, _plane2;
    /// <summary>
    /// The size and format the planes were made for; Upload compares each frame against it and
    /// rebuilds the planes only on a change, and the default value left by ReleaseInput forces a
    /// rebuild.
    /// </summary>
    private (int w, int h, VideoFrameFormat format) _input;

    // The surface, at full frame size: the linear frame, two blur ping-pongs, the composed frame, the target NV12 and their stagings.
    private Texture _linear, _blurA, _blurB, _composed, _y, _uv;
    /// <summary>
    /// CPU-readable copies of the Y and half-size UV targets, to be read row by row through
    /// ReadPlane.
    /// </summary>
    private IntPtr _stagingY, _stagingUV;
    private (int w, int h) _surface;

    // The model's: the 256×256 copy, its readback and the mask.
    private Texture _smallTexture, _mask;
    /// <summary>
    /// CPU-readable twin of the 256×256 copy, mapped in Decode to fill the model input.
    /// </summary>
    private IntPtr _stagingSmall;
    private readonly byte[] _maskBytes = new byte[ModelSide * ModelSide]; // The mask's bytes, sized once.
    private readonly byte[][] _buffers = { Array.Empty<byte>(), Array.Empty<byte>(), Array.Empty<byte>() };

    // The background picture's texture, kept across frames while the same WatermarkImage is shown.
    private object? _pictureImage;
    private Texture _picture;
    private (int w, int h) _pictureSize;
    private int _next;

    /// <summary>
    /// Compiles each entry point from the same source, the vertex shader as vs_5_0 and the pixel
    /// shaders as ps_5_0, then makes the sampler and constant buffer; textures are made later,
    /// sized by the first frame.
    /// </summary>
    public CameraEffectPipeline()
    {
        _d3d = D3D11Device.Create();
        _vertexShader = _d3d.CreateVertexShader(ShaderCompiler.Compile(Source, "vs", "vs_5_0"));
        _decode = Pixel("psDecode");
        _small = Pixel("psSmall");
        _blur = Pixel("psBlur");
        _compose = Pixel("psCompose");
        _luma = Pixel("psY");
        _chroma = Pixel("psUV");
        // Clamp addressing repeats the edge pixels, so blur taps and downscale taps that fall past
        // the edge read the border instead of wrapping to the other side.
        _linearClamp = _d3d.CreateSampler(new SamplerDesc
        {
            Filter = D3d11.FilterMinMagMipLinear,
            AddressU = D3d11.TextureAddressClamp, AddressV = D3d11.TextureAddressClamp, AddressW = D3d11.TextureAddressClamp,
            MaxAnisotropy = 1, ComparisonFunc = D3d11.ComparisonNever, MaxLod = float.MaxValue,
        });
        // Dynamic with CPU write access so WriteParams can map it with discard before every pass.
        _params = _d3d.CreateBuffer(new BufferDesc
        {
            ByteWidth = ParamsBytes, Usage = D3d11.UsageDynamic, BindFlags = D3d11.BindConstantBuffer, CpuAccessFlags = D3d11.CpuAccessWrite,
        });
    }

    /// <summary>The adapter the device was created on.</summary>
    public string Adapter => _d3d.Adapter;

    /// <summary>The device's removed reason; 0 while the device holds.</summary>
    public int RemovedReason => _d3d.RemovedReason;

    private IntPtr Pixel(string entry) => _d3d.CreatePixelShader(ShaderCompiler.Compile(Source, entry, "ps_5_0"));

    /// <summary>
    /// Whether this pipeline decodes the frame: an even-sized frame of at least 2×2 in one of the three layouts this handles;
    /// every other frame stays on the CPU path.
    /// </summary>
    public static bool Accepts(VideoFrame frame) => frame.Width is >= 2 && frame.Height is >= 2 && frame.Width % 2 == 0 && frame.Height % 2 == 0 &&
        frame.Format is VideoFrameFormat.BGRA or VideoFrameFormat.I420 or VideoFrameFormat.NV12;

    /// <summary>
    /// Uploads one frame and decodes it, cropped, into the linear texture, and (when given one) writes the person detector's
    /// 256×256 planar RGB model input into <paramref name="modelInput"/>.
    /// </summary>
    public unsafe void Decode(VideoFrame frame, FrameRect? crop, float[]? modelInput)
    {
        // The planes must hold this frame before the decode pass samples them, and the surface
        // must match the frame size before decode renders into it.
        Upload(frame);
        EnsureSurface(frame.Width, frame.Height);
        int w = frame.Width, h = frame.Height;

        // Without a crop the whole frame is used, giving scale 1 and offset 0; a crop starting at
        // X = 160 in a 640-wide frame gives an x offset of 0.25, and a crop 320 wide gives a scale
        // of 0.5.
        var c = crop ?? new FrameRect(0, 0, w, h);
        WriteParams(parameters =>
        {
            parameters[0] = (float)(c.Width / w); parameters[1] = parameters[0];
            parameters[2] = (float)(c.X / w); parameters[3] = (float)(c.Y / h);
            // Matches psDecode's thresholds: below 0.5 reads NV12's interleaved chroma from the
            // second plane, below 1.5 reads I420's U and V from the second and third, and 2
            // samples BGRA directly.
            parameters[4] = frame.Format == VideoFrameFormat.NV12 ? 0 : frame.Format == VideoFrameFormat.I420 ? 1 : 2;
        });
        // Rendered at full frame size, so the cropped region is stretched across the whole linear
        // texture; planes a format does not use pass a 0 view.
        Pass(_decode, _linear.Target, w, h, [_plane0.View, _plane1.View, _plane2.View]);
        // Without a model input only the linear texture is produced and the model textures are not
        // created here.
        if (modelInput is null) return;

        EnsureModelTextures();
        WriteParams(parameters =>
        {
            // Taps sit a quarter of a model pixel from each output pixel's centre (1/1024 in
            // texture coordinates), so psSmall averages four bilinear reads spread over the area
            // one model pixel covers.
            parameters[0] = 1f / (4 * ModelSide);
            parameters[1] = 1f / (4 * ModelSide);
        });
        // psSmall re-encodes to sRGB and saturates, so the model receives encoded values in 0..1
        // rather than the linear frame.
        Pass(_small, _smallTexture.Target, ModelSide, ModelSide, [_linear.View]);
        // The render target is not CPU-readable, so it is copied into the staging texture first
        // and mapped there.
        _d3d.CopyResource(_stagingSmall, _smallTexture.Resource);
        MappedSubresource m = _d3d.MapRead(_stagingSmall);
        try
        {
            for (int y = 0; y < ModelSide; y++)
            {
                // Rows are addressed by the mapped row pitch, which can be wider than 256 × 4
                // bytes.
                byte* row = (byte*)(m.Data + y * (long)m.RowPitch);
                for (int x = 0; x < ModelSide; x++)
                {
                    int i = y * ModelSide + x;
                    // Splits the interleaved RGBA bytes into three planes, red at i, green at
                    // 65,536 + i and blue at 131,072 + i, each scaled from 0..255 to 0..1, and
                    // drops alpha; for x = 1, y = 2, i is 513.
                    modelInput[i] = row[x * 4] / 255f;
                    modelInput[ModelSide * ModelSide + i] = row[x * 4 + 1] / 255f;
                    modelInput[2 * ModelSide * ModelSide + i] = row[x * 4 + 2] / 255f;
                }
            }
        }
        finally { _d3d.Unmap(_stagingSmall); }
    }

    /// <summary>
    /// Draws one full-screen pass: from vertex ids 0, 1 and 2 the vertex shader builds a triangle
    /// with corners (-1,1), (3,1) and (-1,-3), which covers the whole viewport with texture
    /// coordinates running from 0 to 1 across it.
    /// </summary>
    private void Pass(IntPtr shader, IntPtr target, int width, int height, ReadOnlySpan<IntPtr> inputs)
    {
        _d3d.SetFullScreenTriangleInput();
        _d3d.SetRenderTarget(target);
        _d3d.SetViewport(new Viewport { Width = width, Height = height, MaxDepth = 1 });
        _d3d.SetShaders(_vertexShader, shader);
        _d3d.SetPixelConstantBuffer(_params);
        _d3d.SetPixelSampler(_linearClamp);
        _d3d.SetPixelShaderResources(inputs);
        _d3d.Draw(3);
        // Inputs and target are unbound after the draw so that a texture just rendered can be
        // bound as the next pass's input without being bound for reading and writing at once.
        _d3d.ClearPixelShaderResources();
        _d3d.ClearRenderTarget();
    }

    /// <summary>
    /// Maps the 624-byte constant buffer (156 floats: a, b and image, the three grade rows and 33
    /// curve points) with discard and zeroes it before the callback, so any constant a pass leaves
    /// unset reads as 0.
    /// </summary>
    private unsafe void WriteParams(SpanAction write)
    {
        MappedSubresource map = _d3d.MapDiscard(_params);
        try
        {
            var span = new Span<float>((void*)map.Data, ParamsBytes / sizeof(float));
            span.Clear();
            write(span);
        }
        finally { _d3d.Unmap(_params); }
    }

    /// <summary>Copies a staging texture's rows, depitched, into memory.</summary>
    private unsafe void ReadPlane(IntPtr staging, byte* target, int rowBytes, int rows)
    {
        // The mapped rows can be padded beyond rowBytes, so each row is copied from its pitch
        // offset into a tightly packed target that must hold rowBytes × rows bytes.
        MappedSubresource map = _d3d.MapRead(staging);
        try
        {
            byte* source = (byte*)map.Data;
            for (int y = 0; y < rows; y++) Buffer.MemoryCopy(source + y * (long)map.RowPitch, target + (long)y * rowBytes, rowBytes, rowBytes);
        }
        finally { _d3d.Unmap(staging); }
    }

    /// <summary>
    /// Copies the frame's planes into GPU textures, creating new textures only when the size or
    /// format differs from the last frame.
    /// </summary>
    private unsafe void Upload(VideoFrame frame)
    {
        (int w, int h, VideoFrameFormat format) = (frame.Width, frame.Height, frame.Format);
        if (_input != (w, h, format))
        {
            ReleaseInput();
            switch (frame.Format)
            {
                case VideoFrameFormat.NV12:
                    // NV12's chroma is one half-size plane of interleaved Cb, Cr pairs, so an R8G8
                    // texture hands the shader both as .rg.
                    _plane0 = Texture.Create(_d3d, (uint)w, (uint)h, Dxgi.R8Unorm, D3d11.BindShaderResource);
                    _plane1 = Texture.Create(_d3d, (uint)w / 2, (uint)h / 2, Dxgi.R8G8Unorm, D3d11.BindShaderResource);
                    break;
                case VideoFrameFormat.I420:
                    _plane0 = Texture.Create(_d3d, (uint)w, (uint)h, Dxgi.R8Unorm, D3d11.BindShaderResource);
                    // I420 keeps U and V in separate quarter-size planes, each in its own R8
                    // texture.
                    _plane1 = Texture.Create(_d3d, (uint)w / 2, (uint)h / 2, Dxgi.R8Unorm, D3d11.BindShaderResource);
                    _plane2 = Texture.Create(_d3d, (uint)w / 2, (uint)h / 2, Dxgi.R8Unorm, D3d11.BindShaderResource);
                    break;
                default:
                    // Every other format reaching here is BGRA, since Accepts admits only the
                    // three.
                    _plane0 = Texture.Create(_d3d, (uint)w, (uint)h, Dxgi.B8G8R8A8Unorm, D3d11.BindShaderResource);
                    break;
            }
            _input = (w, h, frame.Format);
        }
        fixed (byte* data = frame.Data.Span)
        {
            switch (frame.Format)
            {
                case VideoFrameFormat.NV12:
                    UpdateSubresource(_plane0.Resource, data, (uint)w);
                    // NV12's chroma starts right after the w × h luma bytes and its rows are w
                    // bytes, w/2 pairs of two; for 640×480 that is offset 307,200 with 640-byte
                    // rows.
                    UpdateSubresource(_plane1.Resource, data + w * h, (uint)w);
                    break;
                case VideoFrameFormat.I420:
                    UpdateSubresource(_plane0.Resource, data, (uint)w);
                    UpdateSubresource(_plane1.Resource, data + w * h, (uint)(w / 2));
                    // I420's V plane follows U, which is (w/2)×(h/2) = w·h/4 bytes; for 640×480, U
                    // starts at 307,200 and V at 384,000, both with 320-byte rows, and even sizes
                    // from Accepts keep these halves exact.
                    UpdateSubresource(_plane2.Resource, data + w * h + w * h / 4, (uint)(w / 2));
                    break;
                default:
                    // BGRA rows are four bytes per pixel, 2,560 bytes for a 640-wide frame.
                    UpdateSubresource(_plane0.Resource, data, (uint)(w * 4));
                    break;
            }
        }
    }

    /// <summary>Writes the person detector's mask into the mask texture the compose pass reads.</summary>
    private unsafe void UploadMask(ReadOnlySpan<float> mask)
    {
        // Makes the mask texture on first use if Decode has not yet needed the model textures.
        EnsureModelTextures();
        byte[] bytes = _maskBytes; // Sized 256×256 once, not cleared per frame.
        // Copies at most 65,536 values, fewer if the mask is shorter; each value is rounded to a
        // byte, 0.5 becoming 128, and values outside 0..1 clamp to 0 or 255. The compose shader
        // linearises this byte with toLinear, so 128 weighs the frame at about 0.22 against the
        // backdrop.
        for (int i = 0; i < bytes.Length && i < mask.Length; i++) bytes[i] = (byte)Math.Clamp(MathF.Round(mask[i] * 255), 0, 255);
        // Row pitch is 256 bytes, one byte per pixel.
        fixed (byte* data = bytes) UpdateSubresource(_mask.Resource, data, ModelSide);
    }

    private void EnsureSurface(int width, int height)
    {
        // Returns early only when the size matches and the textures exist, so the first call and
        // calls after ReleaseSurface build them.
        if (_surface == (width, height) && _linear.Resource != 0) return;
        ReleaseSurface();
        uint w = (uint)width, h = (uint)height;
        // The intermediates are drawn into and sampled by later passes, so they carry both bind
        // flags.
        const uint Render = D3d11.BindRenderTarget | D3d11.BindShaderResource;
        _linear = Texture.Create(_d3d, w, h, FormatHalf4, Render);
        _blurA = Texture.Create(_d3d, w, h, FormatHalf4, Render);
        _blurB = Texture.Create(_d3d, w, h, FormatHalf4, Render);
        _composed = Texture.Create(_d3d, w, h, FormatHalf4, Render);
        // The Y and UV targets are only drawn into and then copied out, so they get no shader
        // view.
        _y = Texture.Create(_d3d, w, h, Dxgi.R8Unorm, D3d11.BindRenderTarget);
        // Chroma is half size in each direction; psUV averages each 2×2 block of its input, so
        // output pixel (3,1) reads full-size pixels (6,2) through (7,3).
        _uv = Texture.Create(_d3d, w / 2, h / 2, Dxgi.R8G8Unorm, D3d11.BindRenderTarget);
        _stagingY = Staging(w, h, Dxgi.R8Unorm);
        _stagingUV = Staging(w / 2, h / 2, Dxgi.R8G8Unorm);
        _surface = (width, height);
    }

    private void EnsureModelTextures()
    {
        // Created once together and kept until Dispose whatever the frame size, since model input
        // and mask are always 256×256.
        if (_smallTexture.Resource != 0) return;
        _smallTexture = Texture.Create(_d3d, ModelSide, ModelSide, FormatRgba8, D3d11.BindRenderTarget | D3d11.BindShaderResource);
        _stagingSmall = Staging(ModelSide, ModelSide, FormatRgba8);
        _mask = Texture.Create(_d3d, ModelSide, ModelSide, Dxgi.R8Unorm, D3d11.BindShaderResource);
    }

    /// <summary>
    /// Staging textures carry no bind flags and only CPU read access, the form the readback copies
    /// target here.
    /// </summary>
    private IntPtr Staging(uint width, uint height, uint format) => _d3d.CreateTexture2D(new Texture2DDesc
    {
        Width = width, Height = height, MipLevels = 1, ArraySize = 1, Format = format,
        SampleCount = 1, Usage = D3d11.UsageStaging, CpuAccessFlags = D3d11.CpuAccessRead,
    });

    /// <summary>Uploads a background picture's BGRA8 texture, once while the same image is shown.</summary>
    private void EnsurePicture(WatermarkImage image)
    {
        // The cache is keyed by object reference, not content, so a different WatermarkImage with
        // the same pixels is uploaded again.
        if (ReferenceEquals(image, _pictureImage) && _picture.Resource != 0) return;
        _picture.Dispose();
        _picture = default;
        _pictureImage = image;
        // The picture's bytes fill the texture at creation, with rows of Width × 4 bytes.
        IntPtr resource = _d3d.CreateTexture2D(new Texture2DDesc
        {
            Width = (uint)image.Width, Height = (uint)image.Height, MipLevels = 1, ArraySize = 1, Format = FormatBgra8Srgb,
            SampleCount = 1, Usage = D3d11.UsageDefault, BindFlags = D3d11.BindShaderResource,
        }, image.Bgra, (uint)(image.Width * 4));
        _picture = new Texture(resource, _d3d.CreateShaderResourceView(resource), 0);
        _pictureSize = (image.Width, image.Height);
    }

    private void ReleaseInput()
    {
        _plane0.Dispose(); _plane1.Dispose(); _plane2.Dispose();
        _plane0 = _plane1 = _plane2 = default;
        _input = default;
    }

    private void ReleaseSurface()
    {
        _linear.Dispose(); _blurA.Dispose(); _blurB.Dispose(); _composed.Dispose(); _y.Dispose(); _uv.Dispose();
        Release(_stagingY); Release(_stagingUV);
        // Fields go back to default so the Resource check in EnsureSurface sees no surface and the
        // size comparison fails.
        _linear = _blurA = _blurB = _composed = _y = _uv = default;
        _stagingY = _stagingUV = 0;
        _surface = default;
    }

    public void Dispose()
    {
        ReleaseInput();
        ReleaseSurface();
        _smallTexture.Dispose();
        _mask.Dispose();
        Release(_stagingSmall);
        _picture.Dispose();
        Release(_params); Release(_linearClamp);
        Release(_chroma); Release(_luma); Release(_compose); Release(_blur); Release(_small); Release(_decode); Release(_vertexShader);
        // The device goes last, after every object created from it.
        _d3d.Dispose();
    }

    /// <summary>The three views a pass needs of one texture: the resource, its shader view and its render target view, or 0 where unused.</summary>
    private readonly record struct Texture(IntPtr Resource, IntPtr View, IntPtr Target)
    {
        /// <summary>
        /// Creates a single-mip texture with only the views its bind flags allow; a view for a flag
        /// not requested stays 0.
        /// </summary>
        public static Texture Create(D3D11Device d3d, uint width, uint height, uint format, uint bind)
        {
            IntPtr resource = d3d.CreateTexture2D(new Texture2DDesc
            {
                Width = width, Height = height, MipLevels = 1, ArraySize = 1, Format = format,
                SampleCount = 1, Usage = D3d11.UsageDefault, BindFlags = bind,
            });
            return new Texture(resource,
                (bind & D3d11.BindShaderResource) != 0 ? d3d.CreateShaderResourceView(resource) : 0,
                (bind & D3d11.BindRenderTarget) != 0 ? d3d.CreateRenderTargetView(resource) : 0);
        }

        public void Dispose()
        {
            // Views are released before the resource they were made on.
            Release(Target);
            Release(View);
            Release(Resource);
        }
    }
}
