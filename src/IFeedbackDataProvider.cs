/*
 * Builds feedback data from the user's name, email, subject and body plus a renderer error code,
 * and supplies default sender details and optional serialized settings.
 */
using Eltador.Feedback.Client;
using System.Threading.Tasks;

namespace Eltador.ViewModels
{
    public interface IFeedbackDataProvider
    {
        string DefaultFeedbackName { get; }

        string DefaultFeedbackEmail { get; }

        Task<FeedbackData> GetFeedbackDataAsync(string name, string email, string subject, string body, int rendererErrorCode);

        bool TryGetSerializedFeedbackSettingsData(out string serializedSettingsData);
    }
}
