using System.Collections.Concurrent;
using Taltenor.Core.App;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.SmartRoomAudio;

/// <summary>
/// Listens for ultrasonic tokens and reads voice activity off the room microphone.
///
/// Opening, teardown and replacement run on one owner worker, and the analysis
/// timers run under their own lock. A generation number makes stale work
/// harmless: when it reaches the worker it finds its generation has moved on
/// and does nothing.
/// </summary>
public sealed class RoomAudioListener:IRoomEars, IDisposable
{
    /// <summary>
    /// The FFT size for token decoding. At 48 000 Hz it covers about 85 ms.
    /// </summary>
    private const int DecodeWindow =4096;

    #region Composition

    private readonly IRoomAudioInput _input;
    private readonly IRoomTokenOutput _output;
    private readonly TimeProvider _time;

    public RoomAudioListener(IRoomAudioInput input,IRoomTokenOutput output,TimeProvider? time =null)
    {
        _input =input;
        _output =output;
        _time =time ??TimeProvider.System;

        // A change on either device drops the current ring; see EngineChanged.
        _input.ConfigurationChanged +=EngineChanged;
        _output.ConfigurationChanged +=EngineChanged;
        // A background thread, so it never keeps the process alive.
        _worker =new Thread(Work) {IsBackground =true, Name ="Smart Room Audio ears"};
        _worker .Start();
    }

    public void Dispose()
    {
        _input.ConfigurationChanged -=EngineChanged;
        _output.ConfigurationChanged -=EngineChanged;
        Stop();
        // Later Enqueue calls are dropped. The worker still runs the jobs already queued,
        // including Shut, and then ends.
        _work.CompleteAdding();
        //no join, Stop above is asynchronous and a queued teardown still needs this worker to run it
    }

    private readonly BlockingCollection<Action> _work =new();

    private readonly Thread _worker;

    private void Work()
    {
        foreach(var job in _work.GetConsumingEnumerable())
        {
            // A failing job is logged, and the worker goes on with the next one.
            try{job();}
            catch(Exception ex){Log.Audio($"ears: {ex.Message}");}
        }
    }

    private void Enqueue(Action job)
    {
        // Add throws once CompleteAdding has run.
        try{_work.Add(job);}
        catch(InvalidOperationException)
        {
            //disposed
        }
    }

    /// <summary>
    /// Returns true once every job queued before the call has run. After disposal it waits for the
    /// worker to end instead. The default timeout is 5 s.
    /// </summary>
    internal bool WaitUntilIdle(TimeSpan? timeout =null)
    {
        var idle =new ManualResetEventSlim();
        try{_work .Add(idle.Set);}
        catch(InvalidOperationException){return _worker .Join(timeout ??TimeSpan.FromSeconds(5));}
        return idle .Wait(timeout ??TimeSpan.FromSeconds(5));
    }

    #endregion



    #region State

    /// <summary>
    /// Everything the analysis hook and the controls both touch. It lives behind
    /// its own lock because the analysis timers, the worker and the controls
    /// run on different threads.
    /// </summary>
    private sealed class State
    {
        public RollingAudio?                  Ring;
        public VoiceActivity                  Voice =new();
        public int                            OwnToken;
        public string                         Identity       ="";
        public SmartRoomAudioPreferences      Preferences    =new();
        public RoomEarsEvents?                Events;
        public List<AnalysisTimer>            Timers         =new();
        public DateTimeOffset                 LastFingerprintAt =SwiftMath.DistantPast;
        public bool                           Seeking        =true;
        public bool                           HasPlayer;
        public bool                           IsRunning;
        public string?                        LastError;
        public string?                        MicrophoneId;
        public string?                        SpeakerId;
        public long                           Generation;
    }

    private readonly Lock                     _lock =new();
    private readonly State                    _state =new();

    private T WithState<T>(Func<State,T> body)
    {
        lock(_lock)return body(_state );
    }

    private void WithState(Action<State> body)
    {
        lock(_lock){body(_state );}
    }

