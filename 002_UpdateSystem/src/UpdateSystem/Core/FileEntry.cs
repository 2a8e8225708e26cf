namespace UpdateSystem.Core
{
    /// <summary>
    /// 更新清單中的單一檔案項目
    /// </summary>
    public class FileEntry
    {
        /// <summary>檔案相對路徑</summary>
        public string Path { get; set; } = "";

        /// <summary>SHA256 雜湊值</summary>
        public string Hash { get; set; } = "";

        /// <summary>檔案大小（bytes）</summary>
        public long Size { get; set; }
    }
}
