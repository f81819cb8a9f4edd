/*
 * Copies each existing image file referenced in IM rich text through copyImage and writes the
 * returned path back, renaming the envelope root by dialect when any path changes; paths to
 * missing files are kept.
 */
using System;
using System.IO;

namespace BetterClip.Model.Clip
{
    /// <summary>把IM富文本中存在的图片文件复制为持久化副本并改写路径；不存在的文件保留原路径。</summary>
    public static class ClipImRichImagePersistencePolicy
    {
        public static string Persist(
            string richText,
            Func<string, string> copyImage,
            ClipImRichDialect? dialect = null)
        {
            if (string.IsNullOrEmpty(richText) || copyImage == null) return richText ?? string.Empty;
            return ClipImRichCodec.RewriteImagePaths(
                richText,
                path => File.Exists(path) ? copyImage(path) : path,
                dialect,
                normalizeEnvelope: true);
        }
    }
}