    public bool IsRunning     =>WithState(state =>state.IsRunning);
    public string? LastError  =>WithState(state =>state.LastError);
    /// <summary>
    /// Reads the ring under the lock, because Shut and EngineChanged null it from other threads.
    /// </summary>
    public bool CanHear       =>WithState(state =>state.IsRunning &&(state.Ring?.HasHeard(AudibleHistory)??false));

    public bool IsSeeking
    {
        get =>WithState(state =>state.Seeking);
        set =>WithState(state =>state.Seeking =value);
    }

    #endregion


    /// <summary>Set before Start. A change while running takes effect on the next Start.</summary>
    public void UseDevices(string? microphoneId,string? speakerId)
    {
        // A change reopens only when something is running or holds a ring. EngineChanged runs
        // outside the lock because it calls out to the events.
        bool changed =WithState(state=>
        {
            if(state.MicrophoneId ==microphoneId && state.SpeakerId ==speakerId)return false;
            state.MicrophoneId =microphoneId;
            state.SpeakerId    =speakerId;
            return state.IsRunning ||state.Ring !=null;
        });
        if(changed)EngineChanged();
    }

    #region Lifecycle

    public void Start(string identity,SmartRoomAudioPreferences preferences,RoomEarsEvents events)
    {
        // This happens synchronously, so analysis stops reporting to the old events at once, even
        // before the worker reaches the job.
        long generation =WithState(state=>{Deafen(state );return ++state.Generation;});
        Enqueue(()=>
        {
            //the previous open's teardown already queued ahead runs first, this one is always current
            Shut();
            try{Open(generation,identity,preferences,events);}
            catch(Exception ex){Shut();Failed(generation,events,ex.Message);}
        });
    }

    private static void Deafen(State state)
    {
        // Timers and the input keep running; the Shut on the worker stops them.
        state.Ring  =null;
        state.Events=null;
    }

    /// <summary>
    /// This is touched only on the worker, so it needs no lock.
    /// </summary>
    private bool _inputStarted;

    /// <summary>Worker thread only.</summary>
    private void Open(long generation,string identity,SmartRoomAudioPreferences preferences,RoomEarsEvents events)
    {
        // Null when a later Start or Stop has already superseded this open.
        var choice =WithState(state=>state.Generation ==generation
            ?(state.MicrophoneId,state.SpeakerId)
            :((string?,string?)?)null);
        if(choice is not {} devices)return;
        var (microphoneId,speakerId)=devices;

        var request =new RoomAudioInputRequest(microphoneId,PreferredSampleRate:48000);
        var format  =_input.Format(request);
        // The negated comparison also rejects a NaN rate.
        if(!(format.SampleRate >0) ||format.Channels <=0)
        {
            Failed(generation,events,"no input device");
            return;
        }

        // Three seconds at the device's own rate, enough for the 2.5 s BestMatch snapshot.
        var buffer  =new RollingAudio(format.SampleRate,seconds:3);
        bool? current =WithState(state=>
        {
            if(state.Generation !=generation)return (bool?)null;
            // The devices were changed while the format was being read, so the open starts again
            // with the new choice.
            if(state.MicrophoneId !=microphoneId ||state.SpeakerId !=speakerId)return false;
            state.Identity   =identity;
            state.OwnToken   =UltrasonicToken.Token(identity);
            state.Preferences=preferences;
            state.Events     =events;
            state.Ring       =buffer;
            return true;
        });
        if(current is null)return;
        if(current ==false){Open(generation,identity,preferences,events);return;}

        // The tap holds this ring, not state.Ring. After EngineChanged drops it, blocks still land
        // here but analysis no longer reads them.
        RoomAudioTap tap =(interleaved,blockFormat)=>Feed(buffer,interleaved,blockFormat);
        //the tones only play at a rate of at least twice their highest frequency
        if(preferences.UltrasonicEnabled &&format.SampleRate >= UltrasonicToken.HighestFrequency * 2)
            AttachTonePlayer(format.SampleRate ,speakerId);

        try
        {
            _input.Start(request,tap);
        }
        catch(Exception ex)
        {
            // The input is stopped even though Start threw, in case it came partly up.
            _input.Stop();
            DetachTonePlayer();
            WithState(state=>{state.Ring =null;state.Events =null;});
            Failed(generation,events,ex.Message);
            return;
        }
        _inputStarted =true;

        if(!WithState(state=>
        {
            //a Stop may have landed while the input was coming up
            if(state.Generation !=generation)return false;
            state.IsRunning =true;
            state.LastError =null;
            return true;
        }))
        {
            Shut();return;
        }

        // Playback starts only once capture is live and a player is attached.
        if(WithState(state =>state.HasPlayer)&&_input.IsRunning)_output.Play();

        // Cleared so that the next failure is logged again even if it repeats the last one.
        _loggedShut =null;
        Log.Audio($"ears open at {(long)format.SampleRate} Hz");
        StartTimers(format.SampleRate,preferences);
        // Checked again, because the open may have been superseded while the timers were starting.
        if(WithState(state=>state.Generation ==generation))
            events.OnOpened();
    }

