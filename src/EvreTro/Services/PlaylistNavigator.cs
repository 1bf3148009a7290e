using EvreTro.Models;

namespace EvreTro.Services;

/// <summary>
/// 재생목록 끝 도달 시 '다음 곡' 결정 순수 규칙 — WPF 비의존.
/// </summary>
public static class PlaylistNavigator
{
    /// <summary>
    /// 재생 종료 후 이동할 인덱스. null = 이동하지 않음.
    /// One은 현재 곡 반복(범위 밖이면 0), All은 끝에서 처음으로 돌아간다.
    /// </summary>
    public static int? NextOnEnd(int currentIndex, int count, LoopMode mode)
    {
        if (count <= 0) return null;
        if (mode == LoopMode.One)
            return currentIndex >= 0 && currentIndex < count ? currentIndex : 0;

        int next = currentIndex + 1;
        if (next < count) return next;
        if (mode == LoopMode.All) return 0;
        return null;
    }
}
