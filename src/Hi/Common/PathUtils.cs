namespace Hi.Common.PathUtils
{
    public enum PathAccess
    {
        ExternalRead,
    }

    public enum PathRefusal
    {
        None,
        Empty,
        Invalid,
    }

    /// <summary>
    /// Resolves a file named relative to a base directory (the working directory without one).
    /// </summary>
    public class PathPolicy
    {
        public static PathPolicy Current { get; set; } = new();

        /// <summary>False, with the refusal, for an empty file name or one that is no valid path.</summary>
        public virtual bool TryResolve(string? baseDirectory, string? file, PathAccess access, ref string? resolvedPath, ref PathRefusal refusal)
        {
            if (string.IsNullOrWhiteSpace(file))
            {
                refusal = PathRefusal.Empty;
                return false;
            }
            try
            {
                resolvedPath = Path.GetFullPath(Path.Combine(baseDirectory ?? Directory.GetCurrentDirectory(), file));
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                refusal = PathRefusal.Invalid;
                return false;
            }
            refusal = PathRefusal.None;
            return true;
        }
    }
}
