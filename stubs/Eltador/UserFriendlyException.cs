// Replacement for the maker's base library (namespace Eltador): exceptions that carry a message meant for the user.
namespace Eltador
{
    /// <summary>An exception whose <see cref="Exception.Message"/> is shown to the user as it is.</summary>
    public class UserFriendlyException : Exception
    {
        public UserFriendlyException(string? message) : base(message)
        {
        }

        public UserFriendlyException(string? message, Exception? innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// The exception as a user-friendly one: null stays null, a <see cref="UserFriendlyException"/> is returned as it is, any other
        /// exception is wrapped with its user-friendly message (see <see cref="UserFriendlyMessageExtensions.SetUserFriendlyMessage"/>)
        /// or else its own message.
        /// </summary>
        public static UserFriendlyException? WrapWithOriginalMessage(Exception? exception) => exception switch
        {
            null => null,
            UserFriendlyException userFriendly => userFriendly,
            _ => new UserFriendlyException(exception.GetUserFriendlyMessage() ?? exception.Message, exception),
        };
    }

    public static class UserFriendlyMessageExtensions
    {
        private const string DataKey = "Eltador.UserFriendlyMessage";

        /// <summary>Attaches a message for the user to the exception (kept in <see cref="Exception.Data"/>; the exception stays as it is).</summary>
        public static void SetUserFriendlyMessage(this Exception exception, string? message)
        {
            if (exception is null) throw new ArgumentNullException(nameof(exception));
            exception.Data[DataKey] = message;
        }

        /// <summary>The message for the user attached with <see cref="SetUserFriendlyMessage"/>, or the message of a <see cref="UserFriendlyException"/>; otherwise null.</summary>
        public static string? GetUserFriendlyMessage(this Exception exception)
        {
            if (exception is null) throw new ArgumentNullException(nameof(exception));
            if (exception.Data.Contains(DataKey)) return exception.Data[DataKey] as string;
            return exception is UserFriendlyException ? exception.Message : null;
        }
    }
}
