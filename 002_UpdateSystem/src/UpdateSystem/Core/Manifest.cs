/*
 * Parses and writes a plain-text update manifest made of a version line, then `path|hash|size`
 * entries, then an optional list of paths to delete. FromTxt splits the text into trimmed,
 * non-empty lines and sorts each one by the current section marker, then calls Validate. ToTxt
 * also calls Validate before it writes anything. Validate checks the version format, the path
 * shape, the SHA-256 hex length and the sizes, and rejects a path that repeats or that is in both
 * lists. It also lowercases hashes in place. Paths are compared case-insensitively after
 * backslashes become slashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UpdateSystem.Core
{
  public class Manifest
  {
    private enum ManifestSection
    {
      Files,
      Delete
    }

    public string Version { get; set; } = "";
    public List<FileEntry> Files { get; set; } = new();
    public List<string> DeleteFiles { get; set; } = new();

    public static Manifest FromTxt(string content)
    {
      if (string.IsNullOrWhiteSpace(content))
        throw new System.IO.InvalidDataException("Manifest 內容不可為空白。");

      Manifest m = new();
      // Splitting on both '\n' and '\r' handles CRLF and LF text, and blank lines are dropped, so
      // the line number in the error below counts only non-empty lines.
      string[] lines = content
          .Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
          .Select(line => line.Trim())
          .Where(line => !string.IsNullOrWhiteSpace(line))
          .ToArray();

      if (lines.Length == 0)
        throw new System.IO.InvalidDataException("Manifest 沒有任何有效內容。");

      m.Version = lines[0];
      // Lines before any marker are read as file entries, so the [FILES] header is optional.
      ManifestSection section = ManifestSection.Files;
      bool deleteSectionStarted = false;

      for (int i = 1; i < lines.Length; i++)
      {
        string line = lines[i];

        if (line.Equals("[FILES]", StringComparison.OrdinalIgnoreCase))
        {
          // A repeated [FILES] before [DELETE] is allowed, but once the delete list begins, file
          // entries can no longer follow.
          if (deleteSectionStarted)
            throw new System.IO.InvalidDataException("Manifest [FILES] 不可出現在 [DELETE] 之後。");

          section = ManifestSection.Files;
          continue;
        }

        if (line.Equals("[DELETE]", StringComparison.OrdinalIgnoreCase))
        {
          section = ManifestSection.Delete;
          deleteSectionStarted = true;
          continue;
        }

        // Any other bracketed line is an unknown section and fails rather than being read as a
        // path.
        if (line.StartsWith('[') && line.EndsWith(']'))
          throw new System.IO.InvalidDataException("Manifest 不支援的區段: " + line);

        if (section == ManifestSection.Delete)
        {
          // Delete paths are stored untrimmed of other checks here; Validate checks them after the
          // loop.
          m.DeleteFiles.Add(line);
          continue;
        }

        // A path holding '|' gives more than three parts and is rejected here.
        string[] parts = line.Split('|');
        if (parts.Length != 3)
          throw new System.IO.InvalidDataException("Manifest 第 " + (i + 1) + " 行格式錯誤: " + line);

        string path = parts[0].Trim();
        string hash = parts[1].Trim().ToLowerInvariant();
        // Negative sizes such as "-5" parse here and are rejected later by Validate.
        if (!long.TryParse(parts[2].Trim(), out long size))
          throw new System.IO.InvalidDataException("Manifest 檔案大小格式錯誤: " + path);

        m.Files.Add(new FileEntry
        {
          Path = path,
          Hash = hash,
          Size = size
        });
      }

      m.Validate();
      return m;
    }

    public void Validate(string? expectedVersion = null)
    {
      // System.Version needs two to four numeric parts, so "1.2" parses but "1" or "v1.2" throw.
      if (!System.Version.TryParse(Version, out System.Version? parsedVersion) || parsedVersion == null)
      {
        throw new System.IO.InvalidDataException("Manifest 版本號格式錯誤: " + Version);
      }

      if (!string.IsNullOrWhiteSpace(expectedVersion))
      {
        if (!System.Version.TryParse(expectedVersion, out System.Version? parsedExpectedVersion) || parsedExpectedVersion == null)
        {
          throw new System.IO.InvalidDataException("目標版本號格式錯誤: " + expectedVersion);
        }

        // Parts are compared as written, so "1.2" and "1.2.0" count as different versions because
        // the missing build part is -1, not 0.
        if (parsedVersion.CompareTo(parsedExpectedVersion) != 0)
        {
          throw new System.IO.InvalidDataException($"Manifest 版本 {Version} 與目標版本 {expectedVersion} 不一致。");
        }
      }

      // After normalization, "Bin\App.dll" and "bin/app.dll" collide as duplicates.
      HashSet<string> updateFiles = new(StringComparer.OrdinalIgnoreCase);
      foreach (FileEntry file in Files)
      {
        ValidateFilePath(file.Path, "FILES");
        string normalizedPath = NormalizePath(file.Path);

        if (!updateFiles.Add(normalizedPath))
          throw new System.IO.InvalidDataException("Manifest FILES 有重複檔案: " + file.Path);

        string hash = file.Hash.Trim();
        // 64 hex digits is the 32-byte SHA-256 digest, and either letter case passes.
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit))
          throw new System.IO.InvalidDataException("Manifest SHA256 格式錯誤: " + file.Path);

        if (file.Size < 0)
          throw new System.IO.InvalidDataException("Manifest Size 不可小於 0: " + file.Path);

        // Validate mutates each entry, storing the trimmed, lowercase hash.
        file.Hash = hash.ToLowerInvariant();
      }

      HashSet<string> deleteFiles = new(StringComparer.OrdinalIgnoreCase);
      foreach (string path in DeleteFiles)
      {
        ValidateFilePath(path, "DELETE");
        string normalizedPath = NormalizePath(path);

        if (!deleteFiles.Add(normalizedPath))
          throw new System.IO.InvalidDataException("Manifest DELETE 有重複檔案: " + path);

        if (updateFiles.Contains(normalizedPath))
        {
          throw new System.IO.InvalidDataException("Manifest 同時要求更新與刪除同一檔案: " + path);
        }
      }
    }

    public string ToTxt()
    {
      // Validating first means ToTxt only writes text that FromTxt will accept. [FILES] is always
      // written, and [DELETE] only when there is something to delete.
      Validate();

      StringBuilder sb = new();
      sb.AppendLine(Version);
      sb.AppendLine("[FILES]");

      foreach (FileEntry f in Files)
        sb.AppendLine($"{f.Path}|{f.Hash}|{f.Size}");

      if (DeleteFiles.Count > 0)
      {
        sb.AppendLine("[DELETE]");
        foreach (string path in DeleteFiles)
          sb.AppendLine(path);
      }

      return sb.ToString();
    }

    /// <summary>
    /// Rejects blank paths, folder paths, pipes, rooted paths and parent-directory segments.
    /// Trimming is only for the checks, and the path itself is not changed.
    /// </summary>
    private static void ValidateFilePath(string path, string section)
    {
      if (string.IsNullOrWhiteSpace(path))
        throw new System.IO.InvalidDataException("Manifest " + section + " 包含空白檔案路徑。");

      string normalized = path.Trim();
      if (normalized.EndsWith('/') || normalized.EndsWith('\\'))
      {
        throw new System.IO.InvalidDataException("Manifest " + section + " 目前只支援檔案，不支援資料夾路徑: " + path);
      }

      if (normalized.Contains('|'))
        throw new System.IO.InvalidDataException("Manifest " + section + " 路徑不可包含 |: " + path);

      if (System.IO.Path.IsPathRooted(normalized) || normalized.StartsWith('/') || normalized.StartsWith('\\'))
        throw new System.IO.InvalidDataException("Manifest " + section + " 路徑必須為相對路徑: " + path);

      string[] segments = normalized.Split('/', '\\');
      // A segment counts as a parent reference when it has two or more dots and nothing else but
      // trailing spaces. For example, "..", "..." and ".. " fail, while ".", "a..b" and the empty
      // segment in "a//b" pass.
      if (segments.Any(segment => segment.TrimEnd(' ', '.').Length == 0 && segment.Count(c => c == '.') >= 2))
        throw new System.IO.InvalidDataException("Manifest " + section + " 路徑不可包含上層目錄: " + path);
    }

    private static string NormalizePath(string path)
    {
      // Used only to build comparison keys, so the stored paths keep their original separators.
      return path.Replace('\\', '/').Trim();
    }
  }
}
