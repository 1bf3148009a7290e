using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using EvreTro.Localization;
using EvreTro.Services.Mpv;

namespace EvreTro.Services;

/// <summary>
/// libmpv 기반 재생 엔진 — WPF <c>MediaElement</c> 대체.
/// 비디오는 <c>--wid</c> 로 대상 윈도우 핸들에 직접 렌더한다. <c>mpv_command_async</c> 로
/// 명령을 보내고 전용 이벤트 스레드에서 <c>mpv_wait_event</c> 로 이벤트를 받아
/// 재생 끝·오류를 이벤트로 통지한다(<see cref="MediaEnded"/>·<see cref="MediaErrored"/>).
/// 챕터(<see cref="GetChapters"/>)는 <c>chapter-list</c> 속성에서 읽는다.
/// </summary>
public sealed class MediaPlayerService : System.ComponentModel.INotifyPropertyChanged, IDisposable
{
    // Observe 속성 id — 이벤트 스레드가 ev.ReplyUserdata로 구분해 직접 파싱
    private const ulong IdDuration = 2;
    private const ulong IdPause = 3;
    private const ulong IdDwidth = 4;
    private const ulong IdDheight = 5;
    private const ulong IdTimePos = 6;
    private const ulong IdSeekable = 7;
    // 명령 reply userdata — 실패 통지 대상을 구분
    private const ulong ReplyGeneric = 100;   // 재생 제어(set/seek) — 실패는 조용히 무시
    private const ulong ReplyLoadfile = 101;  // 미디어 열기 — 실패 시 MediaErrored
    private const ulong ReplyScreenshot = 102; // 프레임 캡처 — 실패 시 ScreenshotFailed

    private readonly IntPtr _ctx;
    private Thread? _eventThread;
    private volatile bool _running;
    private bool _initialized;
    private volatile bool _disposed;
    // 음소거 = mpv 네이티브 속성(mute yes/no) 기준
    private volatile bool _isMuted;

    // mpv 이벤트 → 파생 상태 캐시
    private volatile bool _hasMedia;           // FileLoaded ~ EndFile 사이
    private volatile string? _loadedPath;      // 현재 미디어 경로 (FileLoaded에서 갱신)
    private long _dwidth, _dheight;            // 비디오 출력 해상도
    private double _durationSec;
    private double _timePosSec;
    private volatile bool _seekable;
    // seek 완료(재생 재개) 마커 — PlaybackRestart 이벤트마다 증가
    public long SeekCompletionCount => Interlocked.Read(ref _seekCompletions);
    /// <summary>
    /// Only the event thread increments this count, through Interlocked. Callers compare values
    /// read before and after a seek to detect its completion.
    /// </summary>
    private long _seekCompletions;
    private (string path, TimeSpan? startAt, bool startPaused)? _pendingOpen;
    // mpv 소멸 — 이중 호출 방지(이벤트 스레드 자연 종료 vs Dispose 경합)
    private int _destroyed;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? MediaEnded;
    public event EventHandler<string>? MediaErrored;
    /// <summary>캡처 실패(사유)</summary>
    public event EventHandler<string>? ScreenshotFailed;
    public event EventHandler? LengthAvailable;
    public event EventHandler? PlayingChanged;
    public event EventHandler<int>? VideoOutputChanged;

