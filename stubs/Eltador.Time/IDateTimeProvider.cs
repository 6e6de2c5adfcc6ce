// Replacement for the maker's library Eltador.Time: IDateTimeProvider, the clock the code reads (so it can be replaced).
namespace Eltador.Time
{
    public interface IDateTimeProvider
    {
        DateTime Now { get; }

        DateTime UtcNow { get; }
    }

    /// <summary>The system clock.</summary>
    public sealed class DateTimeProvider : IDateTimeProvider
    {
        public DateTime Now => DateTime.Now;

        public DateTime UtcNow => DateTime.UtcNow;
    }
}