    /// <summary>
    /// LastError is recorded even for a superseded open. Only a current open reports the failure.
    /// </summary>
    private void Failed(long generation,RoomEarsEvents events,string reason)
    {
        bool stillCurrent =WithState(state=>
        {
            state.LastError =reason;
            return state.Generation ==generation;
        });
        LogShut("ears stayed shut, "+reason);
        if(stillCurrent)events.OnOpenFailed(reason);
    }

    /// <summary>A grant or device that stays closed dismisses itself after a few seconds and the next Open retries, so the same cause would repeat every time.</summary>
    private string? _loggedShut;

    /// <summary>
    /// Drops a line only when it repeats the one logged immediately before.
    /// </summary>
    private void LogShut(string line)
    {
        if(line ==_loggedShut)return;
        _loggedShut =line;
        Log.Audio(line);
    }

    private static void Feed(RollingAudio ring,ReadOnlySpan<float> interleaved,RoomAudioFormat format)
    {
        // A block at another rate would corrupt the ring's timing, so it is dropped. A nonpositive
        // channel count would divide by zero.
        if(format.SampleRate !=ring.SampleRate ||format.Channels <=0)return;
        // A trailing partial frame is dropped.
        var frames =interleaved.Length /format.Channels;
        if(frames <=0)return;

        if(format.Channels ==1)
        {
            ring.Append(interleaved[..frames]);
            return;
        }

        //the ring holds one channel, downmix by averaging
        var mono =new float[frames];
        for(int frame =0;frame <frames;frame++)
        {
            float sum =0;
            for(int ch =0;ch <format.Channels;ch++)sum +=interleaved[frame *format.Channels+ch];
            mono[frame] =sum /format.Channels;
        }
        ring.Append(mono);
    }

    /// <summary>
    /// Only the first change after an open notifies. With the ring gone, later changes and the
    /// ticks do nothing until the next open.
    /// </summary>
    private void EngineChanged()
    {
        var events =WithState(state=>
        {
            if(state.Ring ==null)return null;
            state.Ring =null;
            return state.Events;
        });
        if(events ==null)return;
        Log.Audio("ears lost their device, the audio configuration changed");
        events.OnDeviceChange();
    }

    public void Stop()
    {
        //so nothing scheduled meanwhile outlives the Stop that ordered it
        WithState(state=>{Deafen(state );++state.Generation;});
        // The worker tears down in queue order, after any open queued before it.
        Enqueue(Shut);
    }

    /// <summary>Worker thread only.</summary>
    private void Shut()
    {
        // The timers are swapped out under the lock and cancelled outside it.
        foreach(var timer in WithState(state=>
        {
            var retiring =state.Timers;
            state.Timers =new();
            return retiring;
        }))timer.Cancel();

        //a callback already past its own checks finishes first, so nothing runs against the ring once the state is cleared below
        lock(_analysis){}

        // Only an input that this worker started is stopped.
        if(_inputStarted)
        {
            _input.Stop();
            _inputStarted =false;
        }
        DetachTonePlayer();
        WithState(state=>
        {
            state.Ring           =null;
            // A fresh detector, so the next open does not inherit speaking state.
            state.Voice          =new();
            state.Events         =null;
            state.LastFingerprintAt =SwiftMath.DistantPast;
            state.IsRunning      =false;
        });
    }