    private int _volume = 100;
    private double _speed = 1.0;
    // 마지막으로 관찰된 '일시정지' 상태 — 생성 시 가정값
    private bool _paused = true;
    // 챕터 목록 캐시 — duration 변경 때마다 FetchChapters로 갱신
    private volatile IReadOnlyList<(double Seconds, string Title)> _chapters
        = Array.Empty<(double, string)>();

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public MediaPlayerService()
    {
        _ctx = MpvInterop.mpv_create();
        if (_ctx == IntPtr.Zero)
            throw new InvalidOperationException(L.T("Engine_CreateFailed"));

        // 옵션은 initialize(윈도우 바인딩) 전에 설정
        SetOpt("config", "no");        // 자체 옵션만 적용 (사용자 mpv.conf 제외)
        SetOpt("terminal", "no");      // 콘솔 출력 없음
        SetOpt("msg-level", "all=no"); // 로그 메시지 전부 억제
        SetOpt("input-default-bindings", "no"); // 기본 키 바인딩 비활성 (자체 단축키 사용)
        SetOpt("input-vo-keyboard", "no");      // 렌더 창 키보드 수신도 비활성
        SetOpt("osc", "no");           // 내장 OSC UI 비활성 (자체 재생바)
        SetOpt("osd-level", "0");      // OSD 텍스트 비활성
        SetOpt("window-dragging", "no"); // 창 내부 드래그=이동 비활성
        SetOpt("ytdl", "no");          // youtube-dl 연동 비활성
        SetOpt("load-scripts", "no");  // Lua 스크립트 로드 비활성
        SetOpt("force-window", "no");
        SetOpt("keep-open", "no");     // 끝 시 언로드 (이벤트 스레드에서 감지)
        SetOpt("vo", "gpu");           // 기본 GPU 비디오 출력
        SetOpt("hwdec", "auto-safe");  // HW 디코드 (safe 목록만)
        SetOpt("hr-seek", "yes");      // 정확 탐색 (프레임 스텝 정확도)
        SetOpt("cache", "no");
        // demux 캐시 명시 상한
        SetOpt("demuxer-max-bytes", "64MiB");
        SetOpt("demuxer-max-back-bytes", "16MiB");
        // 선행 읽기 10초
        SetOpt("demuxer-readahead-secs", "10");
        SetOpt("osd-font", "Malgun Gothic");
        SetOpt("osd-font-size", "30");
    }

    /// <summary>
    /// 비디오를 렌더하는 대상 윈도우 핸들 지정 — <b>이 시점에 libmpv를 초기화한다</b>.
    /// 초기화 후의 재호출은 무시한다. 초기화 전에 요청된 열기는 여기서 처리한다.
    /// </summary>
    public void SetVideoWindow(IntPtr hwnd)
    {
        if (_disposed || _initialized || hwnd == IntPtr.Zero) return;

        // wid is an option and must be set before mpv_initialize. After a failed init,
        // _initialized stays false, so a later call with a non-zero hwnd tries again.
        SetOpt("wid", hwnd.ToInt64().ToString(Inv));
        if (MpvInterop.mpv_initialize(_ctx) != 0)
        {
            MediaErrored?.Invoke(this, L.T("Engine_InitFailed"));
            return; // 초기화 실패 — 이벤트 스레드를 띄우지 않는다
        }
        _initialized = true;

        MpvInterop.mpv_observe_property(_ctx, IdDuration, "duration", MpvFormat.Double);
        MpvInterop.mpv_observe_property(_ctx, IdPause, "pause", MpvFormat.Flag);
        MpvInterop.mpv_observe_property(_ctx, IdDwidth, "dwidth", MpvFormat.Int64);
        MpvInterop.mpv_observe_property(_ctx, IdDheight, "dheight", MpvFormat.Int64);
        MpvInterop.mpv_observe_property(_ctx, IdTimePos, "time-pos", MpvFormat.Double);
        MpvInterop.mpv_observe_property(_ctx, IdSeekable, "seekable", MpvFormat.Flag);

        // 초기화 전에 설정된 볼륨·음소거·배속 반영
        SetDouble("volume", _volume);
        MpvInterop.mpv_set_property_string(_ctx, "mute", _isMuted ? "yes" : "no");
        // Speed is sent only when it differs from the default 1.0 by more than 0.001.
        if (Math.Abs(_speed - 1.0) > 0.001)
            MpvInterop.mpv_set_property_string(_ctx, "speed", _speed.ToString("0.###", Inv));

        _running = true;
        _eventThread = new Thread(EventLoop) { IsBackground = true, Name = "mpv-events" };
        _eventThread.Start();

        // The pending open runs after the event thread has started, so its FileLoaded or error
        // events are not missed.
        if (_pendingOpen is { } pending)
        {
            _pendingOpen = null;
            OpenCore(pending.path, pending.startAt, pending.startPaused);
        }
    }

