/*
 * Root of every tracked user action. Each instance stamps itself with the local time when it is
 * constructed, and the shared comparer orders actions by that stamp.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract(Name = nameof(UserAction))]
public abstract class UserAction
{
    [JsonProperty]
    public abstract UserActionType ActionType { get; }

    [DataMember]
    public DateTimeOffset Timestamp { get; private set; }

    protected UserAction() => Timestamp = DateTimeOffset.Now;

    public static IComparer<UserAction> TimestampComparer { get; } = new TimestampCompare();

    private sealed class TimestampCompare : IComparer<UserAction>
    {
        /// <summary>
        /// DateTimeOffset compares absolute instants, so stamps taken at different offsets still
        /// order by real time.
        /// </summary>
        public int Compare(UserAction x, UserAction y)
        {
            return x.Timestamp.CompareTo(y.Timestamp);
        }
    }
}