    private void StartTimers(double sampleRate,SmartRoomAudioPreferences preferences)
    {
        var started =new List<AnalysisTimer>
        {
            new(this,()=>Tick(sampleRate),TickInterval,TickInterval)
        };
        if(preferences.UltrasonicEnabled &&WithState(state=>state.HasPlayer))
        {
            // For example, 2500 ms gives 2.5 s and 300 ms gives 1 s; the interval is never below
            // one second.
            var each =TimeSpan.FromSeconds(SwiftMath.Max(1,preferences.TokenBroadcastIntervalMs /1000.0));
            started.Add(new AnalysisTimer(this,EmitToken,dueTime:TimeSpan.FromSeconds(0.4),period:each));
        }
        // Stored before activation, so a later Shut reaches every timer. A timer cancelled before
        // Activate still never runs its handler.
        WithState(state=>state.Timers =started);
        foreach(var timer in started)timer.Activate();
    }

    #endregion

    #region Analysis

    //stops an analysis already inside from running against torn down state
    private readonly Lock                     _analysis =new();

    /// <summary>
    /// Every analysis timer funnels through here. The lock is what makes the
    /// teardown safe, Shut takes it after cancelling and before clearing the
    /// state, so an analysis that started on the old engine snapshot never
    /// touches a ring Shut has already cleared.
    /// </summary>
    private sealed class AnalysisTimer
    {
        private readonly RoomAudioListener _owner;
        private readonly Action _handler;
        private readonly TimeSpan _dueTime;
        private readonly TimeSpan _period;

        public AnalysisTimer(RoomAudioListener owner,Action handler,TimeSpan dueTime,TimeSpan period)
        {
            _owner    =owner;
            _handler  =handler;
            _dueTime  =dueTime;
            _period   =period;
        }

        public void Activate()
        {
            _timer =_owner._time.CreateTimer(_=>Fire(),null,_dueTime,_period);
        }

        private ITimer? _timer;      // set on Activate
        private int _pending;        // 1 while a scheduled analysis has not started yet
        private volatile bool _cancelled; // one-way, a torn down timer never analyses again

        private void Fire()
        {
            //a second tick or emit while the first still waits its turn adds nothing, one pending run covers both
            if(Interlocked.Exchange(ref _pending,1)==1 )return;

            lock(_owner._analysis)
            {
                // Cleared before the handler runs, so a fire during the run queues exactly one
                // more.
                Volatile.Write(ref _pending,0);
                // Checked inside the lock. After Shut's empty lock, a cancelled timer can never
                // reach its handler.
                if(_cancelled)return;
                _handler();
            }
        }

        public void Cancel()
        {
            _cancelled =true;
            _timer ?.Dispose();
        }
    }

    /// <summary>
    /// 50 ms, which is 20 analyses a second.
    /// </summary>
    private static readonly TimeSpan TickInterval =TimeSpan.FromSeconds(0.05);

    /// <summary>
    /// One second of history decides CanHear.
    /// </summary>
    private const double AudibleHistory =1.0;

