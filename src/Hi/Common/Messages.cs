/*
 * Reports keyed messages through an IProgress<IMessage>. Each helper wraps its key and text in a
 * Message record whose Kind is the helper's own name. Formattable texts are rendered with the
 * invariant culture.
 */
namespace Hi.Common.Messages
{
    public interface IMessage
    {
    }

    /// <summary>A message with its kind, its key and its text.</summary>
    public sealed record Message(string Kind, string Key, string Text) : IMessage;

    public static class MessageUtil
    {
        /// <summary>
        /// The ?. call drops the message when progress is null, so callers need no progress sink.
        /// </summary>
        public static void ValidationWarningFmt(this IProgress<IMessage>? progress, string key, FormattableString msg, object? extra = null) =>
            progress?.Report(new Message(nameof(ValidationWarningFmt), key, FormattableString.Invariant(msg)));

        public static void SystemSuccess(IProgress<IMessage>? progress, string key, string msg, object? extra) =>
            progress?.Report(new Message(nameof(SystemSuccess), key, msg));

        /// <summary>
        /// Unlike the two helpers above, this and the helpers below call Report directly, so a null
        /// progress throws.
        /// </summary>
        public static void SystemMessageFmt(this IProgress<IMessage> progress, string key, FormattableString msg) =>
            progress.Report(new Message(nameof(SystemMessageFmt), key, FormattableString.Invariant(msg)));

        public static void SystemProgress(this IProgress<IMessage> progress, string key, string detail) =>
            progress.Report(new Message(nameof(SystemProgress), key, detail));

        public static void SystemWarning(this IProgress<IMessage> progress, string key, string msg) =>
            progress.Report(new Message(nameof(SystemWarning), key, msg));
    }
}
