using System;
using Gemstone.Data.Model;

namespace OscillationSourceLocationAdapters.Model
{
    /// <summary>
    /// The information to pass to the oscillation visualizer.
    /// </summary>
    [EventType("DEFVisualization")]
    public class VisualInformation : IEventType
    {
        /// <summary>
        /// Name of the file written for cdef method.
        /// </summary>
        public string CDEFFileName { get; set; }

        /// <summary>
        /// The file name of the cpsd method.
        /// </summary>
        public string CPSDFileName { get; set; }

        /// <summary>
        /// The computation id.
        /// </summary>
        public Guid ComputationID { get; set; }

        /// <summary>
        /// The identification id.
        /// </summary>
        public Guid IdentificationID { get; set; }
    }
}