    /// <summary>
    /// Every event below (PropertyChanged, MediaEnded, PlayingChanged, etc.) is raised on this
    /// "mpv-events" thread. Handlers must marshal to the UI thread themselves.
    /// </summary>
    private unsafe void EventLoop()
    {
        // 전용 스레드 — 이벤트를 꺼내 상태 캐시를 갱신하고 통지한다
        while (_running)
        {
            // The 0.1s timeout makes the loop re-check _running at least every 100ms, even if no
            // wakeup arrives.
            IntPtr evPtr = MpvInterop.mpv_wait_event(_ctx, 0.1);
            if (evPtr == IntPtr.Zero) continue;

            // Copy the event out at once, because libmpv reuses the event memory on the next
            // mpv_wait_event call. This line and anything read through ev.Data must finish before
            // the loop waits again.
            var ev = *(MpvEvent*)evPtr;
            try
            {
                switch (ev.EventId)
                {
                    case MpvEventId.Shutdown:
                        _running = false;
                        break;

                    case MpvEventId.FileLoaded:
                        // 새 미디어 로드 완료 — 경로 갱신
                        _loadedPath = GetString("path");
                        _hasMedia = true;
                        // 관찰 속성은 값이 바뀔 때만 오므로 새 파일의 seekable·duration을 직접 읽는다
                        int seekable = 0;
                        MpvInterop.mpv_get_property(_ctx, "seekable", MpvFormat.Flag, (IntPtr)(&seekable));
                        _seekable = seekable != 0;
                        _durationSec = GetDouble("duration");
                        // A duration that is still unknown (0) is reported later through the
                        // IdDuration property change.
                        if (_durationSec > 0)
                        {
                            _chapters = FetchChapters();
                            OnPropertyChanged(nameof(Length));
                            LengthAvailable?.Invoke(this, EventArgs.Empty);
                        }
                        PlayingChanged?.Invoke(this, EventArgs.Empty);
                        break;

                    case MpvEventId.EndFile:
                        HandleEndFile(ev.Data);
                        break;

                    case MpvEventId.PlaybackRestart:
                        // seek 완료/재생 재개
                        Interlocked.Increment(ref _seekCompletions);
                        break;

                    case MpvEventId.PropertyChange:
                        HandlePropertyChange(ev.ReplyUserdata, ev.Data);
                        break;

                    case MpvEventId.CommandReply:
                        // loadfile·screenshot-to-file 실패만 통지
                        if (ev.Error < 0)
                        {
                            if (ev.ReplyUserdata == ReplyLoadfile)
                                MediaErrored?.Invoke(this, L.T("Engine_OpenRefused"));
                            else if (ev.ReplyUserdata == ReplyScreenshot)
                                ScreenshotFailed?.Invoke(this, L.T("ScreenshotFailed"));
                        }
                        break;
                }
            }
            catch { /* 이벤트 처리 실패는 다음 이벤트로 계속 */ }
        }
        // Dispose sets _disposed before it wakes this thread, so the context is destroyed here
        // once the loop ends. If Dispose's Join timed out, this line still destroys it later. A
        // loop that ended on Shutdown without Dispose leaves destruction to Dispose.
        if (_disposed) DestroyOnce();
    }

