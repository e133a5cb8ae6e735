using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.ML.OnnxRuntime;
using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.Media.Effects;

/// <summary>
/// Tells the person from whatever is behind them by running a small
/// network over a square picture the caller fills in: one value for every
/// pixel of that square.
/// </summary>
/// <notes>
/// DirectML is tried first, so the model runs on the graphics card; where
/// it will not start, the same network runs on the processor. A machine
/// where neither would start gets null from Create and the background
/// stays off.
/// </notes>
internal sealed class PersonSegmenter : IDisposable
{
    /// <summary>The model's SHA-256, as lowercase hex.</summary>
    public const string ModelSha256 = "29f241519ae8753db64df96e441f2dd77c4b040731a8c5cc5a0052313812ff0a";

    /// <summary>
    /// The side of the square picture the network reads and answers in.
    /// </summary>
    public const int Side = 256;

    /// <summary>
    /// The model is read and hashed once per process, on the first Create. A null result is kept
    /// too, so a missing or mismatched file is not retried until the process restarts.
    /// </summary>
    private static readonly Lazy<byte[]?> s_model = new(LoadModel);
    /// <summary>
    /// Create sets this before the first read of s_model, so LoadModel logs through the first
    /// caller's log. Later callers replace it, but by then the model is already loaded and nothing
    /// here logs through it again.
    /// </summary>
    private static Action<string> s_log = _ => { };

    private readonly InferenceSession _session;
    private readonly RunOptions       _run = new();
    /// <summary>
    /// Laid out as the tensor shape [1, 3, Side, Side]: three planes of 256 × 256 = 65,536 values
    /// each, 196,608 in all.
    /// </summary>
    private readonly float[]          _input = new float[3 * Side * Side];
    private readonly float[]          _output = new float[Side * Side];
    private readonly OrtValue         _inputValue;
    private readonly OrtValue         _outputValue;
    private readonly OrtValue[]       _inputs;
    private readonly OrtValue[]       _outputs;
    /// <summary>
    /// These must match the model's own input and output names, or Run fails.
    /// </summary>
    private readonly string[]         _inputNames = ["image"];
    private readonly string[]         _outputNames = ["mask"];

    private PersonSegmenter(InferenceSession session, string provider)
    {
        _session = session;
        Provider = provider;
        // The tensors are built over the arrays themselves. What the caller writes into Input is
        // what the next Run reads, and Run writes its answer straight into _output. Both arrays
        // live as long as the tensors because both are fields.
        _inputValue = OrtValue.CreateTensorValueFromMemory(_input, [1, 3, Side, Side]);
        _outputValue = OrtValue.CreateTensorValueFromMemory(_output, [1, 1, Side, Side]);
        // Built once, so Run allocates nothing per frame.
        _inputs = [_inputValue];
        _outputs = [_outputValue];
    }

    /// <summary>Which runtime runs the network: "DirectML" or "CPU".</summary>
    public string Provider { get; }

    /// <summary>
    /// The network's "image" input, filled in by the caller before Run():
    /// 1 by 3 by Side by Side values, handed to the network as they stand.
    /// </summary>
    public float[] Input => _input;

    /// <summary>
    /// The network's "mask" output after Run(): one value for every pixel
    /// of the square, every column of one row, then the next.
    /// </summary>
    public ReadOnlySpan<float> Mask => _output;

    /// <summary>
    /// Starts the best segmenter this machine will run: DirectML on the
    /// display adapter when it starts, the processor otherwise (and always
    /// with allowDirectML off). Null when no model is bundled, when its
    /// checksum does not match, or when the processor's runtime refuses.
    /// </summary>
    public static PersonSegmenter? Create(Action<string> log, bool allowDirectML = true)
    {
        // Set before s_model.Value so that, on the first call, a load failure reaches this
        // caller's log.
        s_log = log;
        byte[]? model = s_model.Value;
        if (model is null) return null;

        if (allowDirectML)
        {
            long started = Stopwatch.GetTimestamp();
            try
            {
                // ONNX Runtime's DirectML provider does not support the memory pattern or parallel
                // execution, so both are turned off here.
                var options = new SessionOptions
                {
                    GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                    ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                    EnableMemoryPattern = false,
                };
                // Device 0: the default adapter.
                options.AppendExecutionProvider_DML(0);
                // A missing adapter or a refusing driver throws here and falls through to the
                // processor session below.
                var session = new InferenceSession(model, options);
                log($"camera effects: segmenter on DirectML, ready in {Stopwatch.GetElapsedTime(started).TotalMilliseconds:F0} ms");
                return new PersonSegmenter(session, "DirectML");
            }
            catch (Exception error)
            {
                log($"camera effects: DirectML would not start ({error.GetType().Name}: {error.Message}); the segmenter runs on the processor");
            }
        }

        try
        {
            long started = Stopwatch.GetTimestamp();
            // Two threads inside an operator and one across operators keep inference from taking
            // every core while the camera and the call run.
            var options = new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                IntraOpNumThreads = 2, InterOpNumThreads = 1,
            };
            var session = new InferenceSession(model, options);
            log($"camera effects: segmenter on the processor, ready in {Stopwatch.GetElapsedTime(started).TotalMilliseconds:F0} ms");
            return new PersonSegmenter(session, "CPU");
        }
        catch (Exception error)
        {
            log($"camera effects: the segmenter would not load ({error.GetType().Name}: {error.Message}); backgrounds stay off");
            return null;
        }
    }

    // Read whole and checksummed: a model whose hash does not match, or
    // that cannot be read, is never loaded and the background stays off.
    private static byte[]? LoadModel()
    {
        // Only read and permission failures are caught. Anything else propagates out of Create,
        // and Lazy rethrows that same exception on every later call.
        try
        {
            // The whole file is read, so the hash covers exactly the bytes handed to the session.
            byte[] model = File.ReadAllBytes(ModelPath);
            string hash = Convert.ToHexStringLower(SHA256.HashData(model));
            // ToHexStringLower gives lowercase hex, matching the case of ModelSha256; a case
            // change on either side would reject every model.
            if (hash != ModelSha256)
            {
                s_log("camera effects: the segmentation model does not match its hash (" + hash + "); not loaded");
                return null;
            }
            return model;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            s_log("camera effects: the segmentation model would not read (" + error.Message + ")");
            return null;
        }
    }

    /// <summary>
    /// Runs the network on Input and fills Mask in, the whole of it.
    /// </summary>
    public void Run() => _session.Run(_run, _inputNames, _inputs, _outputNames, _outputs);

    /// <summary>Frees the engine (and, under DirectML, the graphics card's copy of the model).</summary>
    public void Dispose()
    {
        _inputValue.Dispose();
        _outputValue.Dispose();
        _run.Dispose();
        _session.Dispose();
    }

    // The model, in the "Models" folder beside the application.
    public static string ModelPath => Path.Combine(AppContext.BaseDirectory, "Models", "selfie_segmenter.onnx");
}
