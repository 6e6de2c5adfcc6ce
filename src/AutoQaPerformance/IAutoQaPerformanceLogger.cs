using System;

namespace Eltador.ViewModels.AutoQaPerformance
{
    /// <summary>
    /// The interface providing the functions to perform a time measurement
    /// </summary>
    public interface IAutoQaPerformanceLogger
    {
        /// <summary>
        /// Starts an timerecord with the given <see cref="string"/>
        /// </summary>
        /// <param name="eventName">Name of the timerecord</param>
        /// <returns><see cref="IDisposable"/></returns>
        IDisposable StartEvent(string eventName);
    }
}