    private void HandleEndFile(IntPtr data)
    {
        // ev.Data points to the end-file struct, whose first field is the int reason. If it is
        // null, the reason counts as Stop, which raises neither MediaEnded nor MediaErrored.
        MpvEndFileReason reason = data != IntPtr.Zero
            ? (MpvEndFileReason)Marshal.ReadInt32(data)
            : MpvEndFileReason.Stop;

        // 파일 종결 — 미디어 없음 상태로 돌아간다(음소거는 유지)
        _hasMedia = false;
        _loadedPath = null;
        _dwidth = _dheight = 0;
        _durationSec = _timePosSec = 0;
        _seekable = false;
        _chapters = Array.Empty<(double, string)>();
        VideoOutputChanged?.Invoke(this, 0);
        PlayingChanged?.Invoke(this, EventArgs.Empty);

        // Only Eof raises MediaEnded. Stop, including Stop() and a file replaced by a new
        // loadfile, raises neither MediaEnded nor MediaErrored.
        if (reason == MpvEndFileReason.Eof)
            MediaEnded?.Invoke(this, EventArgs.Empty);
        else if (reason == MpvEndFileReason.Error)
            MediaErrored?.Invoke(this, L.T("Engine_PlaybackError"));
    }

    private unsafe void HandlePropertyChange(ulong id, IntPtr data)
    {
        if (data == IntPtr.Zero) return;
        var prop = *(MpvEventProperty*)data;
        // A null value means the property is currently unavailable. duration, dwidth and dheight
        // keep their last values until EndFile resets them.
        if (prop.Data == IntPtr.Zero)
        {
            // 값 없음 — time-pos·seekable만 초기화
            if (id == IdTimePos) _timePosSec = 0;
            else if (id == IdSeekable) _seekable = false;
            return;
        }

        switch (id)
        {
            case IdDuration:
                _durationSec = ReadDouble(prop.Data);
                // 길이 변경 시 챕터를 다시 읽어온다
                _chapters = FetchChapters();
                OnPropertyChanged(nameof(Length));
                LengthAvailable?.Invoke(this, EventArgs.Empty);
                break;
            case IdPause:
                // The Flag format is delivered as an int, 0 or 1.
                _paused = Marshal.ReadInt32(prop.Data) != 0;
                PlayingChanged?.Invoke(this, EventArgs.Empty);
                break;
            case IdDwidth:
                _dwidth = Marshal.ReadInt64(prop.Data);
                NotifyVideoOutput();
                break;
            case IdDheight:
                _dheight = Marshal.ReadInt64(prop.Data);
                NotifyVideoOutput();
                break;
            case IdTimePos:
                _timePosSec = ReadDouble(prop.Data);
                break;
            case IdSeekable:
                _seekable = Marshal.ReadInt32(prop.Data) != 0;
                break;
        }
    }

    private void NotifyVideoOutput()
    {
        // 출력 해상도가 둘 다 확정됐을 때만 비디오 출력 신호
        if (_dwidth > 0 && _dheight > 0)
            VideoOutputChanged?.Invoke(this, 1);
    }

    /// <summary>현재 미디어의 재생 길이. 알 수 없으면 0.</summary>
    public TimeSpan Length => _durationSec > 0 ? TimeSpan.FromSeconds(_durationSec) : TimeSpan.Zero;

    /// <summary>현재 재생 위치. 알 수 없으면 0.</summary>
    public TimeSpan Position => _timePosSec > 0 ? TimeSpan.FromSeconds(_timePosSec) : TimeSpan.Zero;

    /// <summary>재생 중 여부. 미디어가 없으면 false.</summary>
    public bool IsPlaying => _hasMedia && !_paused;

    /// <summary>미디어가 열려 있는지.</summary>
    public bool HasMedia => _hasMedia;

    /// <summary>현재 미디어의 경로 — FileLoaded에서 갱신</summary>
    public string? LoadedPath => _loadedPath;

    /// <summary>현재 비디오 출력 해상도.</summary>
    public (uint W, uint H) VideoSize => ((uint)Math.Max(0, _dwidth), (uint)Math.Max(0, _dheight));

    /// <summary>볼륨(0~100).</summary>
    public int Volume
    {
        get => _volume;
        set
        {
            // For example, 150 becomes 100 and -5 becomes 0. A value set before initialization is
            // stored and applied in SetVideoWindow.
            int v = Math.Clamp(value, 0, 100);
            if (_volume == v) return;
            _volume = v;
            if (_initialized) Command(ReplyGeneric, "set", "volume", v.ToString(Inv));
            OnPropertyChanged(nameof(Volume));
        }
    }