    private void Tick(double sampleRate)
    {
        // Nothing runs without both a ring and events: after Stop, a new Start, or a device
        // change.
        var snapshot =WithState(state=>state.Ring is not {} liveRing ||state.Events is not {} liveEvents
            ?((RollingAudio Ring,SmartRoomAudioPreferences Preferences,RoomEarsEvents Events,bool Seeking,int Token)?)null
            :(liveRing,state.Preferences,liveEvents,state.Seeking,state.OwnToken));
        if(snapshot is not {} taken)return;

        var (ring,preferences,events,seeking,ownToken)=taken;
        double  rms    =ring.LevelDbFs(PresenceWindow);
        bool    speaking =WithState(state=>
        {
            // The detector is updated under the lock because Shut replaces it.
            state.Voice.Update(rms,_time.GetUtcNow());
            return state.Voice.IsSpeaking;
        });
        events.OnVoiceActivity(speaking,rms,ring.LevelDbFs(MemberWindow));

        if(!seeking)return;

        if(preferences.UltrasonicEnabled ==true &&sampleRate >= UltrasonicToken.HighestFrequency * 2)
            DecodeToken(ring,sampleRate,ownToken,events);

        if(preferences.FingerprintEnabled ==true)
        {
            //gated on when the last one was sent, not on the loop, the tick carries everything else and this runs 20 times a second
            double interval =preferences.FingerprintIntervalMs /1000.0;
            if(WithState(state=>
                {
                    // The check and the stamp share one lock. The DistantPast start makes the
                    // first tick send.
                    if(!(SwiftMath.Seconds(_time.GetUtcNow(),state.LastFingerprintAt)>=interval))return false;
                    state.LastFingerprintAt =_time.GetUtcNow();
                    return true;
                })
                &&Fingerprint(ring.Recent(FingerprintWindow),sampleRate)is {} summary)
                events.OnFingerprint(AudioFingerprint.Encode(summary),ring.LevelDbFs(FingerprintWindow));
        }
    }

    private const double PresenceWindow =0.05;

    private const double MemberWindow =0.5;

    private const double FingerprintWindow =0.5;

    /// <summary>
    /// Decodes the newest DecodeWindow samples of the ring and reports a token
    /// that is not our own.
    /// </summary>
    private static void DecodeToken(RollingAudio ring,double sampleRate,int ownToken,RoomEarsEvents events)
    {
        // The ring may not hold a full window yet, and such a window is skipped.
        var window =ring.Recent(DecodeWindow /sampleRate);
        if(window.Length < DecodeWindow)return;

        //part of this is played by our own speaker, which sits straight under the mic
        var newest =window.AsSpan()[^DecodeWindow..];
        int? found =UltrasonicToken.Decode(FFT.Shared(DecodeWindow).Decibels(newest,DecodeHann),sampleRate,fftSize:DecodeWindow);
        // Our own token is heard too, and is never reported.
        if(found ==null ||found ==ownToken)return;

        events.OnTokenHeard(found.Value);
    }

    #endregion

    #region Fingerprint

    private const int FingerFrame =512;

    /// <summary>
    /// Half a frame, so frames overlap by half. Half a second at 48 000 Hz gives (24000 − 512) /
    /// 256 + 1 = 92 frames.
    /// </summary>
    private const int FingerHop =256;

    public static float[]? Fingerprint(ReadOnlySpan<float> window,double sampleRate)
    {
        // Shorter than one frame, there is no fingerprint.
        if(window.Length <FingerFrame)return null;

        var frames =new List<float[]>();
        for(int start =0;start +FingerFrame <=window.Length;start +=FingerHop)
            frames .Add(AudioFingerprint.Frame(window .Slice(start,FingerFrame),sampleRate));

        return frames .Count==0?null :AudioFingerprint.Summarise(frames);
    }

    /// <summary>
    /// The strongest correlation between this device's room, at any of several recent
    /// time offsets, and a fingerprint that arrived from somewhere else.
    ///
    /// The offsets matter. The room has drifted by audio delay since whatever was
    /// captured, and a single window taken now will correlate poorly with something
    /// captured moments ago even when the two devices are in the same room. Testing
    /// several back to back and keeping the best one is what makes the link survive
    /// that drift without lowering the threshold.
    /// </summary>
    public double BestMatch(float[] remote)
    {
        if(WithState(state =>state.Ring)is not {} ring)return 0;

        // Taken once, so that every offset is cut from the same audio.
        var snapshot =ring .TakeSnapshot(FingerprintWindow*5);
        double best =0;
        //windows ending every quarter second back through the snapshot
        for(double centre=FingerprintWindow;centre <=FingerprintWindow*5;centre +=FingerprintWindow*0.5)
        {
            if(Fingerprint(snapshot .Range(centre -FingerprintWindow,centre),ring .SampleRate)is {} own)
                best =SwiftMath.Max(best,AudioFingerprint.Correlate(own,remote));
        }
        return best;
    }

