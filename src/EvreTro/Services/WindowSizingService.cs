using System;

namespace EvreTro.Services;

public static class WindowSizingService
{
    /// <summary>The window must never shrink below this many logical pixels.</summary>
    public const int MinWidth = 640;

    /// <summary>The window must never shrink below this many logical pixels.</summary>
    public const int MinHeight = 360;

    /// <summary>Fallback used when no video is open (16:9).</summary>
    public const int DefaultVideoWidth = 1280;
    public const int DefaultVideoHeight = 720;

    // ------------------------------------------------------------ scale sizing

    /// <summary>
    /// Window size for a video zoomed to <paramref name="scale"/> (1.0 = 100%,
    /// 2.0 = 200%, 0.5 = 50%), fitted inside the work area.
    ///
    /// <paramref name="workAreaWidth"/>/<paramref name="workAreaHeight"/> are in
    /// the same logical units the window sizes in. The caller is responsible for
    /// converting the monitor's physical pixels into those (see
    /// <c>MainWindow.SizeToVideo</c>).
    /// </summary>
    public static (int width, int height) CalculateScaledSize(
        int videoWidth, int videoHeight, double scale, int workAreaWidth, int workAreaHeight)
    {
        // Non-positive dimensions fall back to 1280x720, so the divisions below never divide by
        // zero.
        if (videoWidth <= 0 || videoHeight <= 0)
        {
            videoWidth = DefaultVideoWidth;
            videoHeight = DefaultVideoHeight;
        }
        // A non-positive scale is treated as 100%.
        if (scale <= 0) scale = 1.0;

        int width = (int)Math.Round(videoWidth * scale);
        int height = (int)Math.Round(videoHeight * scale);

        // For example, 1920x1080 at 1.0 in a 1600x900 work area gives fit = 0.833 and 1600x900.
        if (width > workAreaWidth || height > workAreaHeight)
        {
            double fit = Math.Min(
                (double)workAreaWidth / videoWidth,
                (double)workAreaHeight / videoHeight);
            width = (int)Math.Round(videoWidth * fit);
            height = (int)Math.Round(videoHeight * fit);
        }

        // This runs after the work-area fit, so the minimum overrides that fit until the clamp
        // below. For example, a 400x300 video gives cover = max(1.6, 1.2) = 1.6 and 640x480.
        if (width < MinWidth || height < MinHeight)
        {
            // Scale up so the smaller axis meets its minimum (preserving aspect);
            // the larger axis then exceeds the minimum on its own
            double cover = Math.Max((double)MinWidth / videoWidth, (double)MinHeight / videoHeight);
            width = (int)Math.Round(videoWidth * cover);
            height = (int)Math.Round(videoHeight * cover);

            // Still clamp to the work area; if we clamped both axes uniformly the
            // minimum is only honoured on one of them, which is the best we can do
            if (width > workAreaWidth) width = workAreaWidth;
            if (height > workAreaHeight) height = workAreaHeight;
        }

        return (width, height);
    }

    /// <summary>
    /// Auto-fit: window fills the work area while preserving the video aspect
    /// ratio, with a comfortable margin. <paramref name="fillRatio"/> is how much
    /// of the work area to occupy (0–1).
    /// </summary>
    public static (int width, int height) CalculateFitToWorkArea(
        int videoWidth, int videoHeight, double fillRatio, int workAreaWidth, int workAreaHeight)
    {
        if (videoWidth <= 0 || videoHeight <= 0)
        {
            videoWidth = DefaultVideoWidth;
            videoHeight = DefaultVideoHeight;
        }
        // A non-positive ratio means the full work area; values above 1 are not capped.
        if (fillRatio <= 0) fillRatio = 1.0;

        double availableWidth = workAreaWidth * fillRatio;
        double availableHeight = workAreaHeight * fillRatio;

        // For example, a 1920x1080 work area at 0.9 gives 1728x972, so a 1280x720 video scales by
        // 1.35.
        double scale = Math.Min(availableWidth / videoWidth, availableHeight / videoHeight);

        int width = (int)Math.Round(videoWidth * scale);
        int height = (int)Math.Round(videoHeight * scale);

        // This applies the same minimum-size cover and work-area clamp as CalculateScaledSize.
        if (width < MinWidth || height < MinHeight)
        {
            double cover = Math.Max((double)MinWidth / videoWidth, (double)MinHeight / videoHeight);
            width = (int)Math.Round(videoWidth * cover);
            height = (int)Math.Round(videoHeight * cover);
            if (width > workAreaWidth) width = workAreaWidth;
            if (height > workAreaHeight) height = workAreaHeight;
        }

        return (width, height);
    }
}
