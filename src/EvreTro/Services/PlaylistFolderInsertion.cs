using System;
using System.Collections.Generic;
using System.Linq;

namespace EvreTro.Services;

/// <summary>
/// 현재 파일이 있는 폴더의 파일 중 재생목록에 없는 것을 현재 파일 앞/뒤로 나눠 삽입 계획을 만드는 순수 규칙(WPF 비의존).
/// </summary>
public static class PlaylistFolderInsertion
{
    /// <param name="existingPlaylistPaths">재생목록에 이미 있는 경로</param>
    /// <param name="sortedFolderPaths">정렬된 폴더 내 파일 경로</param>
    /// <param name="currentPath">현재 재생 중인 파일 경로</param>
    /// <returns>
    /// Before: 폴더 순서상 현재 파일 앞에 있고 재생목록에 없는 경로.
    /// After: 현재 파일 뒤에 있고 재생목록에 없는 경로.
    /// 현재 파일이 폴더 목록에 없으면 둘 다 빈 목록.
    /// </returns>
    public static (List<string> Before, List<string> After) CreateMissingInsertionPlan(
        IEnumerable<string> existingPlaylistPaths,
        IEnumerable<string> sortedFolderPaths,
        string currentPath)
    {
        var existing = new HashSet<string>(existingPlaylistPaths, StringComparer.OrdinalIgnoreCase);
        var folders = sortedFolderPaths.ToList();
        int index = folders.FindIndex(p => string.Equals(p, currentPath, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            return (new List<string>(), new List<string>());

        var before = folders.Take(index).Where(p => !existing.Contains(p)).ToList();
        var after = folders.Skip(index + 1).Where(p => !existing.Contains(p)).ToList();
        return (before, after);
    }
}