    /// <summary>음소거(네이티브 mpv mute).</summary>
    public bool IsMuted
    {
        get => _isMuted;
        set
        {
            if (_isMuted == value) return;
            _isMuted = value;
            if (_initialized && !_disposed) Command(ReplyGeneric, "set", "mute", value ? "yes" : "no");
            OnPropertyChanged(nameof(IsMuted));
        }
    }

    /// <summary>재생 배속(0.25~4).</summary>
    public double Speed
    {
        get => _speed;
        set
        {
            double v = Math.Clamp(value, 0.25, 4.0);
            // Changes under 0.001 are treated as no change, so no command is sent and
            // PropertyChanged is not raised.
            if (Math.Abs(_speed - v) < 0.001) return;
            _speed = v;
            if (_initialized && !_disposed)
                Command(ReplyGeneric, "set", "speed", v.ToString("0.###", Inv));
            OnPropertyChanged(nameof(Speed));
        }
    }

    /// <summary>챕터 목록(시작 초, 제목). 없으면 빈 목록.</summary>
    public IReadOnlyList<(double Seconds, string Title)> GetChapters() => _chapters;

    /// <summary>
    /// 컨테이너 챕터 읽기 — <c>chapter-list</c> 속성을 인덱스 경로(<c>chapter-list/N/time</c>,
    /// <c>…/title</c>)로 직접 읽는다.
    /// </summary>
    private IReadOnlyList<(double Seconds, string Title)> FetchChapters()
    {
        if (!_initialized || _disposed) return Array.Empty<(double, string)>();
        long count = GetLong("chapter-list/count");
        // A count above 500 is treated as having no chapters. This also bounds the (int) cast and
        // the list capacity.
        if (count <= 0 || count > 500) return Array.Empty<(double, string)>();
        var chapters = new List<(double, string)>((int)count);
        for (int i = 0; i < count; i++)
        {
            double time = GetDouble($"chapter-list/{i}/time");
            // A failed read gives 0 from GetDouble rather than NaN, so such a chapter is kept at 0
            // seconds.
            if (double.IsNaN(time) || time < 0) continue;
            string title = GetString($"chapter-list/{i}/title") ?? string.Empty;
            chapters.Add((time, title));
        }
        return chapters;
    }

    private string? GetString(string name)
    {
        if (!_initialized || _disposed) return null;
        IntPtr p = MpvInterop.mpv_get_property_string(_ctx, name);
        if (p == IntPtr.Zero) return null;
        // The string was allocated by mpv and must be released with mpv_free, not with a Marshal
        // free call.
        try { return Marshal.PtrToStringUTF8(p); }
        finally { MpvInterop.mpv_free(p); }
    }

    /// <summary>
    /// 미디어 열기 — 초기화 전이면 요청을 보관했다가 초기화 직후 연다.
    /// </summary>
    public bool Open(string path, TimeSpan? startAt = null, bool startPaused = false)
    {
        if (!_initialized)
        {
            // Only the last request made before initialization is kept. The return value is true
            // without checking the path, and failures surface later through MediaErrored.
            _pendingOpen = (path, startAt, startPaused);
            return true;
        }
        return OpenCore(path, startAt, startPaused);
    }

