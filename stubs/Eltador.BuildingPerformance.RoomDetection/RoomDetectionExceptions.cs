// Replacement for the maker's building-performance library (Eltador.BuildingPerformance.RoomDetection): the errors of room detection.
namespace Eltador.BuildingPerformance.RoomDetection;

/// <summary>The model's geometry gives no rooms that can be analysed.</summary>
public class RoomGeometryException : Exception
{
    public RoomGeometryException(string message) : base(message) { }
}

/// <summary>The model is too large for room detection.</summary>
public class ProjectTooBigException : Exception
{
    public ProjectTooBigException(string message) : base(message) { }
}