    /// <summary>Rough own level over the last half second.</summary>
    public double CurrentLevelDbFs()
        =>WithState(state =>state.Ring)?.LevelDbFs(MemberWindow)?? double.NegativeInfinity;

    #endregion

    #region The player side, emitting our token

    /// <summary>
    /// Attaches the tone player on the chosen speaker and keeps it only when
    /// its sample rate can carry the tones.
    /// </summary>
    private void AttachTonePlayer(double sampleRate,string? speakerId)
    {
        // When Attach fails, HasPlayer stays false and no token is emitted.
        if(!_output.Attach(sampleRate,speakerId))return;

        // The device can open at a lower rate than asked for, which cannot carry the tones.
        if(!(_output.SampleRate >=UltrasonicToken.HighestFrequency * 2))
        {
            _output.Detach();
            return;
        }
        WithState(state =>state.HasPlayer =true);
    }

    /// <summary>
    /// Detaches the tone player if one is attached.
    /// </summary>
    private void DetachTonePlayer()
    {
        //a second call does nothing
        if(!WithState(state =>{bool had =state.HasPlayer;state.HasPlayer=false;return had;}))return;
        _output.Detach();
    }

    /// <summary>
    /// Plays our token on the tone player while seeking.
    /// </summary>
    private void EmitToken()
    {
        string? identity =WithState(state =>
        {
            // Tokens are sent only while seeking and with an attached player.
            return state.Seeking &&state.HasPlayer ?state.Identity :null;
        });
        if(identity ==null ||!_input.IsRunning ||!_output.IsPlaying)return;
        if(TokenBuffer(identity,sampleRate:_output .SampleRate)is not {} tone)return;
        _output.Schedule(tone);
    }

    private const float OutGain =0.05f;

    /// <summary>
    /// The token as an outgoing buffer, with a short ramp in and out.
    /// </summary>
    internal static float[]? TokenBuffer(string identity,double sampleRate)
    {
        // The negated comparison also rejects NaN.
        if(!(sampleRate>0))return null;

        // A 12 ms ramp, a 120 ms hold and a 12 ms ramp make 144 ms, which is 6912 frames at 48 000
        // Hz.
        double attack =0.012,hold =0.12;
        double seconds =attack*2+hold;
        int frames =(int)(sampleRate *seconds);
        if(frames <=0)return null;

        var buffer =new float[frames];
        double[] tones =UltrasonicToken.Tones(identity);

        for(int frame =0;frame <frames;frame++)
        {
            double t =frame /sampleRate;
            //shape both ends with a short envelope, the click of a tone starting and stopping is the one audible part of it
            double envelope;
            if(t <attack)envelope =t /attack;
            else if(t >attack+hold)envelope =SwiftMath.Max(0,(seconds -t)/attack);
            else envelope =1;

            double sum =0;
            foreach(double hz in tones)sum +=Math.Sin(2*Math.PI*hz*t);
            // Averaged over the tones so the sum stays within ±1, then scaled to 5% of full scale.
            buffer[frame] =(float)(sum /tones.Length *envelope)*OutGain;
        }
        return buffer;
    }

    #endregion

    private static float[] BuildDecodeHann()
    {
        var hann =new float[DecodeWindow];
        for(int i =0;i <DecodeWindow;i++)
            hann[i] =0.5f *(1-MathF.Cos(2f *SwiftMath.FloatPi *i/(DecodeWindow -1)));
        return hann;
    }

    /// <summary>
    /// Built once and shared by every decode.
    /// </summary>
    internal static readonly float[] DecodeHann =BuildDecodeHann();
}
