using System;

namespace EvreTro.Services;

/// <summary>
/// 재생바(플로팅 제어) 배치·가시성 순수 규칙 — WPF 비의존.
/// </summary>
public static class PlaybackBarGeometry
{
    /// <summary>재생바 하단 여백.</summary>
    public const double EdgePadding = 12.0;

    /// <summary>
    /// 재생바 좌표: 기본은 가로 가운데·하단 여백 위. 전체화면이 아니면 저장된 좌표를 우선한다.
    /// 결과는 스테이지 안으로 제한한다.
    /// </summary>
    public static (double X, double Y) GetPosition(double stageWidth, double stageHeight,
        double barWidth, double barHeight, bool fullscreen, double? savedX, double? savedY)
    {
        double x = (stageWidth - barWidth) / 2.0;
        double y = stageHeight - barHeight - EdgePadding;
        if (!fullscreen)
        {
            x = savedX ?? x;
            y = savedY ?? y;
        }
        return (Math.Clamp(x, 0, Math.Max(0, stageWidth - barWidth)),
                Math.Clamp(y, 0, Math.Max(0, stageHeight - barHeight)));
    }

    /// <summary>
    /// 마우스 위치(창 좌표)가 재생바를 드러내는 영역에 있는지 판정한다.
    /// - up(상단): y ≤ 90
    /// - down(하단): 창 하단에서 max(170, 재생바 높이 + 여백) 이내
    /// 창 밖이면 둘 다 false.
    /// </summary>
    public static (bool Up, bool Down) GetRevealZones(double x, double y,
        double windowWidth, double windowHeight, double barHeight)
    {
        if (x < 0 || x >= windowWidth || y < 0 || y >= windowHeight)
            return (false, false);
        double zone = Math.Max(170, barHeight + EdgePadding);
        return (y <= 90, y >= windowHeight - zone);
    }
}