    private bool OpenCore(string path, TimeSpan? startAt, bool startPaused)
    {
        if (_disposed) return false;
        try
        {
            // 시작 위치·일시정지는 loadfile 전에 속성으로 설정
            string start = startAt != null && startAt.Value > TimeSpan.Zero
                ? startAt.Value.TotalSeconds.ToString("0.000", Inv)
                : "none";
            // start and pause are set before loadfile so the new file opens with them applied.
            // "none" clears a start left over from an earlier Open, so it does not carry over to
            // the next file.
            Command(ReplyGeneric, "set", "start", start);
            Command(ReplyGeneric, "set", "pause", startPaused ? "yes" : "no");
            // A negative result here means mpv refused to queue the command. A load that fails
            // later is reported by the event thread, either as a CommandReply with ReplyLoadfile
            // or as an EndFile with reason Error.
            if (Command(ReplyLoadfile, "loadfile", path, "replace") < 0)
            {
                MediaErrored?.Invoke(this, L.T("Engine_OpenRefused"));
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            MediaErrored?.Invoke(this, L.T("Engine_OpenFailed", ex.Message));
            return false;
        }
    }

    public void Play()  { if (_initialized && !_disposed) Command(ReplyGeneric, "set", "pause", "no"); }
    public void Pause() { if (_initialized && !_disposed) Command(ReplyGeneric, "set", "pause", "yes"); }

    /// <summary>일시정지 ↔ 재생 전환</summary>
    public void TogglePlay()
    {
        if (_initialized) Command(ReplyGeneric, "cycle", "pause");
    }

    /// <summary>정지 = 언로드.</summary>
    public void Stop()
    {
        if (_initialized) Command(ReplyGeneric, "stop");
    }

    /// <summary>
    /// 현재 프레임을(자막 포함) 파일로 캡처 — 반환값은 명령 전송 성공 여부이며,
    /// 실제 쓰기 실패는 <see cref="ScreenshotFailed"/>로 통지된다.
    /// </summary>
    public bool CaptureScreenshot(string path)
    {
        if (!_initialized || _disposed || !_hasMedia) return false;
        try
        {
            // A result of 0 means only that the command was queued. A failed file write is
            // reported later through ScreenshotFailed from the event thread.
            return Command(ReplyScreenshot, "screenshot-to-file", path, "subtitles") == 0;
        }
        catch (Exception ex)
        {
            ScreenshotFailed?.Invoke(this, L.T("ScreenshotFailedDetail", ex.Message));
            return false;
        }
    }

    /// <summary>자막 표시/숨김 전환</summary>
    public void ToggleSubtitles()
    {
        if (_initialized) Command(ReplyGeneric, "cycle", "sub-visibility");
    }

    /// <summary>
    /// 자막 트랙 순환 (비활성 포함).
    /// </summary>
    public void CycleSubtitleTrack()
    {
        if (_initialized) Command(ReplyGeneric, "cycle", "sub");
    }

    /// <summary>
    /// 오디오 트랙 순환.
    /// </summary>
    public void CycleAudioTrack()
    {
        if (_initialized) Command(ReplyGeneric, "cycle", "aid");
    }

    /// <summary>
    /// 한 프레임 앞으로.
    /// </summary>
    public void FrameStep()
    {
        if (_initialized) Command(ReplyGeneric, "frame-step");
    }

    public void FrameBackStep()
    {
        if (_initialized) Command(ReplyGeneric, "frame-back-step");
    }

    /// <summary>외부 자막 파일을 추가하고 선택한다.</summary>
    public void AddSubtitle(string path)
    {
        if (_initialized) Command(ReplyGeneric, "sub-add", path, "select");
    }

    /// <summary>절대 위치 탐색 — 길이를 모르거나 탐색 불가면 무시하고, 끝 0.1초 앞까지로 제한한다.</summary>
    public void SeekTo(TimeSpan position, bool exact = false)
    {
        if (!_initialized) return;
        // This is a local copy because the event thread can update _durationSec while this method
        // runs.
        double duration = _durationSec;
        if (duration <= 0)
            return;
        if (!_seekable)
            return;
        // The target is clamped to at most 0.1s before the end. For example, a 120s duration with
        // a 200s request seeks to 119.9. If the duration is under 0.1s, the clamp gives 0.
        double target = Math.Clamp(position.TotalSeconds, 0, Math.Max(0, duration - 0.1));
        Command(ReplyGeneric, "seek", target.ToString("0.000", Inv),
            exact ? "absolute+exact" : "absolute+keyframes");
    }

    /// <summary>OSD 텍스트 표시(기본 1100ms)</summary>
    public void ShowOsd(string text, int durationMs = 1100)
    {
        if (_initialized && !_disposed) Command(ReplyGeneric, "show-text", text, durationMs.ToString(Inv));
    }

    // ---------------- 마샬링 ----------------

    private void SetOpt(string name, string value) => MpvInterop.mpv_set_option_string(_ctx, name, value);

    /// <summary>문자열 인자로 비동기 명령 전송. 반환값은 mpv 오류 코드.</summary>
    private int Command(ulong replyUserdata, params string[] args)
    {
        if (_disposed) return -1;
        // The extra slot holds the IntPtr.Zero terminator that mpv expects at the end of argv.
        var nativeArgs = new IntPtr[args.Length + 1]; // null 종결
        IntPtr argv = IntPtr.Zero;
        try
        {
            for (int i = 0; i < args.Length; i++)
                nativeArgs[i] = Marshal.StringToCoTaskMemUTF8(args[i]);
            nativeArgs[args.Length] = IntPtr.Zero;
            argv = Marshal.AllocHGlobal(IntPtr.Size * nativeArgs.Length);
            Marshal.Copy(nativeArgs, 0, argv, nativeArgs.Length);
            // The return value only says whether the command was queued. The real result arrives
            // later as a CommandReply event carrying replyUserdata.
            return MpvInterop.mpv_command_async(_ctx, replyUserdata, argv);
        }
        finally
        {
            // The native strings are freed as soon as the async call returns, which relies on
            // mpv_command_async copying its arguments.
            if (argv != IntPtr.Zero) Marshal.FreeHGlobal(argv);
            foreach (var p in nativeArgs)
                if (p != IntPtr.Zero) Marshal.FreeCoTaskMem(p);
        }
    }

    private unsafe double GetDouble(string name)
    {
        if (!_initialized || _disposed) return 0;
        double value;
        int r = MpvInterop.mpv_get_property(_ctx, name, MpvFormat.Double, (IntPtr)(&value));
        // A failed read returns 0, which cannot be told apart from a real 0 value.
        return r == 0 ? value : 0;
    }

    private unsafe long GetLong(string name)
    {
        if (!_initialized || _disposed) return 0;
        long value;
        int r = MpvInterop.mpv_get_property(_ctx, name, MpvFormat.Int64, (IntPtr)(&value));
        return r == 0 ? value : 0;
    }

    private unsafe void SetDouble(string name, double value)
    {
        if (_disposed) return;
        MpvInterop.mpv_set_property(_ctx, name, MpvFormat.Double, (IntPtr)(&value));
    }

    /// <summary>
    /// The native double is read as its raw 8 bytes and reinterpreted as a double, without any
    /// conversion.
    /// </summary>
    private static double ReadDouble(IntPtr p) => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p));

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    // ---------------- 소멸 ----------------

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _running = false;

        var thread = _eventThread;
        // The thread is null when initialization never happened. It is not alive after a Shutdown
        // event ended the loop. In both cases nothing else will destroy the context.
        if (thread == null || !thread.IsAlive)
        {
            // 이벤트 스레드가 없으면 여기서 소멸한다
            DestroyOnce();
            return;
        }
        // The wakeup makes a blocked mpv_wait_event return at once, so the loop sees _running ==
        // false without waiting out its 0.1s timeout.
        try { MpvInterop.mpv_wakeup(_ctx); } catch { }  // 대기 중인 wait_event를 즉시 반환시킨다
        // If the join times out after 3s, Dispose returns without destroying, and the exiting
        // event thread destroys the context instead.
        try { thread.Join(3000); } catch { }            // 이벤트 스레드 자연 종료 → mpv_terminate_destroy
    }

    private void DestroyOnce()
    {
        // mpv_terminate_destroy는 한 번만
        if (_ctx == IntPtr.Zero || Interlocked.Exchange(ref _destroyed, 1) != 0) return;
        try { MpvInterop.mpv_terminate_destroy(_ctx); } catch { }
    }
}
